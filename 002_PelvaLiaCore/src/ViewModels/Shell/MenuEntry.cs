using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// A single entry in the menu catalog.
/// </summary>
/// <param name="Id">Unique dot-path identifier (e.g., "file.save").</param>
/// <param name="Title">English title; localized at display time.</param>
/// <param name="Kind">Whether this node is an item (leaf), a submenu (branch), or a separator.</param>
/// <param name="MinLevel">Minimum control level required to see this entry.</param>
/// <param name="MaxLevel">Maximum control level to see this entry; null means no upper limit.</param>
/// <param name="Mac">Primary macOS shortcut in KeyChord syntax ("cmd-s", "cmd-shift-,", "f1", "none").</param>
/// <param name="WinOverride">Windows shortcut override; null means use Mac via ShortcutMapper, "none" means no shortcut.</param>
/// <param name="DisplayOnly">Read-only informational entry (indicators); no action executed.</param>
/// <param name="Tooltip">Optional help text shown on hover.</param>
/// <param name="Group">Optional group identifier.</param>
/// <param name="Children">Child entries for submenus.</param>
public sealed record MenuEntry(
    string Id,
    string Title,
    MenuKind Kind = MenuKind.Item,
    ControlLevel MinLevel = ControlLevel.Basic,
    ControlLevel? MaxLevel = null,
    string? Mac = null,
    string? WinOverride = null,
    bool DisplayOnly = false,
    string? Tooltip = null,
    string? Group = null,
    IReadOnlyList<MenuEntry>? Children = null)
{
    /// <summary>
    /// Resolved Windows shortcut: null when WinOverride is "none"; otherwise translates WinOverride if set, else Mac, via ShortcutMapper.
    /// </summary>
    public WinShortcut? Shortcut =>
        WinOverride == "none" ? null : WinOverride != null ? ShortcutMapper.ToWindows(WinOverride!) : ShortcutMapper.ToWindows(Mac);

    /// <summary>
    /// Determines if this entry should be visible at the given control level.
    /// </summary>
    /// <param name="level">Control level to test against.</param>
    /// <returns>True if level >= MinLevel and (MaxLevel is null OR level <= MaxLevel).</returns>
    public bool IsVisibleAt(ControlLevel level) => level >= MinLevel && (MaxLevel is null || level <= MaxLevel);
}
