using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>One dynamic Create-Overlay submenu, fully derived from scene contents.</summary>
public sealed record OverlayMenuGroup(
    string MenuId, string Title, bool IsEnabled, string? Tooltip,
    IReadOnlyList<OverlayMenuItem> Items);

/// <summary>Builds the seven dynamic Create-Overlay menus and the toggle for their rows. Pure
/// model logic; the platform layer only turns these into menu nodes.</summary>
public static class CreateMenuModel
{
    /// <summary>Top-level order of the dynamic Create-Overlay menus.</summary>
    public static readonly IReadOnlyList<string> MenuIds =
    [
        "create.lowerThirds",
        "create.scripture",
        "create.images",
        "create.videos",
        "create.ndiGraphics",
        "create.autoSwitcher",
        "create.ticker",
    ];

    /// <summary>Maps a menu id to the overlay type it lists and its untranslated title.</summary>
    private static (OverlayType Type, string Label)? Describe(string menuId) => menuId switch
    {
        "create.lowerThirds" => (OverlayType.LowerThird, "Lower Thirds"),
        "create.scripture" => (OverlayType.Scripture, "Scripture"),
        "create.images" => (OverlayType.Image, "Images"),
        "create.videos" => (OverlayType.Video, "Videos"),
        "create.ndiGraphics" => (OverlayType.NdiGraphics, "NDI Graphics"),
        "create.autoSwitcher" => (OverlayType.AutoSwitcher, "AutoSwitcher"),
        "create.ticker" => (OverlayType.Ticker, "Ticker"),
        _ => null,
    };

    /// <summary>Null when the menu id is unknown, the catalog is empty, or no overlay of its type
    /// exists. While the Ministry Pack is locked, the Scripture menu is returned disabled with a
    /// tooltip and no items.</summary>
    public static OverlayMenuGroup? Group(Studio studio, System.Func<string, bool> moduleUnlocked, string menuId)
    {
        // Unknown ids and an empty catalog return null before the pack check, so an empty studio
        // shows no Scripture menu at all, not even the locked one.
        if (Describe(menuId) is not { } info || studio.Overlays.Count == 0) { return null; }
        // A locked pack gives a disabled group with no items, whether or not Scripture overlays
        // exist, so their rows cannot be toggled from here.
        if (info.Type == OverlayType.Scripture && !moduleUnlocked("ministry"))
        {
            return new OverlayMenuGroup(
                menuId, L10n.Get("Scripture (%@)", L10n.Get("Ministry Pack")), false,
                L10n.Get("Requires the %@. Open Settings > Feature Packs to subscribe.",
                         L10n.Get("Ministry Pack")),
                []);
        }
        // Rows keep catalog order, and each toggle captures the overlay object itself rather than
        // its position.
        var items = studio.Overlays
            .Where(o => o.Type == info.Type)
            .Select(o => new OverlayMenuItem(
                o.Name,
                string.IsNullOrEmpty(o.KeyboardShortcut) ? null : o.KeyboardShortcut,
                o.IsVisible,
                () => Toggle(studio, o)))
            .ToList();
        // A type with no overlays yields null, so the menu is left out rather than shown empty.
        return items.Count == 0 ? null : new OverlayMenuGroup(menuId, L10n.Get(info.Label), true, null, items);
    }

    /// <summary>Hiding a visible AutoSwitcher routes through
    /// <see cref="Studio.ToggleOverlayInActiveScene"/>; if that toggles nothing, or for any other
    /// overlay, visibility is inverted and the studio autosaved.</summary>
    public static void Toggle(Studio studio, Overlay overlay)
    {
        // Only hiding goes through the active scene; showing an AutoSwitcher takes the plain
        // inversion below.
        if (overlay is { IsVisible: true, Type: OverlayType.AutoSwitcher })
        {
            // A non-null result means the scene handled the change, so this method neither inverts
            // nor autosaves.
            if (studio.ToggleOverlayInActiveScene(overlay).IsVisible is not null)
            {
                return;
            }
        }
        overlay.IsVisible = !overlay.IsVisible;
        studio.TriggerAutosave();
    }
}
