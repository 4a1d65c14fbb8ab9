namespace PelvaLia.Core.ViewModels.Overlays;

using PelvaLia.Core.Models;

/// <summary>
/// One row in the master overlay inventory list. Captures every field the row binds: the
/// eye-toggle state, the type-specific badge and glyph, the keyboard shortcut and the
/// per-row permissions. The record is immutable and compares by value.
/// </summary>
/// <param name="Overlay">The source overlay.</param>
/// <param name="Name">The display name.</param>
/// <param name="TypeName">The capitalised type label rendered in the badge.</param>
/// <param name="Glyph">The icon for the type-specific accessory slot.</param>
/// <param name="ShortcutText">The bound keyboard shortcut, e.g. <c>CapsLock+A</c>, or <c>null</c>.</param>
/// <param name="HasShortcut">Drives the shortcut accessory's visibility.</param>
/// <param name="IsVisible">The live eye-toggle state.</param>
/// <param name="CanToggle">Whether the eye toggle applies to this overlay.</param>
/// <param name="EyeHelp">Per-row eye-button tooltip.</param>
/// <param name="IsProtected">Marks a protected row that cannot be toggled.</param>
/// <param name="IsSelected">Whether the row is selected.</param>
public sealed record OverlayRow(
    Overlay Overlay,
    string Name,
    string TypeName,
    string Glyph,
    string? ShortcutText,
    bool HasShortcut,
    bool IsVisible,
    bool CanToggle,
    string EyeHelp,
    bool IsProtected,
    bool IsSelected)
{
    /// <summary>The source overlay's GUID.</summary>
    public System.Guid Id => Overlay.Id;
}

/// <summary>
/// One row in the on-scene overlay inventory list. Wraps the source overlay with the
/// per-placement metadata the row needs.
/// </summary>
/// <param name="Overlay">The source overlay.</param>
/// <param name="PlacementId">The scene placement identity, or <c>null</c> when the row has no placement.</param>
/// <param name="Name">The display name.</param>
/// <param name="TypeName">The capitalised type label.</param>
/// <param name="Glyph">The type-specific icon.</param>
/// <param name="HideHelp">Per-row hide-button tooltip.</param>
/// <param name="IsSceneWide">Whether the overlay appears in every scene.</param>
public sealed record OnSceneRow(
    Overlay Overlay,
    System.Guid? PlacementId,
    string Name,
    string TypeName,
    string Glyph,
    string HideHelp,
    bool IsSceneWide);
