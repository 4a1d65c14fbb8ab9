/*
 * Draws the audio level meters, wires the audio package's commands into the shell, and builds the
 * channel routing grid. MeterBar keeps the last level, peak and muted values it was given and
 * redoes its Canvas layout only when one of them changes or the control is resized; all meter
 * geometry comes from the MeterDisplay helpers. Registration adds the mixer tray panel as soon as
 * the module loads. Once the shell is ready, it fills the audio column and registers the router
 * commands that read or change the studio's state. RoutingGridView renders a
 * RoutingMatrixViewModel and rebuilds itself after most edits, calling a callback from its owner
 * so the owner can refresh too.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Shell;
using PelvaLia.Core;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Audio;
using PelvaLia.Core.ViewModels.Shell;
using MD = PelvaLia.Core.ViewModels.Audio.MeterDisplay;

namespace PelvaLia.App.Panels.Audio;

/// <summary>One meter: three stacked fills and a peak tick on a recessed track, drawn as Rectangles
/// on a Canvas. Vertical or horizontal.</summary>
internal sealed class MeterBar : UserControl
{
    private readonly Canvas _canvas;
    private readonly Rectangle _track, _green, _yellow, _red, _tick, _mutedBar;
    private readonly TextBlock _mutedLabel;
    /// <summary>
    /// Chooses which way the fills grow, and is passed negated to ShowsMutedLabel as its horizontal
    /// flag.
    /// </summary>
    private readonly bool _vertical;
    // -1 means nothing drawn yet, so the first Set always lays out.
    private float _level = -1f, _peak = -1f;
    private bool _muted;

    public MeterBar(bool vertical)
    {
        _vertical = vertical;
        _canvas = new Canvas();
        _track = new Rectangle { RadiusX = 3, RadiusY = 3, Fill = Kit.B("RecessBrush") };
        _green = new Rectangle { Fill = Kit.ZoneGreen };
        _yellow = new Rectangle { Fill = Kit.ZoneYellow };
        _red = new Rectangle { Fill = Kit.ZoneRed };
        _tick = new Rectangle { Fill = Kit.B("InkBrush") };
        _mutedBar = new Rectangle { Fill = Kit.B("LiveBrush"), Visibility = Visibility.Collapsed, RadiusX = 3, RadiusY = 3 };
        _mutedLabel = new TextBlock { Text = "MUTED", FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                                       Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        // The order added is the z-order: the track sits beneath the fills, the tick sits above
        // them, and the muted bar and label come last.
        foreach (var e in new UIElement[] { _track, _green, _yellow, _red, _tick, _mutedBar, _mutedLabel })
            _canvas.Children.Add(e);
        Content = _canvas;
        // A resize redraws: clearing _level gets past Set's unchanged-value guard.
        SizeChanged += (_, _) => { var p = _level; _level = -1f; Set(p < 0 ? 0 : p, _peak < 0 ? 0 : _peak, _muted); };
    }

    /// <param name="level">0..1, the displayed level.</param>
    /// <param name="peak">0..1, the peak.</param>
    /// <param name="muted">Whether the input is muted.</param>
    public void Set(float level, float peak, bool muted)
    {
        // This is an exact float comparison, so repeating the same values costs nothing.
        if (level == _level && peak == _peak && muted == _muted) return;
        _level = level; _peak = peak; _muted = muted;
        double w = ActualWidth, h = ActualHeight;
        // Before layout the size is zero. The values are still stored, so the SizeChanged handler
        // can draw them once a size exists.
        if (w <= 0 || h <= 0) return;
        Place(_track, 0, 0, w, h);
        // Muted wins: the fills go and the muted bar shows.
        _mutedBar.Visibility = _mutedLabel.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
        var flat = muted ? Visibility.Collapsed : Visibility.Visible;
        _green.Visibility = _yellow.Visibility = _red.Visibility = _tick.Visibility = flat;
        if (muted)
        {
            // The muted bar takes the middle 60% of the height; for example, h = 20 gives a
            // 12-high bar starting at y = 4.
            double th = h * 0.6f;
            // The width is scaled by 1/0.6 before MeterDisplay converts it, so w = 60 passes 100.
            Place(_mutedBar, 0, (h - th) / 2, MD.DrawnWidth(w / 0.6f, true), th);
            // Sized to the band, and hidden where it doesn't fit.
            double ls = MD.MutedLabelSize(h);
            _mutedLabel.FontSize = Math.Max(1, ls);
            _mutedLabel.Visibility = MD.ShowsMutedLabel(!_vertical, ls, w) ? Visibility.Visible : Visibility.Collapsed;
            Canvas.SetLeft(_mutedLabel, 6);
            // Moves the label up by half its font size, less one pixel, so the text lines up with
            // the bar's centre.
            Canvas.SetTop(_mutedLabel, (h - ls) / 2 - 1);          // the bar's centre
            // Returning here skips the fill layout and the peak check below, so the tick stays
            // collapsed while muted.
            return;
        }
        // Segments gives the fraction of the meter taken by each of the three zones.
        var seg = MD.Segments(level);
        if (_vertical)
        {
            // Vertical fills stack up from the bottom edge. With h = 100 and zones of 0.6, 0.2 and
            // 0.1, green spans y 40 to 100, yellow y 20 to 40, and red y 10 to 20.
            Place(_green, 0, h * (1 - seg.Green), w, h * seg.Green);
            Place(_yellow, 0, h * (1 - seg.Green - seg.Yellow), w, h * seg.Yellow);
            Place(_red, 0, h * (1 - seg.Green - seg.Yellow - seg.Red), w, h * seg.Red);
            // The 2-pixel tick is centred on the peak line and clamped inside the track. A peak of
            // 1 gives y = -1, which is clamped to 0.
            Place(_tick, 0, Math.Clamp(h * (1 - peak) - 1, 0, h - 2), w, 2);
        }
        else
        {
            // Horizontal fills run left to right over the drawn width dw from MeterDisplay, not
            // over the raw width w.
            double dw = MD.DrawnWidth(w / 0.6f, false);
            Place(_green, 0, 0, dw * seg.Green, h);
            Place(_yellow, dw * seg.Green, 0, dw * seg.Yellow, h);
            Place(_red, dw * (seg.Green + seg.Yellow), 0, dw * seg.Red, h);
            // The tick is positioned from dw but clamped against w, so it stays inside the track.
            Place(_tick, Math.Clamp(MD.PeakTickX(dw, peak) - 1, 0, w - 2), 0, 2, h);
        }
        // Unmuting made the tick visible above; this hides it again whenever PeakVisible says the
        // peak shouldn't show.
        _tick.Visibility = MD.PeakVisible(peak) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Computed sizes below zero are floored at zero.
    /// </summary>
    private static void Place(Rectangle r, double x, double y, double w, double h)
    {
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
        r.Width = Math.Max(0, w); r.Height = Math.Max(0, h);
    }
}

/// <summary>The audio package's shell registrations: the mixer tray panel at load, and the router
/// entries once the shell is ready.</summary>
internal static class Registration
{
    /// <summary>
    /// This runs when the module loads, before any of its code is used. The router entries wait for
    /// WhenReady because they need the shell's studio.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // This registration does not wait for the shell. The factory builds a new AudioMixerPane
        // for the shell it is given.
        TrayPanelRegistry.Register(TraySurfaceKind.AudioMixer, shell => new AudioMixerPane(shell), "Audio Mixer", true, null);
        ShellSlots.WhenReady(shell =>
        {
            // Captured once; every command registered below acts on this studio instance.
            var studio = shell.Studio;
            // The master fader column beside the program output.
            if (ShellSlots.AudioColumn is { } column) column.Content = new AudioMeterColumnView(shell);

            // The eight filters, pinned: the Live > Audio > Filters menu toggles.
            RegisterFilter(shell, "live.audio.noiseGate", ChainEffect.NoiseGate);
            // Each id is toggled by RegisterFilter on the main input's chain, and that same chain
            // reports the item's checked state.
            RegisterFilter(shell, "live.audio.deEsser", ChainEffect.DeEsser);
            RegisterFilter(shell, "live.audio.compressor", ChainEffect.Compressor);
            RegisterFilter(shell, "live.audio.echoCancellation", ChainEffect.EchoCancel);
            RegisterFilter(shell, "live.audio.lowCut", ChainEffect.LowCut);
            RegisterFilter(shell, "live.audio.presenceEq", ChainEffect.Presence);
            RegisterFilter(shell, "live.audio.limiter", ChainEffect.Limiter);
            RegisterFilter(shell, "live.audio.reverb", ChainEffect.Reverb);

            RegisterPalette(shell, PaletteAction.ToggleLowCut, ChainEffect.LowCut);
            // The checked state is derived from volume, so a master volume of zero reads as muted
            // whatever caused it.
            shell.Router.Register("live.audio.mute", () => studio.ToggleMenuMute(), null, () => studio.MasterVolume <= 0f);
            shell.Router.Register("palette." + PaletteAction.ToggleBroadcastMute, () => studio.SetBroadcastMuted(!studio.BroadcastMuted),
                null, () => studio.BroadcastMuted);
            // Volume moves in steps of 0.1 within 0 to 4; for example, 3.95 goes up to 4, and 0.05
            // goes down to 0.
            shell.Router.Register("palette." + PaletteAction.VolumeUp, () => studio.SetMasterVolume(Math.Min(4f, studio.MasterVolume + 0.1f)));
            shell.Router.Register("palette." + PaletteAction.VolumeDown, () => studio.SetMasterVolume(Math.Max(0f, studio.MasterVolume - 0.1f)));

            // Clears the walkie messages, and releases the air.
            shell.Router.Register("palette." + PaletteAction.ClearWalkieMessages, () => AudioHub.Walkie?.ClearMessages(null));
            // Both walkie commands do nothing when AudioHub.Walkie is null.
            shell.Router.Register("palette." + PaletteAction.StopWalkieTalkie, () => AudioHub.Walkie?.StopTalking());
        });
    }

    /// <summary>Registers a filter's toggle under a router id, with its on state. Toggle, not on/off.</summary>
    private static void RegisterFilter(ShellViewModel shell, string id, ChainEffect effect)
    {
        // The state callback fetches the chain on every query, so it follows whatever ForMainInput
        // currently returns.
        shell.Router.Register(id,
            () => Toggle(shell, effect), null,
            () => Chain(shell).IsOn(effect));
    }

    /// <summary>
    /// Palette entries register only an action, with no on-state callback, unlike RegisterFilter.
    /// </summary>
    private static void RegisterPalette(ShellViewModel shell, PaletteAction action, ChainEffect effect)
    {
        shell.Router.Register("palette." + action, () => Toggle(shell, effect));
    }

    /// <summary>The main input's effect chain.</summary>
    private static EffectChainViewModel Chain(ShellViewModel shell)
        => EffectChainViewModel.ForMainInput(shell.Studio, null);

    /// <summary>
    /// Fetching the chain once makes the read and the write go to the same object, so the effect
    /// flips relative to its current state.
    /// </summary>
    private static void Toggle(ShellViewModel shell, ChainEffect effect)
    {
        var chain = Chain(shell);
        chain.SetOn(effect, !chain.IsOn(effect));
    }
}

/// <summary>The channel routing grid: channel buttons in rows of eight, with split and remove
/// actions.</summary>
internal sealed class RoutingGridView : UserControl
{
    private readonly RoutingMatrixViewModel _vm;
    /// <summary>
    /// Called after grid edits so the owner can update anything that depends on the routing.
    /// </summary>
    private readonly Action _changed;
    public RoutingGridView(RoutingMatrixViewModel vm, Action changed) { _vm = vm; _changed = changed; Build(); }

    /// <summary>
    /// Replaces Content entirely each time, so the headings, cells and buttons always reflect the
    /// view model's current state.
    /// </summary>
    private void Build()
    {
        var stack = new StackPanel { Spacing = 8 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(Kit.Text(L10n.Get("CHANNELS"), 10, true, "InkTertiaryBrush"));
        head.Children.Add(Kit.Text(_vm.InUseText, 10, true, "SuccessBrush"));
        stack.Children.Add(head);

        var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
        // Eight equal star columns, so every channel button gets the same width.
        for (int c = 0; c < 8; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var cells = _vm.Cells();
        for (int i = 0; i < cells.Count; i++)
        {
            // A new 28-pixel row starts at every eighth cell. With 20 cells there are three rows,
            // and cell 13 lands in row 1, column 5.
            if (i % 8 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            var cell = cells[i];
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
            var ch = Kit.Text(cell.Channel.ToString(), 10, false, cell.On ? "InkBrush" : "InkTertiaryBrush");
            ch.FontFamily = Kit.MonoFont;
            inner.Children.Add(ch);
            inner.Children.Add(Kit.Text(cell.Letter, 11, true, cell.On ? "LinkBrush" : "InkTertiaryBrush"));
            var b = new Button { Content = inner, Padding = new Thickness(0),
                                  HorizontalAlignment = HorizontalAlignment.Stretch,
                                  VerticalAlignment = VerticalAlignment.Stretch,
                                  Background = Kit.B(cell.On ? "ControlBrush" : "RecessBrush"),
                                  BorderBrush = Kit.B(cell.On ? "LinkBrush" : "SeparatorBrush"),
                                  CornerRadius = new CornerRadius(6),
                                  Opacity = cell.OwnedByOtherInput ? 0.45 : 1.0 };
            Kit.Tip(b, cell.Tooltip);
            // Copied into a local so each click handler keeps its own channel number.
            int channel = cell.Channel;
            // The view model changes first, then the grid is rebuilt from it, then the owner is
            // notified.
            b.Click += (_, _) => { _vm.Cycle(channel); Build(); _changed(); };
            Grid.SetRow(b, i / 8); Grid.SetColumn(b, i % 8);
            grid.Children.Add(b);
        }
        stack.Children.Add(grid);

        stack.Children.Add(Kit.Text(_vm.Caption, 11, false, "InkTertiaryBrush", wrap: true));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(Kit.Text(_vm.InputCountText, 11, false, "InkSecondaryBrush"));
        // The Split action appears only when the view model reports CanSplit; after splitting, the
        // grid rebuilds and notifies the owner.
        if (_vm.CanSplit) actions.Children.Add(Kit.Pill(L10n.Get("Split off an input"),
            () => { _vm.Split(); Build(); _changed(); },
            L10n.Get("Takes an unused channel and makes it its own input, with its own effects and its own person.")));
        // Remove notifies the owner but does not call Build here.
        if (_vm.CanRemove) actions.Children.Add(Kit.Pill(L10n.Get("Remove"),
            () => { _vm.Remove(); _changed(); }, L10n.Get("Its channels go back to being unused.")));
        stack.Children.Add(actions);
        Content = stack;
    }
}
