/*
 * Shows the sound pads as a grid of tiles whose column count follows the control's width, followed
 * by a trailing tile for adding a sound file. The view model holds the pad list and carries out
 * every edit, while the player reports which pads are playing and how far along they are. Each
 * click or menu action calls the view model and then Rebuild, which throws the whole grid away and
 * creates it again. Between rebuilds, a meter clock updates only the progress bars recorded in
 * _bars.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Audio;

namespace PelvaLia.App.Panels.Audio;

/// <summary>The pads: a grid of sound tiles, built-in and added ones, each of which
/// can be renamed, given a sound of its own, looped, and hidden or removed.</summary>
public sealed class SoundPadsView : UserControl
{
    private readonly SoundPadsViewModel _vm;
    private readonly ISoundPadPlayer _player;
    private readonly Grid _grid = new() { ColumnSpacing = 8, RowSpacing = 8 };
    private readonly TextBlock _error = Kit.Text("", 11, color: "WarningBrush", wrap: true);
    /// <summary>
    /// Maps each visible pad's key to the progress bar on its tile. Rebuild clears and refills it,
    /// so the meter tick only writes to bars that are currently on screen.
    /// </summary>
    private readonly Dictionary<string, ProgressBar> _bars = [];
    /// <summary>
    /// Stays at 330 until the first SizeChanged event reports the real width. The column count is
    /// worked out from this value.
    /// </summary>
    private double _width = 330;

    public SoundPadsView(Studio studio, ISoundPadPlayer player, Action<string>? addCustom = null)
    {
        _vm = new SoundPadsViewModel(studio, player);
        _player = player;

        Content = new StackPanel { Spacing = 8 }.A(_grid).A(_error);
        // Any resize triggers a full rebuild, so the number of columns always matches the new
        // width.
        SizeChanged += (_, e) => { _width = e.NewSize.Width; Rebuild(); };

        // On each meter tick, redraw only the progress bars - they don't change shape.
        MeterClock.Attach(this, () => Kit.MeterFps(studio), () =>
        {
            // Progress is multiplied by 100 to fit the bar's Maximum of 100, so a value of 0.25
            // shows a quarter-filled bar.
            foreach (var (key, bar) in _bars) bar.Value = player.Progress(key) * 100;
        });
        Rebuild();
    }

    private void Rebuild()
    {
        _grid.Children.Clear();
        _grid.ColumnDefinitions.Clear();
        _grid.RowDefinitions.Clear();
        _bars.Clear();

        var columns = SoundPadsViewModel.Columns(_width);
        for (var c = 0; c < columns; c++)
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var pads = _vm.VisiblePads;
        for (var i = 0; i < pads.Count; i++)
        {
            // A new auto-height row is added each time the index reaches a multiple of the column
            // count. With 3 columns, pads 0, 3 and 6 each start a row.
            if (i % columns == 0) _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var pad = pads[i];

            var bar = new ProgressBar { Height = 3, Maximum = 100, Value = 0 };
            _bars[pad.Key] = bar;

            // The background shows whether the pad was playing at build time. The meter tick
            // leaves it alone, so only a rebuild changes it.
            var tile = new Button
            {
                Content = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center }
                    .A(Kit.Text(pad.Name, 11, bold: true, color: "InkBrush"))
                    .A(bar),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 10, 6, 8),
                CornerRadius = new CornerRadius(8),
                Background = Kit.B(_player.IsPlaying(pad.Key) ? "ControlBrush" : "TileBrush"),
                BorderBrush = Kit.B(Tint(pad.Category)),
                BorderThickness = new Thickness(1),
            };
            Kit.Tip(tile, _vm.TileTooltip(pad));
            // After a tap, the view model's error is shown, or the text is cleared if there is
            // none. The rebuild then refreshes the playing colours.
            tile.Click += (_, _) => { _vm.Tap(pad); _error.Text = _vm.Error ?? ""; Rebuild(); };
            tile.ContextFlyout = Menu(pad);
            // With 3 columns, pad 4 goes to row 1, column 1.
            Grid.SetRow(tile, i / columns);
            Grid.SetColumn(tile, i % columns);
            _grid.Children.Add(tile);
        }

        // The trailing "Add" tile.
        var count = pads.Count;
        // The add tile takes the slot after the last pad, and needs a new row only when the pads
        // fill their last row exactly. For example, 6 pads in 3 columns put it at row 2, column 0,
        // and with no pads it opens the first row.
        if (count % columns == 0) _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var add = new Button
        {
            Content = Kit.Text(L10n.Get("Add Sound…"), 11, bold: true, color: "InkBrush"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 10, 6, 8),
            CornerRadius = new CornerRadius(8),
            Background = Kit.B("TileBrush"),
            BorderBrush = Kit.B("InkSecondaryBrush"),
            BorderThickness = new Thickness(1),
        };
        Kit.Tip(add, L10n.Get("Add a sound file of your own as a pad"));
        add.Click += async (_, _) =>
        {
            var file = await Overlays.Kit.PickFile(Overlays.Kit.AudioTypes.ToArray());
            // Cancelling the file picker or the name prompt leaves the pads unchanged.
            if (file is null) return;
            var title = await SportsUi.Prompt(XamlRoot, L10n.Get("Name the New Pad"), L10n.Get("Title"),
                SoundPadsViewModel.SuggestedTitle(file), L10n.Get("Add"));
            if (title is null) return;
            _vm.AddSound(file, title);
            Rebuild();
        };
        Grid.SetRow(add, count / columns);
        Grid.SetColumn(add, count % columns);
        _grid.Children.Add(add);
    }

    /// <summary>
    /// Picks the tile's border brush from the pad's category. Any category not listed here gets the
    /// secondary ink brush.
    /// </summary>
    private static string Tint(SoundPadCategory c) => c switch
    {
        SoundPadCategory.Call => "LinkBrush",
        SoundPadCategory.Crowd => "SuccessBrush",
        SoundPadCategory.Horn => "WarningBrush",
        SoundPadCategory.Roar => "LiveBrush",
        _ => "InkSecondaryBrush",
    };

    /// <summary>
    /// Each tile gets its own menu, which captures that tile's pad. The menu's checked and enabled
    /// states reflect the pad at build time.
    /// </summary>
    private MenuFlyout Menu(SoundPad pad)
    {
        var f = new MenuFlyout();
        var rename = new MenuFlyoutItem { Text = L10n.Get("Rename…") };
        rename.Click += async (_, _) =>
        {
            var title = await SportsUi.Prompt(XamlRoot, L10n.Get("Rename Pad"), L10n.Get("Title"), pad.Name, L10n.Get("Rename"));
            if (title is null) return;
            _vm.Rename(pad, title);
            Rebuild();
        };
        f.Items.Add(rename);

        var change = new MenuFlyoutItem { Text = L10n.Get("Change Sound…") };
        change.Click += async (_, _) =>
        {
            var file = await Overlays.Kit.PickFile(Overlays.Kit.AudioTypes.ToArray());
            if (file is null) return;
            _vm.ChangeSound(pad, file);
            Rebuild();
        };
        f.Items.Add(change);

        var loop = new ToggleMenuFlyoutItem { Text = L10n.Get("Loop"), IsChecked = pad.Loops };
        // Passes the toggle's state as it is after the click.
        loop.Click += (_, _) => { _vm.SetLoop(pad, loop.IsChecked); Rebuild(); };
        f.Items.Add(loop);

        var style = new MenuFlyoutSubItem { Text = L10n.Get("Kind") };
        // Adds one toggle item for each category, with the pad's current category checked.
        foreach (var c in Enum.GetValues<SoundPadCategory>())
        {
            var item = new ToggleMenuFlyoutItem { Text = SoundPadsViewModel.CategoryName(c), IsChecked = pad.Category == c };
            item.Click += (_, _) => { _vm.SetCategory(pad, c); Rebuild(); };
            style.Items.Add(item);
        }
        f.Items.Add(style);
        f.Items.Add(new MenuFlyoutSeparator());

        // Built-in pads can be reset or hidden, while added pads can only be removed.
        if (pad.IsBuiltIn)
        {
            var reset = new MenuFlyoutItem { Text = L10n.Get("Reset to Built-in"), IsEnabled = SoundPadsViewModel.CanReset(pad) };
            reset.Click += (_, _) =>
            {
                // Playback is toggled only if the pad is playing, so a stopped pad is not started
                // before the reset.
                if (_player.IsPlaying(pad.Key)) _player.Toggle(pad);
                _vm.ResetBuiltIn(pad);
                Rebuild();
            };
            var hide = new MenuFlyoutItem { Text = L10n.Get("Hide Pad") };
            hide.Click += (_, _) => { _vm.Hide(pad); Rebuild(); };
            f.Items.Add(reset);
            f.Items.Add(hide);
        }
        else
        {
            var remove = new MenuFlyoutItem { Text = L10n.Get("Remove") };
            remove.Click += (_, _) => { _vm.Remove(pad); Rebuild(); };
            f.Items.Add(remove);
        }
        return f;
    }
}
