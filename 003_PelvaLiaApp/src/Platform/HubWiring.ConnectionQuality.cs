using PelvaLia.App.Panels.Settings;
using PelvaLia.App.Shell;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Platform;

public static partial class HubWiring
{
    /// <summary>Seconds between samples while the Connection Quality pane is open.</summary>
    private const double ConnectionSampleSeconds = 2;
    /// <summary>The span the pane's counts cover.</summary>
    private const double ConnectionWindowSeconds = 300;

    private static ConnectionQualityMonitor? _connectionQuality;

    /// <summary>
    /// The Connection Quality pane's seam: one monitor over the companion cameras, sampling only while the pane is
    /// visible, and a fix opening the surface where it is made.
    /// </summary>
    private static void WireConnectionQuality(Studio studio)
    {
        _connectionQuality?.Dispose();
        var monitor = new ConnectionQualityMonitor(
            manager: () => studio.Companion?.Manager,
            now: () => studio.Clock.Monotonic.TotalSeconds,
            sampleSeconds: () => ConnectionSampleSeconds,
            windowSeconds: () => ConnectionWindowSeconds,
            lostFloorSeconds: () => studio.Settings.CompanionLostFloorSeconds,
            programPreview: () => studio.Settings.PreviewPowerMode != PreviewPowerMode.Off);
        _connectionQuality = monitor;
        ConnectionQualityHub.Snapshot = monitor.Snapshot;
        ConnectionQualityHub.Visible = monitor.SetVisible;
        // A fix about one companion camera opens that camera's settings; the rest open Settings.
        ConnectionQualityHub.OpenFix = (fix, device) => studio.Dispatcher.Post(() =>
            ShellSlots.Shell?.Tray.Present(device is { } id
                ? TraySurface.CompanionCameraSettings(id.ToString())
                : TraySurface.Settings()));
    }
}
