using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>
/// Editor row for one layer of a scene, either a source or an overlay, shown in
/// the layer stack. The boolean flags feed the row renderer; the tooltip + glyph
/// properties come pre-localised so the template only binds.
/// </summary>
public sealed record LayerItem(
    Guid Id,
    LayerKind Kind,
    string Name,
    string ShortcutText,
    bool IsVisible,
    bool IsOverride,
    bool IsSelected,
    bool IsOffline,
    bool CanMoveUp = false,
    bool CanMoveDown = false,
    string OverlayTypeName = "",
    int ZIndex = 0)
{
    /// <summary>
    /// TypeGlyph tests only IsSource, so every kind other than Source gets the overlay glyph.
    /// </summary>
    public bool IsSource => Kind == LayerKind.Source;
    public bool IsOverlay => Kind == LayerKind.Overlay;

    /// <summary>One glyph for a source, another for an overlay.</summary>
    public string TypeGlyph => IsSource ? "\uE714" : "\uE8B9";

    /// <summary>Eye when visible, eye-off when hidden.</summary>
    public string VisibilityGlyph => IsVisible ? "\uE7B3" : "\uED1A";

    /// <summary>Hidden tiles render faded; visible tiles are full strength.</summary>
    public double TileOpacity => IsVisible ? 1 : 0.4;

    /// <summary>
    /// The tooltip names the action a click will take, so it is the opposite of the current state:
    /// a visible layer offers "Hide layer" and a hidden one offers "Show layer".
    /// </summary>
    public string VisibilityTooltip => IsVisible
        ? L10n.Get("Hide layer")
        : L10n.Get("Show layer");

    public string RemoveTooltip => L10n.Get("Remove layer");
}
