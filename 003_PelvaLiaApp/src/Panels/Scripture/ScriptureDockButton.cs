/*
 * Draws a small round dock button whose visibility, ring colour, glyph colour, waiting badge and
 * tooltip are all recomputed by Render from a strip view model. Render runs once during
 * construction, then again through the dispatcher queue whenever the view model or the theme
 * raises Changed. Clicks go to the view model's DockClick. On unload the control unsubscribes from
 * theme changes and disposes the view model it created.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Theme;

namespace PelvaLia.App.Panels.Scripture;

/// <summary>The left-dock Scripture button: a glyph in a tri-semantic ring
/// (green = auto-display on, grey = off, the brand purple otherwise) with a
/// red "verse waiting" badge.</summary>
public sealed class ScriptureDockButton : UserControl
{
    private readonly ScriptureStripViewModel _vm;
    private readonly Button _button;
    private readonly Border _circle;
    private readonly FontIcon _glyph;
    private readonly Border _badge;

    public ScriptureDockButton(ShellViewModel shell, ScriptureService service)
    {
        _vm = new ScriptureStripViewModel(shell, service);
        _glyph = Kit.Glyph("\uE736", 11);
        _circle = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(2.5),
            Background = Kit.Static("RecessBrush"),
            Child = _glyph,
        };
        // A 9×9 circle, nudged 2 px past the top-right corner by its negative margin, and
        // collapsed until Render shows it.
        _badge = new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(4.5),
            Background = Kit.Hex("#FF3B30"),
            BorderBrush = Kit.Static("RecessBrush"),
            BorderThickness = new Thickness(1.5),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -2, 0),
            Visibility = Visibility.Collapsed,
        };
        // Both borders share one grid cell, so the badge, added second, draws on top of the ring.
        var plate = new Grid { Width = 22, Height = 22, Children = { _circle, _badge } };
        _button = new Button
        {
            Content = plate,
            Width = 36,
            Height = 28,
            Padding = new Thickness(0),
            Background = Kit.Hex("#000000", 0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _button.Click += (_, _) => _vm.DockClick();
        Content = _button;
        _vm.Changed += () => DispatcherQueue.TryEnqueue(Render);
        // ThemeApplier.Changed is static, so its subscription would keep this control referenced.
        // It is removed when the control unloads.
        ThemeApplier.Changed += OnThemeChanged;
        Unloaded += (_, _) => ThemeApplier.Changed -= OnThemeChanged;
        // The view model is created in this constructor and belongs only to this control, so it is
        // disposed here.
        Unloaded += (_, _) => _vm.Dispose();
        Render();
    }

    private void Render()
    {
        // When the dock is hidden, Render returns before touching the ring, glyph, badge or
        // tooltip.
        Visibility = _vm.DockShown ? Visibility.Visible : Visibility.Collapsed;
        if (!_vm.DockShown) return;
        // DockOff takes precedence and gives the grey brush. Otherwise the ring uses the success
        // brush when auto-display is on, and the brand purple brush when it is not.
        var tri = _vm.DockOff ? Kit.Hex("#808080", 179)
            : _vm.DockAutoDisplayOn ? Kit.Static("SuccessBrush") : Kit.Static("BrandPurpleBrush");
        _circle.BorderBrush = tri;
        // The theme brushes may not be SolidColorBrush. In that case opaque black and mid grey
        // stand in, so the contrast call always gets two colours.
        var recess = (Kit.Static("RecessBrush") as SolidColorBrush)?.Color ?? Windows.UI.Color.FromArgb(255, 0, 0, 0);
        var secondary = (Kit.Static("InkSecondaryBrush") as SolidColorBrush)?.Color ?? Windows.UI.Color.FromArgb(255, 128, 128, 128);
        // When the dock is off, the glyph takes the contrast ink chosen from the recess and
        // secondary colours instead of the grey ring. Otherwise it matches the ring.
        _glyph.Foreground = _vm.DockOff
            ? new SolidColorBrush(Contrast.BestInk(recess, secondary))
            : tri;
        // The badge shows whenever DockWaiting is non-null, whatever its value.
        _badge.Visibility = _vm.DockWaiting != null ? Visibility.Visible : Visibility.Collapsed;
        ToolTipService.SetToolTip(_button, _vm.DockTooltip);
    }

    /// <summary>
    /// Queued like the view-model path, so theme changes also re-render on the UI thread.
    /// </summary>
    private void OnThemeChanged() => DispatcherQueue.TryEnqueue(Render);
}
