namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>
/// Title uses the enum member name as its localization key, and Raw stores it lowercased. Renaming
/// a member changes both the title lookup and the stored tab name.
/// </summary>
public static class CameraPaneTabs
{
    /// <summary>Which tab was showing when the operator last closed the pane.</summary>
    public const string LastTabKey = "camerasPane.lastTab";

    /// <summary>
    /// Parse ignores case, so this lowercase form reads back as the same tab.
    /// </summary>
    public static string Raw(this CameraPaneTab t) => t.ToString().ToLowerInvariant();

    /// <summary>Localized title, same as every other label in the app.</summary>
    public static string Title(this CameraPaneTab t) => Localization.L10n.Get(t.ToString());

    /// <summary>Segoe Fluent glyph for each tab.</summary>
    public static string Glyph(this CameraPaneTab t) => t switch
    {
        CameraPaneTab.Live => "\uE714",
        CameraPaneTab.Movement => "\uE722",
        CameraPaneTab.Picture => "\uE790",
        CameraPaneTab.Phone => "\uE8EA",
        _ => "\uE713",
    };

    /// <summary>
    /// Reads a stored tab name, ignoring case; anything unknown falls back to Live.
    /// </summary>
    public static CameraPaneTab Parse(string? raw) =>
        Enum.TryParse(raw, ignoreCase: true, out CameraPaneTab t) ? t : CameraPaneTab.Live;

    /// <summary>Phone has no meaning without a companion.</summary>
    public static bool IsAvailable(this CameraPaneTab t, bool isCompanion) =>
        t != CameraPaneTab.Phone || isCompanion;
}
