/*
 * Builds the Sports card's game-flow controls from the shared game-flow view model. It rebuilds
 * the whole card only when a hash of the displayed state changes, or directly after a button
 * press. Build assembles the visible sections in a fixed order: scoreboard pills, halftime steps,
 * commercial break, break timeline, preview, and timing settings. Each section reads the view
 * model as it stands at build time. Each handler calls into the view model and then refreshes the
 * section, so the next build shows the new state. Final presses can need an async confirmation
 * dialog before the view model is told to go final.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// The game state on the Sports overlay card: the scoreboard controls,
/// the Halftime steps, the commercial break with its planner, and the
/// preview takes. All of it is the shared <see cref="SportsGameFlowViewModel"/>.
/// </summary>
internal sealed class GameFlowCard : UserControl
{
    private readonly SportsGameFlowViewModel _vm;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Owns the built content; Build is passed in as its builder, and its Refresh rebuilds the card
    /// from scratch.
    /// </summary>
    private readonly RecordingUi.Section _body;
    /// <summary>
    /// Remembers whether the timing expander is open, because each rebuild creates a new expander
    /// that would otherwise start closed.
    /// </summary>
    private bool _timingOpen;
    /// <summary>
    /// Hash of the state the current content was built from; it stays -1 until Build first runs.
    /// </summary>
    private int _builtFor = -1;

    public GameFlowCard(ShellViewModel shell, SportsGameFlowViewModel vm)
    {
        _shell = shell;
        _vm = vm;
        _body = new RecordingUi.Section(Build);
        Content = _body;
    }

    /// <summary>The schedule's shape, with its clocks at whole seconds.</summary>
    private int TimelineShape()
    {
        // Returns 0 when no break is running, so the break part of the hash stays steady outside
        // breaks.
        var status = _vm.BreakNow;
        if (status == null) return 0;
        var timeline = status.Timeline;
        // Remaining and Overrun are rounded up to whole seconds, so the hash changes once per
        // displayed second and not on every fraction. For example, 12.3 and 12.9 seconds both give
        // 13. A null Remaining becomes -1, which rounds to -1.
        return HashCode.Combine(status.IsHeld, status.IsReturning, status.NowTitle,
            status.NextTitle, timeline.Segments.Count, timeline.CurrentIndex,
            (int)Math.Ceiling(timeline.Remaining ?? -1), (int)Math.Ceiling(timeline.Overrun));
    }

    /// <summary>
    /// Combines everything the built controls depend on, including the shell level and whether the
    /// break can be toggled. A change in any of these inputs gives a new hash, which makes Refresh
    /// rebuild.
    /// </summary>
    private int Shape()
    {
        return HashCode.Combine(TimelineShape(), HashCode.Combine(
                _vm.IsAttached, _vm.CardIsUp, _vm.HalftimeLit, _vm.FinalLit,
                _vm.TimeoutLit(ScoreSide.First), _vm.TimeoutLit(ScoreSide.Second)),
            HashCode.Combine(_vm.CurrentStep, _vm.IsHeld, _vm.InBreak,
                _vm.IsPlayingCommercial, _vm.ShowsLiveAfterThis, _vm.Preview?.DisplayName),
            _shell.Level.Effective, _vm.CanToggleBreak);
    }

    public void Refresh()
    {
        // Skips the rebuild when nothing shown has changed, so repeated Refresh calls are cheap.
        // Button handlers call _body.Refresh directly instead, which always rebuilds.
        if (Shape() != _builtFor) _body.Refresh();
    }

    /// <summary>
    /// Falls back to the main window's root while this control is not yet in a visual tree, so the
    /// final dialog still has a root to open on.
    /// </summary>
    private XamlRoot? Root => XamlRoot ?? App.Main?.Content?.XamlRoot;

    private UIElement Build()
    {
        // Records the hash before building, so a Refresh with the same state afterwards is
        // skipped.
        _builtFor = Shape();
        var stack = Kit.VStack(10);

        if (_vm.HasScoreboard)
        {
            // The four scoreboard pills are lit from view-model state and are enabled only while
            // the view model is attached.
            stack.Children.Add(SportsUi.Flow(
                SportsUi.Pill(_vm.TimeoutLabel(ScoreSide.First),
                    () => Press(_vm.PressTimeout(ScoreSide.First)),
                    _vm.TimeoutLit(ScoreSide.First), null, _vm.IsAttached),
                SportsUi.Pill(_vm.TimeoutLabel(ScoreSide.Second),
                    () => Press(_vm.PressTimeout(ScoreSide.Second)),
                    _vm.TimeoutLit(ScoreSide.Second), null, _vm.IsAttached),
                SportsUi.Pill(L10n.Get("Halftime"), () => Press(_vm.PressHalftime()),
                    _vm.HalftimeLit, null, _vm.IsAttached),
                SportsUi.Pill(L10n.Get("Final"), () => Press(_vm.PressFinal(), final: true),
                    _vm.FinalLit, null, _vm.IsAttached)));

            if (_vm.CardIsUp)
            {
                // Resume Play is always enabled here, unlike the scoreboard pills, so the card can
                // be taken off program even when not attached.
                stack.Children.Add(SportsUi.Pill(
                    L10n.Get("Resume Play"), _vm.ResumePlay, lit: false,
                    tip: L10n.Get("Take the card off program and resume play"),
                    enabled: true, glyph: "\uE768"));
            }
        }

        if (_vm.ShowsSteps) stack.Children.Add(Steps());

        if (_vm.HasCommercialBreak) stack.Children.Add(Break());
        // The timeline appears whenever break status exists, independently of whether the break
        // controls themselves are shown.
        var timeline = _vm.BreakNow;
        if (timeline != null) stack.Children.Add(Timeline(timeline));

        if (_vm.ShowsPreview) stack.Children.Add(PreviewPanel());
        if (_vm.ShowsMore)
        {
            stack.Children.Add(Kit.Toggle(L10n.Get("Preview before Take"),
                _vm.PreviewBeforeTake, on => _vm.PreviewBeforeTake = on));
            // The timing expander is rebuilt with the card, and keeps its open state through
            // _timingOpen.
            stack.Children.Add(Timing());
        }

        return stack;
    }

    /// <summary>React to a press: open the final alert, or redraw.</summary>
    private void Press(GameFlowPress press, bool final = false)
    {
        // The final press is not applied yet; the dialog decides. The task is discarded, so the
        // card stays as it is until the operator answers.
        if (press == GameFlowPress.NeedsFinalConfirmation)
        {
            _ = ConfirmFinal(fromPreview: false);
            return;
        }
        _body.Refresh();
    }

    private async Task ConfirmFinal(bool fromPreview)
    {
        // If the operator declines, the method returns with no view-model call and no refresh.
        if (!await SportsUi.Ask(Root, _vm.FinalAlertTitle, _vm.FinalAlertMessage, L10n.Get("Final")))
            return;
        // A confirmation that started from the preview panel goes to the preview path, and any
        // other confirmation goes to the plain final.
        if (fromPreview) _vm.ConfirmFinalFromPreview();
        else _vm.ConfirmFinal();
        _body.Refresh();
    }

    private UIElement Steps()
    {
        var current = _vm.CurrentStep;
        var chips = SportsUi.Flow();
        foreach (var step in _vm.StepChips)
        {
            // Each chip is lit when it matches the current step as read at build time. Pressing a
            // chip jumps to that step and rebuilds.
            chips.Children.Add(SportsUi.Pill(
                HalftimeStepInfo.ShortName(step),
                () => { _vm.GoToStep(step); _body.Refresh(); },
                lit: current == step,
                tip: L10n.Get("Go to %@", HalftimeStepInfo.DisplayName(step))));
        }
        chips.Children.Add(SportsUi.Pill(
            L10n.Get("Live"), () => { _vm.ResumePlay(); _body.Refresh(); },
            tip: L10n.Get("End halftime and resume play")));

        // The same pill reads Hold or Resume, depending on whether the steps are held.
        var actions = SportsUi.Flow(
            SportsUi.Pill(_vm.IsHeld ? L10n.Get("Resume") : L10n.Get("Hold"),
                () => { _vm.ToggleHold(); _body.Refresh(); },
                _vm.IsHeld, _vm.HoldHelp),
            SportsUi.Pill(L10n.Get("Skip"), () => { _vm.Skip(); _body.Refresh(); },
                tip: _vm.SkipHelp),
            SportsUi.Pill(L10n.Get("Resume Play"), () => { _vm.ResumePlay(); _body.Refresh(); }));

        return SportsUi.Tile(Kit.VStack(8,
            Kit.Label(L10n.Get("Halftime Steps"), 12, bold: true),
            chips, actions));
    }

    private UIElement Break()
    {
        // The break toggle needs both CanToggleBreak and an attached view model to be enabled.
        var stack = Kit.VStack(6,
            Kit.Label(_vm.BreakCaption, 12, bold: true),
            Kit.Caption(_vm.BreakDetail, 11),
            SportsUi.Pill(_vm.BreakButton, () => { _vm.ToggleBreak(); _body.Refresh(); },
                _vm.InBreak, enabled: _vm.CanToggleBreak && _vm.IsAttached));
        // The commercial row appears only while media is playing in the break. The live-after
        // option within it depends on its own flag.
        if (_vm.IsPlayingCommercial)
        {
            var row = SportsUi.Flow();
            // One piece of media is rarely the whole break: let the operator
            // end the commercial and continue the break live.
            if (_vm.ShowsLiveAfterThis)
            {
                row.Children.Add(SportsUi.Pill(L10n.Get("Live After This Commercial"),
                    () => { _vm.LiveAfterThisCommercial(); _body.Refresh(); }));
            }
            row.Children.Add(SportsUi.Pill(L10n.Get("Skip Commercial"),
                () => { _vm.SkipCommercial(); _body.Refresh(); }));
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>
    /// The step schedule as a bar: each step as wide as its time, with a
    /// marker at now.
    /// </summary>
    private UIElement Timeline(BreakStatus status)
    {
        // Column 0 takes the remaining width for the title, and column 1 sizes to the countdown.
        var timeline = status.Timeline;
        var panel = new Grid { ColumnSpacing = 8 };
        panel.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });

        var title = Kit.HStack(6, Kit.Label(
            SportsGameFlowViewModel.BreakTitle(status), 12, bold: true));
        // A held break gets a warning-coloured tag beside its title.
        if (status.IsHeld) title.Children.Add(EventUi.Tag(L10n.Get("Held"), "WarningBrush"));
        panel.Children.Add(title);

        var countdown = Kit.Mono(SportsGameFlowViewModel.BreakCountdown(status),
            size: 12, opacity: 0.9);
        Grid.SetColumn(countdown, 1);
        panel.Children.Add(countdown);

        var bar = new Grid { Height = 16, ColumnSpacing = 1 };
        for (var index = 0; index < timeline.Segments.Count; index++)
        {
            var segment = timeline.Segments[index];
            // Each column's star width is the segment's duration, so widths are proportional. With
            // durations 30, 60 and 0, the stars are 30, 60 and 0.001. The 0.001 floor avoids a
            // zero star, and MinWidth 2 keeps a zero-length step visible.
            bar.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(Math.Max(0.001, segment.Duration), GridUnitType.Star),
                MinWidth = 2,
            });
            var piece = new Border
            {
                Background = SegmentBrush(segment.Kind),
                // Only the step now is at full strength; the others dim.
                Opacity = index == timeline.CurrentIndex ? 1 : 0.55,
                CornerRadius = new CornerRadius(2),
            };
            // The tooltip joins title, detail and duration with dots, and leaves the detail out
            // when it is empty.
            ToolTipService.SetToolTip(piece,
                segment.Title + (segment.Detail.Length > 0 ? " · " + segment.Detail : "")
                + " · " + BreakTimeline.Clock(segment.Duration));
            Grid.SetColumn(piece, index);
            bar.Children.Add(piece);
        }

        var bars = new Grid();
        bars.Children.Add(bar);
        // The marker sits at the elapsed fraction of the bar's width, set
        // whenever the bar's size changes.
        var marker = new Border
        {
            Width = 2,
            Background = RecordingUi.Brush("InkBrush"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        bars.Children.Add(marker);
        // The left margin is the bar width times the elapsed fraction, clamped between 0 and width
        // minus the marker's 2. On a 300-wide bar, 0.5 gives 150, and 1.2 gives 360, clamped to
        // 298. It updates only on a size change, so a later elapsed time shows only after a
        // rebuild.
        bars.SizeChanged += (_, e) => marker.Margin = new Thickness(
            Math.Max(0, Math.Min(e.NewSize.Width - 2, e.NewSize.Width * timeline.Fraction(timeline.Elapsed))),
            0, 0, 0);

        var legend = Kit.HStack(10,
            Legend(L10n.Get("Commercials"), BreakSegmentKind.Commercial),
            Legend(L10n.Get("Slides"), BreakSegmentKind.Sponsors),
            Legend(L10n.Get("Live"), BreakSegmentKind.ReturnToLive));
        var stack = Kit.VStack(6, panel, bars, legend,
            NowLine("\uE768", L10n.Get("Now"),
                SportsGameFlowViewModel.BreakNowText(status), status.NowDetail));
        // The Next line appears only when the status has a next title.
        if (status.NextTitle is { } next)
            stack.Children.Add(NowLine("\uE893", L10n.Get("Next"), next, ""));
        stack.Children.Add(Kit.Caption(_vm.BreakPlanNote(status), 11));
        // Hold/Release is offered only while the break is not already returning to live.
        if (!status.IsReturning)
        {
            var hold = SportsUi.Pill(
                status.IsHeld ? L10n.Get("Release") : L10n.Get("Hold"),
                () => { _vm.ToggleHold(); _body.Refresh(); },
                status.IsHeld, SportsGameFlowViewModel.BreakHoldHelp(status),
                enabled: true,
                glyph: status.IsHeld ? "\uE768" : "\uE769");
            hold.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(hold);
        }

        return SportsUi.Tile(stack);
    }

    /// <summary>
    /// Every kind other than Commercial and Sponsors, ReturnToLive included, is drawn in the success colour.
    /// </summary>
    private static Brush SegmentBrush(BreakSegmentKind kind) => RecordingUi.Brush(kind switch
    {
        BreakSegmentKind.Commercial => "BrandBlueBrush",
        BreakSegmentKind.Sponsors => "BrandAmberBrush",
        _ => "SuccessBrush",
    });

    /// <summary>
    /// Draws a small swatch in the same brush the bar uses, so the legend matches the segments.
    /// </summary>
    private static UIElement Legend(string title, BreakSegmentKind kind) =>
        Kit.HStack(4,
            new Border
            {
                Width = 10, Height = 6, CornerRadius = new CornerRadius(2),
                Background = SegmentBrush(kind), VerticalAlignment = VerticalAlignment.Center,
            },
            Kit.Label(title, 11, opacity: 0.7));

    private static UIElement NowLine(string glyph, string label, string text, string detail)
    {
        var column = Kit.VStack(1, Kit.Label(text, 12, bold: true));
        // The detail line is added only when the detail is not empty.
        if (detail.Length > 0) column.Children.Add(Kit.Label(detail, 11, opacity: 0.7));
        return Kit.HStack(6,
            Kit.Glyph(glyph, 10), Kit.Label(label, 11, opacity: 0.7), column);
    }

    private UIElement PreviewPanel() => SportsUi.Tile(Kit.VStack(6,
        Kit.Label(L10n.Get("Preview"), 12, bold: true),
        Kit.Label(_vm.PreviewName ?? "", 12),
        SportsUi.Flow(
            SportsUi.Pill(L10n.Get("Take Preview"), () =>
            {
                // Taking the preview can also require final confirmation. It then goes through the
                // dialog with the preview path instead of refreshing.
                var press = _vm.TakePreview();
                if (press == GameFlowPress.NeedsFinalConfirmation) _ = ConfirmFinal(fromPreview: true);
                else _body.Refresh();
            }, lit: true, tip: L10n.Get("Put this on program")),
            SportsUi.Pill(L10n.Get("Cancel"),
                () => { _vm.CancelPreview(); _body.Refresh(); },
                lit: false, tip: L10n.Get("Clear the preview; program is not touched")))));

    private UIElement Timing()
    {
        // Every slider writes straight to a view-model setting within that setting's Min, Max and
        // Step. Card and return lengths are shown as whole seconds, and the others use the view
        // model's clock format.
        var body = Kit.VStack(8,
            Kit.SliderRow(L10n.Get("Break length"), SportsGameFlowViewModel.BreakLength.Min,
                SportsGameFlowViewModel.BreakLength.Max, SportsGameFlowViewModel.BreakLength.Step,
                _vm.BreakLengthSeconds, v => _vm.BreakLengthSeconds = v,
                SportsGameFlowViewModel.Clock),
            Kit.Toggle(L10n.Get("Back to live when the countdown ends"), _vm.AutoReturn,
                on => _vm.AutoReturn = on),
            Kit.Toggle(L10n.Get("Halftime as steps"), _vm.HalftimeAsSteps,
                on => _vm.HalftimeAsSteps = on),
            Kit.SliderRow(L10n.Get("Halftime card"), SportsGameFlowViewModel.HalftimeCard.Min,
                SportsGameFlowViewModel.HalftimeCard.Max, SportsGameFlowViewModel.HalftimeCard.Step,
                _vm.HalftimeCardSeconds, v => _vm.HalftimeCardSeconds = v,
                v => $"{(int)v} s"),
            Kit.SliderRow(_vm.SponsorsSliderTitle, SportsGameFlowViewModel.HalftimeSponsors.Min,
                SportsGameFlowViewModel.HalftimeSponsors.Max, SportsGameFlowViewModel.HalftimeSponsors.Step,
                _vm.HalftimeSponsorSeconds, v => _vm.HalftimeSponsorSeconds = v,
                SportsGameFlowViewModel.Clock),
            Kit.SliderRow(L10n.Get("Return countdown"), SportsGameFlowViewModel.HalftimeReturn.Min,
                SportsGameFlowViewModel.HalftimeReturn.Max, SportsGameFlowViewModel.HalftimeReturn.Step,
                _vm.HalftimeReturnSeconds, v => _vm.HalftimeReturnSeconds = v,
                v => $"{(int)v} s"),
            Kit.Caption(L10n.Get("A step set to 0 waits for Skip."), 11));
        var expander = new Expander
        {
            Header = Kit.Label(_timingOpen ? L10n.Get("Hide Timing") : L10n.Get("Break and Halftime Timing"), 12),
            Content = body,
            IsExpanded = _timingOpen,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        ToolTipService.SetToolTip(expander, L10n.Get(
            "How long a break runs, whether it returns by itself, and halftime's steps"));
        // These handlers keep _timingOpen in step with the user's clicks, so the next rebuild
        // opens or closes the expander the same way.
        expander.Expanding += (_, _) => _timingOpen = true;
        expander.Collapsed += (_, _) => _timingOpen = false;
        return expander;
    }
}
