using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Shell;

/// <summary>
/// Pane integration points: named anchors on the shell so other modules can add UI without
/// the shell knowing what they are. Slots are set by the XAML shell after construction, so
/// anything that writes one must run after <see cref="ShellFrame"/> is up — use
/// <see cref="WhenReady"/> for that.
/// </summary>
public static class ShellSlots
{
    public static ContentControl? ScriptureStrip { get; internal set; }
    /// <summary>The program row's "extras" control.</summary>
    public static ContentControl? ProgramTools { get; internal set; }
    public static ContentControl? VideoTransport { get; internal set; }
    /// <summary>The Fix-It card's slot; the consuming app writes it from <see cref="WhenReady"/>
    /// (after construction).</summary>
    public static ContentControl? BasicFixIt { get; internal set; }
    public static ContentControl? ActionSchedule { get; internal set; }
    /// <summary>The media column's camera strip.</summary>
    public static ContentControl? CameraStrip { get; internal set; }
    public static ContentControl? Guests { get; internal set; }
    public static ContentControl? AudioColumn { get; internal set; }
    public static ContentControl? SceneSlots { get; internal set; }
    public static ContentControl? OverlaySlots { get; internal set; }
    /// <summary>The window content grid — overlays added later go on top of it.</summary>
    public static Grid? Root { get; internal set; }
    /// <summary>
    /// Unset until the host assigns it; read it only from a WhenReady action or after Ready.
    /// </summary>
    public static ShellViewModel Shell { get; internal set; } = null!;

    /// <summary>
    /// True once the host has raised <see cref="Ready"/>. A module can call <see cref="WhenReady"/>
    /// after the event has already fired, so without this a subscriber would be added to an event
    /// that never fires again. Checked before subscribing.
    /// </summary>
    public static bool IsReady { get; private set; }

    /// <summary>The connected-device count, set by the capture host so the studio can show it even
    /// while the media column is collapsed. <c>null</c> until the first answer, so the bar can tell
    /// "not asked" from "asked".</summary>
    public static int? CameraCount { get; private set; }

    /// <summary>Raised by <see cref="SetCameraCount"/>, after the value changes.</summary>
    public static event Action? CameraCountChanged;

    /// <summary>
    /// Raises even when the count has not changed; handlers run on whichever thread calls this.
    /// </summary>
    internal static void SetCameraCount(int count)
    {
        CameraCount = count;
        CameraCountChanged?.Invoke();
    }

    public static event Action? Ready;

    public static void WhenReady(Action<ShellViewModel> action)
    {
        // Already ready: run at once on the caller's thread, because Ready will not fire again for
        // a late subscriber.
        if (IsReady) { action(Shell); return; }
        // This handler is never removed, so every later RaiseReady runs the action again.
        Ready += () => action(Shell);
    }

    internal static void RaiseReady()
    {
        // Set before raising: an action that calls WhenReady during the raise runs at once, rather
        // than subscribing to an invocation that has already started and would skip it.
        IsReady = true;
        Ready?.Invoke();
    }
}
