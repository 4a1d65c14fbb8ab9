using PelvaLia.Core.Cameras;
using PelvaLia.Core.ViewModels.SettingsViews;
namespace PelvaLia.App.Panels.Settings;

/// <summary>
/// Wiring the host attaches to the Connection Quality pane — a snapshot supplier, a visibility callback, and a way to open
/// a fix for a connection problem.
/// </summary>
public static class ConnectionQualityHub
{
    /// <summary>
    /// Each hook is null until the host assigns it, so readers must check before calling.
    /// </summary>
    public static Func<ConnectionSnapshot>? Snapshot { get; set; }

    public static Action<bool>? Visible { get; set; }

    public static Action<ConnectionFix, Guid?>? OpenFix { get; set; }
}
