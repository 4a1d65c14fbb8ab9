namespace PelvaLia.Core.Settings;

/// <summary>
/// The resolved theme: the named colour, radius and style tokens the UI asks for by
/// NAME, so a skin swap re-skins everything at once.
///
/// <para>
/// Pure data. Colours are <see cref="uint"/> values, so palettes compare without
/// referencing any UI framework.
/// </para>
/// </summary>
public sealed record ThemePalette(
    uint canvas,
    uint pane,
    uint tile,
    uint raised,
    uint control,
    uint @field,
    uint ink,
    uint inkSecondary,
    uint inkTertiary,
    uint recess,
    uint? action,
    uint onAction,
    uint? link,
    uint? highlight,
    uint onHighlight,
    uint live,
    uint success,
    uint warning,
    uint separator,
    uint tileBorder,
    double tileBorderWidth,
    double tileRadius,
    double controlRadius,
    uint? glow,
    uint? titleInk,
    uint? sectionHeaderFill,
    uint? sectionHeaderInk,
    uint? accentEdge,
    uint[] actionGradient,
    uint[] featureGradient,
    string skin,
    string fontSet,
    bool uppercaseTitles,
    bool lowercaseTitles,
    bool ruled,
    bool hardShadow,
    bool softShadow,
    bool stitched);
