using Microsoft.UI.Xaml;
using PelvaLia.App.Panels.CameraActions;
using PelvaLia.Core.Ptz.CourtTracking;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;

namespace PelvaLia.App.Panels.Ptz
{
    /// <summary>App-side wiring for the PTZ tab (keeps the Core view model platform-free):
    /// per-camera calibration models, the overlay-preset source, the thumbnail capture closure,
    /// and turning streaming/recording outputs off and back on.</summary>
    public static class PtzHub
    {
        /// <summary>
        /// One calibration model is kept per camera, shared across tab rebuilds. Entries are never
        /// removed here.
        /// </summary>
        static readonly Dictionary<Guid, PtzCalibrationViewModel> Calibrations = [];
        public static IOverlayPresetSource? OverlayPresets { get; set; }
        public static Func<Guid, byte[]?>? CaptureThumbnail { get; set; }
        public static Func<Task>? TurnOutputsOff { get; set; }
        /// <summary>
        /// These output hooks stay null until the host assigns them.
        /// </summary>
        public static Func<Task>? RestoreOutputs { get; set; }
        /// Produces the calibration wizard's live preview for a camera.
        public static Func<Guid, UIElement?>? LivePreview { get; set; }

        /// Court tracking service (Tools), if any.
        public static Func<CourtTrackingService?> CourtTracking { get; set; } = () => null;
        /// Shared refresh cadence — the Camera tab's setting.
        public static Func<double> StatusRefreshSeconds { get; set; } = () => PanelRefresh.Seconds;

        public static PtzCalibrationViewModel Calibration(PtzController ptz, Guid cameraId, Func<string>? cameraName = null)
        {
            lock (Calibrations)
            {
                // The ptz and name given on the first call for a camera are kept. Later arguments
                // for that camera are ignored.
                if (!Calibrations.TryGetValue(cameraId, out var existing)) Calibrations[cameraId] = existing = new PtzCalibrationViewModel(ptz, cameraId, cameraName);
                return existing;
            }
        }
    }
}
