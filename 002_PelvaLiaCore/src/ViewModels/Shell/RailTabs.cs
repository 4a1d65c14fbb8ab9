using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// One definition of the rail's tab strip. All the strip's geometry, tints and gating in one
/// object, so no other file can disagree about them.
/// </summary>
public sealed record RailTab(string Id, string Title, string CaptionTop, string CaptionBottom,
	string Tint, string Tooltip, ControlLevel MinLevel, string? Module, PanelType? Panel, string Glyph)
{
	/// <summary>
	/// Only tabs with a Panel get a shortcut. Module tabs and Camera Actions have none and get "".
	/// </summary>
	public string ShortcutText => Panel is PanelType p ? $"Ctrl+Alt+{PanelTypes.Digit(p)}" : "";

	/// <summary>
	/// Two spaces separate title and shortcut. A tab without a shortcut shows its bare title.
	/// </summary>
	public string TooltipHeadline => ShortcutText is "" ? Title : Title + "  " + ShortcutText;
}

public static class RailTabs
{
	/// <summary>
	/// Array order is display order, because Visible only filters. ForPanel takes the first tab
	/// with a panel, so each PanelType should appear once here. Module ids go to the unlock check
	/// as written.
	/// </summary>
	public static readonly IReadOnlyList<RailTab> All = new[]
	{
		new RailTab("scenes", "Scenes", "MANAGE", "SCENES", "#3D87FA", "Switch and edit camera layouts", ControlLevel.Basic, null, PanelType.Scenes, "\uE714"),
		new RailTab("overlays", "Overlays", "MANAGE", "OVERLAYS", "#2EC761", "Add graphics, text, and effects on top of cameras", ControlLevel.Basic, null, PanelType.Overlays, "\uE81E"),
		new RailTab("cameras", "Cameras", "MANAGE", "CAMERAS", "#F09E2E", "Manage connected cameras and assign them to groups", ControlLevel.Basic, null, PanelType.Cameras, "\uE722"),
		new RailTab("ministry", "Ministry (Ministry Pack)", "MINISTRY", "SCRIPTURE", "#F5B238", "Scripture, the Bible layer, the WordOnTap link and SnapPresenter.", ControlLevel.Basic, "ministry", null, "\uE82D"),
		new RailTab("creators", "Creators (Creators Pack)", "CREATORS", "TOOLS", "#9E7AFA", "Camera effects, teleprompter, stage direction, remote guests and breaks.", ControlLevel.More, "creators", null, "\uE7F5"),
		new RailTab("sports", "Sports (Sports Pack)", "SPORTS", "REPLAY", "#33C76B", "Instant replay, slow motion, photo finish and marked moments.", ControlLevel.Basic, "sports", null, "\uE7C2"),
		new RailTab("cinematic", "Cinematic Effects (Movie Pack)", "CINEMATIC", "EFFECTS", "#F55C85", "On-air camera effects such as Camera Shake.", ControlLevel.Basic, "cinematic", null, "\uE8B2"),
		new RailTab("cameraActions", "Camera Actions", "CAMERA", "ACTIONS", "#FFCC00", "Run, arm or cue a camera move — pushes, pans and preset-to-preset traverses.", ControlLevel.More, null, null, "\uE7C3"),
		new RailTab("autoSwitcher", "AutoSwitcher", "SWITCHER", "SETUP", "#30B0C7", "Pick a Director Style and tune live camera switching", ControlLevel.Basic, null, PanelType.AutoSwitcher, "\uE8AB"),
		new RailTab("stills", "Media", "MANAGE", "MEDIA", "#9E6BF5", "Insert images, videos, and audio cues", ControlLevel.Basic, null, PanelType.Stills, "\uEB9F"),
		new RailTab("broadcast", "Record / Broadcast", "RECORD /", "BROADCAST", "#F2473D", "Stream live or record to a file", ControlLevel.Basic, null, PanelType.Broadcast, "\uE7C8")
	};

	/// <summary>The tab whose panel this is, if any.</summary>
	public static RailTab? ForPanel(PanelType p) => All.FirstOrDefault(t => t.Panel == p);

	/// <summary>
	/// The tabs to show at the current difficulty and unlocks, in display order.
	/// </summary>
	public static IEnumerable<RailTab> Visible(ControlLevelService level, Func<string, bool> moduleUnlocked) =>
		All.Where(t => level.IsVisible(t.MinLevel) && (t.Module is null || moduleUnlocked(t.Module)));

	/// <summary>
	/// A tab's height. The broadcast tab's own line set sits outside the ladder and is the
	/// same at every difficulty.
	/// </summary>
	public static double TapHeight(bool compact, bool bigButtons, bool condensed, bool isBroadcast)
	{
		// Broadcast ignores bigButtons: 36 when compact, 50 when condensed, 58 otherwise. Compact
		// wins over condensed.
		if (isBroadcast) return compact ? 36 : condensed ? 50 : 58;
		// Compact tabs ignore condensed and get 44 with big buttons, 36 without.
		if (compact) return bigButtons ? 44 : 36;
		var h = bigButtons ? 68.0 : 58;
		// Condensed takes 8 off the full height: 68 becomes 60 and 58 becomes 50.
		return condensed ? h - 8 : h;
	}

	/// <summary>How large the icon is drawn for the current button size.</summary>
	public static double IconScale(bool compact, bool bigButtons) => bigButtons ? 1.25 : compact ? 1.0 : 1.08;
}
