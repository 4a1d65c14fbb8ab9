using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>Exposes a shell's scenes through a read-only accessor.</summary>
internal sealed class ShellViewModelAccessor(
    Func<IReadOnlyList<StudioScene>> scenes)
{
    /// <summary>
    /// The delegate runs on every call, so callers see the current scene list rather than a
    /// snapshot.
    /// </summary>
    public IReadOnlyList<StudioScene> Scenes() => scenes();
}

/// <summary>The shared Create > groups as real MenuFlyout submenus. Data lives
/// in CreateMenuModel; this only dresses it as flyout content.</summary>
public static class CreateMenus
{
    public static bool Handles(string menuId) => CreateMenuModel.MenuIds.Contains(menuId);

    /// <summary>
    /// Returns null when CreateMenuModel resolves no group for menuId. Each call builds fresh
    /// items, so checked states reflect the model at build time.
    /// </summary>
    public static MenuFlyoutSubItem? Build(ShellViewModel shell, string menuId)
    {
        var group = CreateMenuModel.Group(shell.Studio, shell.ModuleUnlocked, menuId);
        if (group == null) return null;
        var sub = new MenuFlyoutSubItem { Text = group.Title, IsEnabled = group.IsEnabled };
        if (group.Tooltip != null) ToolTipService.SetToolTip(sub, group.Tooltip);
        foreach (var item in group.Items)
        {
            var row = new ToggleMenuFlyoutItem { Text = item.Title, IsChecked = item.IsChecked };
            // A null shortcut means no accelerator hint.
            if (item.Shortcut != null) row.KeyboardAcceleratorTextOverride = item.Shortcut;
            // Toggle runs before Invalidate so the router refreshes from the new state. The
            // foreach variable is per iteration, so each row toggles its own item.
            row.Click += (_, _) => { item.Toggle(); shell.Router.Invalidate(); };
            sub.Items.Add(row);
        }
        return sub;
    }
}
