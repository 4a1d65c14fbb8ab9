/*
 * Builds the Cinematic panel for one camera from a CinematicSurfaceViewModel: a header, then one
 * expandable card per section holding the cards for the shell's effective level, each card with an
 * optional switch, an optional fire button and the controls it lists. Build throws away and
 * regenerates everything inside _effects from the view model. It runs at construction, when the
 * shell level changes, and after clicks whose result changes what is drawn: swatches, presets,
 * anchor cells and LUT load or removal. Fire-button labels are refreshed by closures collected in
 * _live, which PtzUi.WhileLoaded runs while the view is loaded. Each section's open or closed
 * state is stored in preferences.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Ptz;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Cinematic;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Cinematic;

public sealed class CinematicSurfaceView : UserControl
{
    /// <summary>
    /// _effects is added to the column once and only its children are rebuilt, so the motion view
    /// added below it (only when the studio has PTZ) survives every Build.
    /// </summary>
    public CinematicSurfaceView(ShellViewModel shell, System.Guid cameraId)
    {
        _shell = shell;
        _vm = new CinematicSurfaceViewModel(shell.Studio, cameraId);

        var column = new StackPanel { Spacing = 12 };
        column.Children.Add(_effects);
        if (shell.Studio.Ptz is not null)
            column.Children.Add(new CinematicMotionView(shell, cameraId));
        Content = column;
        Build();

        // The handler is removed on Unloaded so the shell's level event no longer calls into a
        // view that has been taken off screen.
        shell.Level.Changed += OnLevel;
        Unloaded += (_, _) => shell.Level.Changed -= OnLevel;

        // Keep the fire buttons' labels live while loaded.
        PtzUi.WhileLoaded(this, () => 0.5, () =>
        {
            foreach (var act in _live) act();
        });
    }

    /// <summary>
    /// Posts Build to this control's dispatcher queue instead of rebuilding inside the event
    /// handler; when DispatcherQueue is null nothing is queued.
    /// </summary>
    void OnLevel() => DispatcherQueue?.TryEnqueue(Build);

    void Build()
    {
        // Both lists are cleared together: the _live closures capture the old fire buttons, and
        // keeping them would update buttons no longer shown.
        _effects.Children.Clear();
        _live.Clear();

        _effects.Children.Add(PtzUi.Row(6,
            PtzUi.Icon("\uE714", 13),
            PtzUi.Text(L10n.Get("Cinematic"), 13, bold: true),
            PtzUi.Caption(_vm.CameraName, 11)));

        // A locked view model gets only the header, a caption and an unlock pill that routes to
        // settings; no sections are built and _live stays empty.
        if (_vm.IsLocked)
        {
            _effects.Children.Add(PtzUi.Caption(L10n.Get("The Cinematic looks are part of the Movie Pack."), 11));
            _effects.Children.Add(PtzUi.Pill(L10n.Get("Unlock the Movie Pack"),
                () => _shell.Router.Execute("app.settings"),
                background: PtzUi.Res("ActionBrush"), glyph: "\uE785"));
            return;
        }

        var level = _shell.Level.Effective;
        // Sections come in enum declaration order, and a section with no cards at this level is
        // skipped entirely.
        foreach (var section in System.Enum.GetValues<CinematicSection>())
        {
            var cards = _vm.CardsAt(level, section).ToList();
            if (cards.Count == 0) continue;

            var body = new StackPanel { Spacing = 8 };
            foreach (var card in cards) body.Children.Add(Card(card));

            // One preference key per section name, such as "cinematic.section.open.Look"; with no
            // stored value only the Look section starts expanded.
            var key = "cinematic.section.open." + section;
            var expander = PtzUi.Card(
                CinematicCatalog.SectionTitle(section),
                CinematicCatalog.SectionSubtitle(section),
                _vm.SectionSummary(section),
                body,
                expanded: _shell.Studio.Preferences.GetBool(key, section == CinematicSection.Look));
            expander.Expanding += (_, _) => _shell.Studio.Preferences.SetBool(key, true);
            expander.Collapsed += (_, _) => _shell.Studio.Preferences.SetBool(key, false);
            _effects.Children.Add(expander);
        }
    }

    /// <summary>
    /// Lays out a card as a two-column grid, title and subtitle in the star column and the switch
    /// and fire button in the auto-width column, then wraps it with Frame.
    /// </summary>
    UIElement Card(CinematicCard card)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(PtzUi.Column(1,
            PtzUi.Row(6, PtzUi.Icon(card.Glyph, 12), PtzUi.Text(L10n.Get(card.Title), 12, bold: true)),
            PtzUi.Caption(L10n.Get(card.Subtitle), 10)));

        var buttons = PtzUi.Row(6);
        if (_vm.HasSwitch(card))
        {
            var toggle = PtzUi.Switch(_vm.IsOn(card), on => _vm.SetOn(card, on), L10n.Get(card.ToggleTitle));
            buttons.Children.Add(toggle);
        }

        // Cards with a trigger get a fire button; after the awaited fire the label is re-read and
        // the status caption shows the view model's status, or is blanked when it returns null.
        if (card.Trigger != CinematicTrigger.None)
        {
            var fire = new Button { Content = _vm.FireLabel(card), Padding = new Thickness(10, 3, 10, 3), MinHeight = 22, FontSize = 11 };
            var status = PtzUi.Caption("", 10);
            fire.Click += async (_, _) =>
            {
                await _vm.FireAsync(card);
                fire.Content = _vm.FireLabel(card);
                status.Text = _vm.Status(card) ?? "";
            };
            // The live refresher only assigns Content when the label text differs, so repeated
            // ticks leave an unchanged button alone.
            _live.Add(() =>
            {
                var t = _vm.FireLabel(card);
                if (fire.Content as string != t) fire.Content = t;
            });
            buttons.Children.Add(fire);

            // Both branches place the buttons in column 1; they differ only in whether a status
            // caption is handed to Frame.
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
            return Frame(card, grid, status);
        }

        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        return Frame(card, grid, null);
    }

    /// <summary>
    /// Stacks the header, the card caption, the speed-ramp facts for SpeedRamp cards, each control
    /// that produced an element, and finally the status caption, inside a rounded bordered frame.
    /// </summary>
    Border Frame(CinematicCard card, Grid header, TextBlock? status)
    {
        var stack = PtzUi.Column(6, header);
        stack.Children.Add(PtzUi.Caption(L10n.Get(card.Caption), 10, 0.65));

        if (card.Trigger == CinematicTrigger.SpeedRamp)
            stack.Children.Add(PtzUi.Caption(_vm.SpeedRampFacts, 10, 0.8));

        foreach (var control in card.Controls)
        {
            var element = Control(card, control);
            if (element is not null) stack.Children.Add(element);
        }

        if (status is not null) stack.Children.Add(status);

        return new Border
        {
            Child = stack,
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = PtzUi.TryRes("SeparatorBrush") ?? PtzUi.Res("InkSecondaryBrush"),
        };
    }

    /// <summary>
    /// Returns null for any kind not matched below, including Choice or Presets entries whose lists
    /// are null; Frame simply omits those.
    /// </summary>
    UIElement? Control(CinematicCard card, CinematicControl c)
    {
        switch (c.Kind)
        {
            case CinematicControlKind.Number:
                return Kit.SliderRow(L10n.Get(c.Title), c.Min, c.Max, c.Step,
                    _vm.Number(card, c), v => _vm.SetNumber(card, c, v), c.Text);

            case CinematicControlKind.Toggle:
                return Kit.Check(L10n.Get(c.Title), _vm.Bool(card, c), v => _vm.SetBool(card, c, v));

            case CinematicControlKind.Text:
            {
                var box = Kit.Field(c.Prompt ?? "", _vm.Text(card, c), t => _vm.SetText(card, c, t), width: 160);
                return Kit.Row(L10n.Get(c.Title), box, labelWidth: 80);
            }

            case CinematicControlKind.Choice when c.Choices is not null:
            {
                var options = c.Choices;
                // When the view model has no stored choice the first option is shown as selected.
                // Four or fewer options become a segmented control; five or more become a 160-wide
                // combo box.
                var value = _vm.Choice(card, c) ?? options[0];
                UIElement picker = options.Count <= 4
                    ? Kit.Segmented(options, value, x => L10n.Get(x.Label), x => _vm.SetChoice(card, c, x))
                    : Kit.Combo(options, value, x => L10n.Get(x.Label), x => _vm.SetChoice(card, c, x), width: 160);
                return Kit.Row(L10n.Get(c.Title), picker, labelWidth: 80);
            }

            case CinematicControlKind.Color:
            {
                var row = PtzUi.Row(6);
                foreach (var (name, hue) in CinematicCatalog.Swatches)
                {
                    // A little disc of each hue, so the chip shows what it is rather than
                    // asking the photographer to read a word.
                    var rgb = CinematicMath.HsvToRgb(hue, 0.9, 0.95);
                    // Each colour component is multiplied by 255 and cast to byte, which
                    // truncates, so a component of 0.95 becomes 242.
                    var dot = new Border
                    {
                        Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255,
                            (byte)(rgb.X * 255), (byte)(rgb.Y * 255), (byte)(rgb.Z * 255))),
                    };
                    var swatch = new Button { Padding = new Thickness(2), MinWidth = 0, Content = dot };
                    ToolTipService.SetToolTip(swatch, L10n.Get(name));
                    // The swatch stores its hue through the number setter, then Build redraws the
                    // panel so every control reflects the new value.
                    swatch.Click += (_, _) => { _vm.SetNumber(card, c, hue); Build(); };
                    row.Children.Add(swatch);
                }
                return row;
            }

            case CinematicControlKind.Presets when c.Presets is not null:
            {
                var bar = PtzUi.Row(6);
                foreach (var p in c.Presets)
                {
                    var current = _vm.IsPresetCurrent(card, p);
                    var pill = PtzUi.Pill(L10n.Get(p.Label), () => { _vm.ApplyPreset(card, p); Build(); },
                        background: current ? PtzUi.TryRes("WarningBrush") : null);
                    bar.Children.Add(pill);
                }
                return bar;
            }

            case CinematicControlKind.AnchorGrid:
            {
                var pad = new Grid { RowSpacing = 2, ColumnSpacing = 2, HorizontalAlignment = HorizontalAlignment.Left };
                // Three passes add three rows and three columns, giving the 3 by 3 pad.
                for (var r = 0; r < 3; r++) { pad.RowDefinitions.Add(new RowDefinition()); pad.ColumnDefinitions.Add(new ColumnDefinition()); }
                // The stored number is cast to int, so 4.0 marks cell 4, the centre; a value
                // outside 0 to 8 highlights no cell.
                var current = (int)_vm.Number(card, c);
                for (var i = 0; i < 9; i++)
                {
                    var index = i;
                    var cell = new Button { Width = 24, Height = 18, Padding = new Thickness(0), MinWidth = 0 };
                    if (index == current) cell.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
                    cell.Click += (_, _) => { _vm.SetNumber(card, c, index); Build(); };
                    // Cells run left to right, top to bottom: index 5 goes to row 5 / 3 = 1 and
                    // column 5 % 3 = 2.
                    Grid.SetRow(cell, index / 3); Grid.SetColumn(cell, index % 3);
                    pad.Children.Add(cell);
                }
                return Kit.Row(L10n.Get(c.Title), pad, labelWidth: 80);
            }

            case CinematicControlKind.LutFile:
            {
                var message = PtzUi.Caption("", 10);
                var row = PtzUi.Row(6,
                    PtzUi.Text(_vm.LutName, 11),
                    PtzUi.Pill(L10n.Get("Choose File…"), async () =>
                    {
                        // A null result, as when the picker is dismissed, leaves everything
                        // unchanged.
                        var all = await Kit.PickFile(".cube");
                        if (all is null) return;
                        var error = _vm.LoadLut(all);
                        // On error the message is written and no rebuild happens, so the text
                        // stays visible; on success Build redraws to show the new LUT name and the
                        // Remove pill.
                        if (error is not null) message.Text = error; else Build();
                    }, background: PtzUi.Res("ActionBrush")));
                // Remove is offered only while the view model reports a non-empty LUT path.
                if (!string.IsNullOrEmpty(_vm.LutPath))
                    row.Children.Add(PtzUi.Pill(L10n.Get("Remove"), () => { _vm.RemoveLut(); Build(); }, background: PtzUi.Res("ActionBrush")));
                return PtzUi.Column(2, row, message);
            }
        }
        return null;
    }

    readonly PelvaLia.Core.ViewModels.Shell.ShellViewModel _shell;
    readonly CinematicSurfaceViewModel _vm;
    readonly StackPanel _effects = new() { Spacing = 8 };
    /// <summary>
    /// Label refreshers for the current fire buttons, refilled by each Build and run by the
    /// loaded-time loop in the constructor.
    /// </summary>
    readonly List<System.Action> _live = new();
}
