using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>One settings category.</summary>
public sealed record SettingsPane(
    string Id,
    string Title,
    string Glyph,
    string Subtitle,
    SettingsStatus DefaultStatus,
    string OwnerSpec,
    ControlLevel MinLevel = ControlLevel.Basic);

/// <summary>
/// The settings pane catalogue and its navigation logic, kept out of the shell view so both
/// the pane list and the CommandPalette's settings index can use it, and so it is testable.
/// </summary>
public static class SettingsPanes
{
    /// <remarks>
    /// <c>Id</c> matches the owning view model's navigation value; the Subscription and
    /// Feature Packs panes are left out of direct builds by <see cref="Shown"/>.
    /// </remarks>
    public static readonly IReadOnlyList<SettingsPane> All =
    [
        new("general", "General", "\uE713", "App layout and basic behavior", SettingsStatus.Ready, "11-ui-shell"),
        new("liveCaptions", "Live Captions", "\uED1E", "Shared vocabulary and recognition defaults", SettingsStatus.Ready, "Live Captions spec"),
        new("video", "Video", "\uE714", "Video sources and settings", SettingsStatus.Ready, "Cameras and sources spec", ControlLevel.More),
        new("defaultScreen", "Default Screen", "\uE7F4", "Program / preview screen", SettingsStatus.NeedsSetup, "Program output spec", ControlLevel.More),
        new("recording", "Recording", "\uE7C8", "Save your program output", SettingsStatus.NeedsSetup, "Recording spec"),
        new("streaming", "Streaming", "\uEC05", "Go live to your audience", SettingsStatus.NeedsSetup, "Streaming spec"),
        new("autoSwitcher", "AutoSwitcher", "\uE8AB", "Smart camera switching", SettingsStatus.Ready, "AutoSwitcher spec", ControlLevel.More),
        new("companionDevices", "Companion Cameras", "\uE8EA", "iPhone / mobile camera feeds", SettingsStatus.Optional, "Companion spec"),
        new("connectionQuality", "Connection Quality", "\uE701", "How well cameras reach the Studio", SettingsStatus.Optional, "Connection quality spec"),
        new("snapPresenter", "SnapPresenter Integration", "\uE8D6", "Scripture, song cues and slide automation", SettingsStatus.Optional, "SnapPresenter bridge spec"),
        new("scriptureAutoDisplay", "Scripture Auto-Display", "\uE82D", "Show the verse the speaker reads, from the microphone", SettingsStatus.Optional, "Scripture spec"),
        new("sports", "Sports", "\uE7C2", "Instant replay and game tools", SettingsStatus.Optional, "Sports spec"),
        new("modules", "Feature Packs", "\uEA86", "Feature packs — Churches and Creators tools", SettingsStatus.Optional, "Licensing spec"),
        new("subscription", "Subscription", "\uE8C7", "License and plan details", SettingsStatus.Ready, "Licensing spec"),
        new("license", "License", "\uE192", "Activate and manage your license key", SettingsStatus.Ready, "Licensing spec"),
    ];

    /// <summary>
    /// The panes to show at a given control level for a given build. Direct builds leave out
    /// the Subscription and Feature Packs panes.
    /// </summary>
    public static IEnumerable<SettingsPane> Shown(ControlLevel level, bool directBuild = true) =>
        All.Where(p => level >= p.MinLevel
            && !(directBuild && p.Id is "subscription" or "modules"));

    /// <summary>
    /// Orders panes by their localized title, compared with the current culture.
    /// </summary>
    public static IEnumerable<SettingsPane> SortedByTitle(
        IEnumerable<SettingsPane> panes, Func<string, string> localize) =>
        panes.OrderBy(p => localize(p.Title), StringComparer.CurrentCulture);

    /// <summary>
    /// Stable-sorts panes by their status rank; panes of equal status keep their order.
    /// </summary>
    public static IEnumerable<SettingsPane> SortedByStatus(
        IEnumerable<SettingsPane> panes, Func<SettingsPane, SettingsStatus> status) =>
        panes.OrderBy(p => (int)status(p));
}
