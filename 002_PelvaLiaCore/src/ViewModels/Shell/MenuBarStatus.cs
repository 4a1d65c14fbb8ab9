using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// A camera source as shown in the menu-bar status.
/// </summary>
/// <param name="Designation">Camera designation (e.g. 1, 2, 3).</param>
/// <param name="IsLive">Whether this camera is currently live.</param>
public sealed record StatusCamera(string Designation, bool IsLive);

/// <summary>
/// Live processor data used to build the menu-bar status display.
/// </summary>
/// <param name="Cameras">Camera sources available.</param>
/// <param name="ShowingDefaultScreen">Whether the default screen is being shown.</param>
/// <param name="IsRecording">Whether recording is in progress.</param>
/// <param name="IsBroadcasting">Whether broadcasting is in progress.</param>
/// <param name="IsConnecting">Whether broadcast is connecting.</param>
/// <param name="AudioMuted">Whether audio is muted.</param>
public sealed record MenuBarInputs(
    IReadOnlyList<StatusCamera> Cameras,
    bool ShowingDefaultScreen,
    bool IsRecording,
    bool IsBroadcasting,
    bool IsConnecting,
    bool AudioMuted);

/// <summary>
/// Builds the PelvaLia menu-bar status display from processor data.
/// </summary>
/// <remarks>
/// Provides three complementary displays: a compact title string for the menu bar button,
/// a descriptive summary of current state, and a list of available actions with their
/// semantics. Action literals are translated using the application-wide localization system.
/// </remarks>
public static class MenuBarStatus
{
    /// <summary>
    /// Maximum character length for the compact menu-bar title.
    /// </summary>
    public const int MaximumTitleLength = 12;

    /// <summary>
    /// Returns a compact title for the menu bar button.
    /// </summary>
    /// <param name="s">Current processor state.</param>
    /// <returns>
    /// The currently live camera designation followed by recording and/or broadcast
    /// indicators when those states are active. Produces "—" when no camera is live.
    /// Indicators are omitted when they would exceed <see cref="MaximumTitleLength"/>.
    /// </returns>
    public static string Title(MenuBarInputs s)
    {
        // If several cameras are flagged live, the first in list order wins; an empty list gives
        // "—".
        string text = s.Cameras.FirstOrDefault(c => c.IsLive)?.Designation ?? "—";
        // The length check uses the text built so far, so the recording mark claims room first. A
        // 9-character designation becomes 11 with " ●"; adding " ◉" would make 13, so the
        // broadcast mark is dropped. Each mark adds 2 UTF-16 characters.
        if (s.IsRecording && text.Length + 2 <= MaximumTitleLength) text += " ●";
        // With no live camera, "—" leaves room for both marks ("— ● ◉", 5 characters). A
        // designation already over the limit is returned whole and gets no marks.
        if (s.IsBroadcasting && text.Length + 2 <= MaximumTitleLength) text += " ◉";
        return text;
    }

    /// <summary>
    /// Returns a human-readable sentence describing the current processor state.
    /// </summary>
    /// <param name="s">Current processor state.</param>
    /// <returns>
    /// A bullet-separated description. Always leads with the localized live-camera or
    /// screen status, followed by transient states in recording → broadcasting → audio
    /// order. Suitable for a tooltip or compact status sentence.
    /// </returns>
    public static string Summary(MenuBarInputs s)
    {
        var parts = new List<string>();
        var liveCamera = s.Cameras.FirstOrDefault(c => c.IsLive);
        // The live camera outranks the default screen, which outranks the empty-program text.
        parts.Add(liveCamera is not null
            ? L10n.Get("Live: %@", liveCamera.Designation)
            : s.ShowingDefaultScreen
                ? L10n.Get("Default screen")
                : L10n.Get("Nothing on program"));
        if (s.IsRecording)  parts.Add("recording");
        // Connecting takes precedence: while a broadcast is connecting, the summary says
        // "connecting" and never "broadcasting", even if both flags are set.
        if (s.IsConnecting) parts.Add("connecting"); else if (s.IsBroadcasting) parts.Add("broadcasting");
        if (s.AudioMuted)   parts.Add("audio muted");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A menu item representing an available action.
    /// </summary>
    /// <param name="Id">Canonical action identifier (e.g. <c>cut.1</c>, <c>defaultScreen</c>, <c>record.start</c>).</param>
    /// <param name="Label">Localized display text.</param>
    /// <param name="Enabled">Whether the action can be activated.</param>
    /// <param name="Separator">True to render a visual gap instead of a button.</param>
    public sealed record Action(string Id, string Label, bool Enabled = true, bool Separator = false);

    /// <summary>
    /// Returns the list of actions available for the current processor state.
    /// </summary>
    /// <param name="s">Current processor state.</param>
    /// <returns>
    /// Actions in display order: cut-to-camera items, show default screen,
    /// broadcast and recording controls (start/stop based on current state),
    /// audio mute/unmute, a visual separator, then open the control panel.
    /// Labels are localized using the app-wide L10n system.
    /// </returns>
    public static IReadOnlyList<Action> Actions(MenuBarInputs s)
    {
        var a = new List<Action>();
        // The cut item is disabled for the camera already live. Ids are built from the
        // designation, so two cameras with the same designation produce identical ids.
        foreach (var c in s.Cameras) a.Add(new Action("cut." + c.Designation, L10n.Get("Cut to %@", c.Designation), !c.IsLive));
        // Disabled while the default screen is already showing.
        a.Add(new Action("defaultScreen", L10n.Get("Show Default Screen"), !s.ShowingDefaultScreen));
        // No broadcast start or stop is offered while connecting, so the list is one item shorter
        // in that state.
        if (!s.IsConnecting)
            a.Add(s.IsBroadcasting ? new Action("broadcast.stop", L10n.Get("Stop Broadcast"))
                                   : new Action("broadcast.start", L10n.Get("Start Broadcast")));
        a.Add(s.IsRecording ? new Action("record.stop", L10n.Get("Stop Recording"))
                            : new Action("record.start", L10n.Get("Start Recording")));
        a.Add(s.AudioMuted ? new Action("audio.unmute", L10n.Get("Unmute Audio"))
                           : new Action("audio.mute", L10n.Get("Mute Audio")));
        // The separator carries Id "-" and an empty label; renderers should check Separator rather
        // than the label.
        a.Add(new Action("-", "", Separator: true));
        a.Add(new Action("open", L10n.Get("Open PelvaLia")));
        return a;
    }

    /// <summary>
    /// Returns a warning question that must be confirmed before the given action is performed.
    /// </summary>
    /// <param name="actionId">Canonical action identifier returned by <see cref="Actions"/>.</param>
    /// <returns>
    /// A localized confirmation string for destructive actions that cannot be undone
    /// (stop recording, stop broadcast); <c>null</c> for non-destructive actions.
    /// </returns>
    public static string? ConfirmationMessage(string actionId) => actionId switch
    {
        "record.stop"    => L10n.Get("The service cannot be recorded again."),
        "broadcast.stop" => L10n.Get("Viewers will be disconnected."),
        _ => null,
    };
}
