using PelvaLia.Core.Compositing;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Platform;

/// <summary>Reads the studio's live state into the inputs the status displays (menu-bar title, notification-area
/// tooltip and menu) are built from.</summary>
public static class StudioStatusInputs
{
    public static MenuBarInputs Read(Studio studio)
    {
        Guid? live = studio.ProgramSourceId;
        // Cameras are designated by their position in production order, the number switch_camera names.
        var cameras = (AppHost.Instance?.Services.Commands.OrderedCameras() ?? [])
            .Select((c, i) => new StatusCamera((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), c.Id == live))
            .ToList();
        return new MenuBarInputs(
            cameras,
            ShowingDefaultScreen: studio.Fallback.Phase == FallbackPhase.DefaultScreen,
            IsRecording: studio.Recording?.IsRecording == true,
            IsBroadcasting: studio.Broadcast?.IsBroadcasting == true,
            IsConnecting: studio.Broadcast?.IsStarting == true,
            AudioMuted: studio.BroadcastMuted);
    }
}
