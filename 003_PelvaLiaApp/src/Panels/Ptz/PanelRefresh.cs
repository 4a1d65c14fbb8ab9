using PelvaLia.App.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>The refresh cadence camera panels share: the Camera tab's status-refresh setting, read on every call.</summary>
internal static class PanelRefresh
{
    /// <summary>Default until a shell is up; the setting's own default.</summary>
    private const double Fallback = 2.0;

    /// <summary>Never below a tenth of a second, so a zero or negative setting cannot spin a timer.</summary>
    public static double Seconds =>
        Math.Max(0.1, ShellSlots.Shell?.Studio.Settings.CameraStatusRefreshSeconds ?? Fallback);
}
