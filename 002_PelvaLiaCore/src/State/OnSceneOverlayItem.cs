using PelvaLia.Core.Models;

namespace PelvaLia.Core.State;

/// <summary>An on-scene overlay: its placement, its library overlay, whether it is scene-wide, and its stacking order.</summary>
public sealed record OnSceneOverlayItem(Guid? PlacementId, Overlay Overlay, bool IsSceneWide, int ZIndex);
