using System;

namespace PelvaLia.Core.ViewModels.Overlays
{
    /// <summary>
    /// One entry of an overlay's menu: its title, its shortcut, whether it
    /// is checked, and what toggling it does.
    /// </summary>
    public sealed record OverlayMenuItem(string Title, string Shortcut,
                                         bool IsChecked, Action Toggle);
}
