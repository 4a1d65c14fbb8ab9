/*
 * Builds the sports scoreboard control card from a SportsScoreboardViewModel and a ShellViewModel,
 * with Build supplying the content of a Section. Refresh hashes the values that change the layout
 * and compares the result with the hash Build stored. If they differ it calls the Section's
 * Refresh; otherwise it updates the cached score, lamp, clock, toggle, shot-clock and period
 * controls in place, so focus stays put. Build clears and refills those caches as it creates each
 * piece. Most button handlers change the view model first and then call Refresh.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;
using Windows.System;
using Windows.UI.Core;
using static PelvaLia.App.Panels.Overlays.Kit;
using static PelvaLia.App.Panels.Recording.RecordingUi;

namespace PelvaLia.App.Panels.Sports;

/// <summary>The banner-states card, rebuilt piece by piece because a score tap and a clock tick both must not rebuild the whole card and drop keyboard focus.</summary>
internal sealed class ScoreboardCard : UserControl
{
    private readonly SportsScoreboardViewModel _vm;
    private readonly ShellViewModel _shell;
    private readonly Section _body;
    private TextBlock? _clock, _shot, _period;
    private Button? _clockToggle;
    /// <summary>
    /// Score text and lamp per side, filled by Side during Build so Refresh can update them without
    /// rebuilding.
    /// </summary>
    private readonly Dictionary<ScoreSide, TextBlock> _scores = new();
    private readonly Dictionary<ScoreSide, Border> _lamps = new();
    /// <summary>
    /// Hash of the layout inputs at the last Build; -1 until Build first runs.
    /// </summary>
    private int _builtFor = -1;

    public ScoreboardCard(ShellViewModel shell, SportsScoreboardViewModel vm)
    {
        _shell = shell;
        _vm = vm;
        _body = new Section(Build);
        Content = _body;
    }

    /// <summary>The live pieces refresh in place; a new sport, corner, or style rebuilds.</summary>
    public void Refresh()
    {
        // This value list must match the one in Build. If either list changes alone, the two
        // hashes no longer agree, and every Refresh rebuilds. For example, picking a new corner
        // changes the hash, so the card rebuilds instead of updating in place.
        var present = HashCode.Combine(_vm.Sport, _shell.Level.Effective, _vm.ScorebugOn, _vm.ReplayScoreLabel, _vm.Corner, _vm.Style);
        if (present != _builtFor) { _body.Refresh(); return; }
        foreach (var (side, t) in _scores) t.Text = _vm.Row(side).Score.ToString();
        foreach (var (side, lamp) in _lamps) lamp.Opacity = _vm.Row(side).LampLit ? 1 : 0.15;
        if (_clock is not null) _clock.Text = _vm.ClockText;
        if (_clockToggle is not null) ToolTipService.SetToolTip(_clockToggle, _vm.ClockToggleHelp);
        // Uses the same two glyphs that ClockBlock chooses from ClockRunning, so the icon tracks
        // the clock state without a rebuild.
        if (_clockToggle?.Content is FontIcon icon) icon.Glyph = _vm.ClockRunning ? "\uE769" : "\uE768";
        if (_shot is not null) _shot.Text = _vm.ShotClockText;
        if (_period is not null) _period.Text = _vm.PeriodName;
    }

    private UIElement Build()
    {
        _builtFor = HashCode.Combine(_vm.Sport, _shell.Level.Effective, _vm.ScorebugOn, _vm.ReplayScoreLabel, _vm.Corner, _vm.Style);
        // Dropping the old references keeps Refresh from writing to controls of a previous build.
        // Blocks that are not shown this time stay null, and Refresh skips them.
        _scores.Clear(); _lamps.Clear();
        _clock = _shot = _period = null; _clockToggle = null;
        var stack = VStack(10);

        stack.Children.Add(ScorebugRow());
        // Replay score, only when the view model offers a label; otherwise the control is absent.
        if (_vm.ReplayScoreLabel is { } label)
            stack.Children.Add(SportsUi.Pill(label, () => _ = _vm.ReplayScoreAsync(), false, _vm.ReplayScoreHelp, enabled: true, "\uE768"));

        stack.Children.Add(SportsUi.TwoColumns(Side(ScoreSide.First), Side(ScoreSide.Second)));
        // With both a period and a clock they share one two-column row; with only one, that block
        // takes the row alone.
        if (_vm.ShowsPeriod && _vm.ShowsClock)
            stack.Children.Add(SportsUi.TwoColumns(PeriodBlock(), ClockBlock()));
        else if (_vm.ShowsClock) stack.Children.Add(ClockBlock());
        else if (_vm.ShowsPeriod) stack.Children.Add(PeriodBlock());
        if (_vm.ShowsShotClock) stack.Children.Add(ShotClockRow());
        if (_vm.ShowsDown) stack.Children.Add(DownRow());
        if (_vm.ShowsResumeAutomatic)
            stack.Children.Add(SportsUi.Pill(L10n.Get("Resume Automatic"), _vm.ResumeAutomatic, false, _vm.ResumeHelp, enabled: true));
        return stack;
    }

    private UIElement ScorebugRow()
    {
        var row = HStack(10, Toggle(L10n.Get("Scorebug"), _vm.ScorebugOn, _vm.SetScorebug, L10n.Get("Show the scorebug on program")));
        if (_vm.ShowsCorner)
        {
            var corner = Combo(_vm.Corners, _vm.Corner, c => ScorebugCornerInfo.DisplayName(c), _vm.SetCorner);
            ToolTipService.SetToolTip(corner, L10n.Get("Where the scorebug sits on program"));
            row.Children.Add(corner);
        }
        // The style picker appears only when the tray is at least 630 wide. Tray width is not in
        // the rebuild hash, so a width change alone leaves the row as it was built.
        if (_vm.ShowsStyle && _shell.TrayEffectiveWidth >= 630)
        {
            var style = Combo(_vm.Styles, _vm.Style, s => L10n.Get(s.ToString()), _vm.SetStyle);
            ToolTipService.SetToolTip(style, L10n.Get("Scorebug style"));
            row.Children.Add(style);
        }
        return row;
    }

    private UIElement Side(ScoreSide side)
    {
        var row = _vm.Row(side);
        var name = new TextBox { Text = row.ShortName, PlaceholderText = L10n.Get("Name"), MinWidth = 70, FontWeight = FontWeights.SemiBold };
        ToolTipService.SetToolTip(name, L10n.Get("Type to rename; press Return"));
        // Return and focus loss both commit. Rename then writes back the view model's ShortName,
        // so the box shows the name the view model kept rather than the raw typing.
        name.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) Rename(); };
        name.LostFocus += (_, _) => Rename();

        void Rename()
        {
            _vm.Rename(side, name.Text);
            name.Text = _vm.Row(side).ShortName;
        }

        // Line 1: identity.
        var line1 = HStack(6);
        // Lamps are registered only when the sport defines touch lamps, so Refresh's lamp loop
        // finds nothing otherwise.
        if (_vm.Definition.HasTouchLamps)
        {
            var lamp = new Border
            {
                Width = 11,
                Height = 11,
                CornerRadius = new CornerRadius(6),
                Opacity = row.LampLit ? 1 : 0.15,
                Background = RecordingUi.Brush(side == ScoreSide.First ? "LiveBrush" : "SuccessBrush"),
            };
            _lamps[side] = lamp;
            line1.Children.Add(lamp);
        }
        line1.Children.Add(name);
        // The source tag appears only when the tray is at least 930 wide, and only for rows that
        // have a tag. It turns the warning colour when the row is uncertain.
        if (_shell.TrayEffectiveWidth >= 930)
        {
            if (row.SourceTag is { } tag)
            {
                var tagText = Mono(tag, 9, 0.8);
                ToolTipService.SetToolTip(tagText, _vm.SourceHelp(row));
                if (row.Uncertain) tagText.Foreground = RecordingUi.Brush("WarningBrush");
                line1.Children.Add(tagText);
            }
        }

        // Line 2: the score at a scale the eye finds first.
        var score = SportsUi.Big(row.Score.ToString(), 26, row.Uncertain ? "WarningBrush" : "InkBrush");
        // Only the text is refreshed in place. The warning colour of an uncertain score is set
        // here and changes only on a rebuild.
        _scores[side] = score;

        // Line 3: scoring as points per action. Every increment wears its own point value.
        var actions = SportsUi.Flow();
        // Each scoring handler changes the view model and then calls Refresh, so the score text
        // updates without rebuilding the tile.
        var takeAway = SportsUi.Pill("−", () => { _vm.TakeAway(side); Refresh(); }, false, row.TakeAwayHelp, enabled: true);
        actions.Children.Add(takeAway);
        foreach (int points in row.Increments)
        {
            // Each pill's closure adds its own value. For example, increments 1, 2 and 3 give
            // pills labelled +1, +2 and +3.
            int captured = points;
            actions.Children.Add(SportsUi.Pill("+" + captured, () => { _vm.Add(side, captured); Refresh(); }, false, _vm.AddHelp(captured), enabled: true));
        }
        return SportsUi.Tile(VStack(6, line1, score, actions));
    }

    private UIElement PeriodBlock()
    {
        _period = Label(_vm.PeriodName, 18, true);
        var step = HStack(6,
            IconButton("\uE76B", L10n.Get("Previous period"), () => { _vm.PreviousPeriod(); Refresh(); }),
            IconButton("\uE76C", L10n.Get("Next period"), () => { _vm.NextPeriod(); Refresh(); }));
        return SportsUi.Tile(VStack(6, _period, step));
    }

    private UIElement ClockBlock()
    {
        _clock = Mono(_vm.ClockText, 22);
        _clock.FontWeight = FontWeights.SemiBold;
        var field = new TextBox { Width = 76, PlaceholderText = "m:ss" };
        ToolTipService.SetToolTip(field, _vm.ClockFieldHelp);
        field.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            // A time the view model accepts clears the field and refreshes. A rejected entry stays
            // in the box to be corrected.
            if (_vm.TrySetClock(field.Text)) { field.Text = ""; Refresh(); }
        };
        _clockToggle = new Button { Content = Glyph(_vm.ClockRunning ? "\uE769" : "\uE768", 13), MinWidth = 32 };
        ToolTipService.SetToolTip(_clockToggle, _vm.ClockToggleHelp);
        _clockToggle.Click += (_, _) => { _vm.ToggleClock(); Refresh(); };
        // Shift and Alt are read at the moment of the click and passed to StepFor, so the step
        // size follows the held modifiers. The first button nudges by the negated step and the
        // second by the positive step.
        var steppers = HStack(6,
            IconButton("\uE71B", _vm.StepperHelp, () => { _vm.NudgeClock(-SportsScoreboardViewModel.StepFor(Held(VirtualKey.Shift), Held(VirtualKey.Menu))); Refresh(); }),
            IconButton("\uE71A", _vm.StepperHelp, () => { _vm.NudgeClock(SportsScoreboardViewModel.StepFor(Held(VirtualKey.Shift), Held(VirtualKey.Menu))); Refresh(); }),
            field,
            _clockToggle);
        return SportsUi.Tile(VStack(6, _clock, steppers));
    }

    /// <summary>
    /// True while the key's state includes the Down flag for the current thread.
    /// </summary>
    private static bool Held(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private UIElement ShotClockRow()
    {
        _shot = Mono(_vm.ShotClockText, 20);
        return SportsUi.Tile(HStack(8,
            Label(L10n.Get("Shot Clock"), 11, false, 0.8),
            _shot,
            SportsUi.Pill(_vm.ShotFullLabel, () => { _vm.ResetShotClockFull(); Refresh(); }, false, L10n.Get("Reset the shot clock to its full length"), enabled: true),
            SportsUi.Pill(_vm.ShotShortLabel, () => { _vm.ResetShotClockShort(); Refresh(); }, false, L10n.Get("Reset the shot clock to its short length (offensive rebound)"), enabled: true),
            SportsUi.Pill(L10n.Get("Off"), () => { _vm.ShotClockOff(); Refresh(); }, false, L10n.Get("Take the shot clock off the scorebug"))));
    }

    private UIElement DownRow()
    {
        var downs = HStack(4);
        for (int d = 1; d <= 4; d++)
        {
            int down = d;
            // The selected pill is fixed only when it is built, and Down is not in the rebuild
            // hash. So these handlers call the Section's Refresh directly to redraw the highlight.
            downs.Children.Add(SportsUi.Pill(d.ToString(), () => { _vm.SetDown(down); _body.Refresh(); }, _vm.Down == d, _vm.DownHelp(d), enabled: true));
        }
        // To-go and ball-on commit on focus loss rather than on every keystroke.
        var toGo = Field(L10n.Get("To go"), _vm.Distance ?? "", _ => { }, 60);
        toGo.LostFocus += (_, _) => _vm.SetDistance(toGo.Text);
        var ball = Field(L10n.Get("Ball on"), _vm.BallOn ?? "", _ => { }, 70);
        ball.LostFocus += (_, _) => _vm.SetBallOn(ball.Text);
        return SportsUi.Tile(VStack(6, downs, HStack(8, toGo, ball)));
    }
}
