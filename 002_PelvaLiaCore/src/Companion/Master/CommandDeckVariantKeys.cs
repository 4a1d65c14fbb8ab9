/*
 * Extension methods for CommandDeckVariantKey pick one of four layouts from a phone's tablet and
 * landscape flags. They give each layout its grid columns, visible rows, display name and
 * camel-case wire name. Each lookup's fallback arm returns the tablet-landscape values.
 */
namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// Wire turns PhoneLandscape into "phoneLandscape", and that layout's grid is 7 columns by 3 rows.
/// </summary>
public static class CommandDeckVariantKeys
{
    /// <summary>The key's wire name: the member name, first letter lower-cased.</summary>
    public static string Wire(this CommandDeckVariantKey key) =>
        char.ToLowerInvariant(key.ToString()[0]) + key.ToString()[1..];

    /// <summary>The layout key for a phone's two reported size hints.</summary>
    public static CommandDeckVariantKey Create(bool tablet, bool landscape) => (tablet, landscape) switch
    {
        (false, false) => CommandDeckVariantKey.PhonePortrait,
        (false, true) => CommandDeckVariantKey.PhoneLandscape,
        (true, false) => CommandDeckVariantKey.TabletPortrait,
        (true, true) => CommandDeckVariantKey.TabletLandscape,
    };

    /// <summary>Grid columns for this layout.</summary>
    public static int Columns(this CommandDeckVariantKey key) => key switch
    {
        CommandDeckVariantKey.PhonePortrait => 4,
        CommandDeckVariantKey.PhoneLandscape => 7,
        CommandDeckVariantKey.TabletPortrait => 6,
        _ => 8,
    };

    /// <summary>The visible grid's height in screen rows.</summary>
    public static int ScreenRows(this CommandDeckVariantKey key) => key switch
    {
        CommandDeckVariantKey.PhonePortrait => 8,
        CommandDeckVariantKey.PhoneLandscape => 3,
        CommandDeckVariantKey.TabletPortrait => 8,
        _ => 6,
    };

    /// <summary>
    /// Falls back to "Tablet Landscape", so TabletLandscape and any enum value without its own arm
    /// get that name.
    /// </summary>
    public static string DisplayName(this CommandDeckVariantKey key) => key switch
    {
        CommandDeckVariantKey.PhonePortrait => "Phone Portrait",
        CommandDeckVariantKey.PhoneLandscape => "Phone Landscape",
        CommandDeckVariantKey.TabletPortrait => "Tablet Portrait",
        _ => "Tablet Landscape",
    };

    /// <summary>
    /// Enum.GetValues lists the values in order of their underlying numbers, not of their names.
    /// </summary>
    public static IReadOnlyList<CommandDeckVariantKey> All { get; } =
        Enum.GetValues<CommandDeckVariantKey>();
}
