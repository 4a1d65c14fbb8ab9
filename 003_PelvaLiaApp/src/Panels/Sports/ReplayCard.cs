using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Sports;
using static Microsoft.UI.Xaml.GridUnitType;
using static PelvaLia.App.Panels.Overlays.Kit;
using static PelvaLia.App.Panels.Recording.RecordingUi;
using static PelvaLia.App.Panels.Sports.SportsUi;
using Windows.System;
using Windows.UI.Core;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// The replay loop: mark start, stop, mark end, play, and the scrubber.
/// </summary>
internal sealed class ReplayCard : UserControl
{
    private readonly SportsReplayViewModel _vm;
    private readonly Core.ViewModels.Shell.ShellViewModel _shell;
    private readonly Section _body;

    /// The engine's live readouts — recreated with every rebuild, so the panel
    /// holds them while building and Refresh reaches them directly, in place,
    /// without tearing the surface down.
    private TextBlock? _buffer;
    private Slider? _scrub;
    private ReplayDial? _dial;
    private bool _scrubbing;
    /// <summary>
    /// -1 until the first build records its shape.
    /// </summary>
    private int _builtFor = -1;
    private TextBlock? _startShot;

    public ReplayCard(Core.ViewModels.Shell.ShellViewModel shell, SportsReplayViewModel vm)
    {
        _shell = shell;
        _vm = vm;
        _body = new Section(Build);
        Content = _body;
    }

    /// <summary>
    /// Combine takes at most eight values, hence the nesting. Build reacts to a change in any other
    /// value only after one of these inputs changes.
    /// </summary>
    private int Shape() => HashCode.Combine(
        HashCode.Combine(_vm.IsAttached, _vm.IsPlaying, _vm.IsPreparing, _vm.StartLit, _vm.EndLit, _vm.IsHoldingFrame),
        HashCode.Combine(_vm.SlowOn, _vm.AnglesOn, _vm.ProblemText, _shell.Level.Effective,
            _vm.MarkStartLabel, _vm.CanNextAngle),
        _vm.MarkedThisSession,
        // Whether the window is wide enough for the buffer line and the legend.
        _shell.TrayEffectiveWidth >= 930,
        // Whether there is a start shot, and where it leads.
        _vm.StartShot is null, _vm.StartShot?.Target);

    /// A change of shape rebuilds; otherwise the live readouts update in place.
    public void Refresh()
    {
        // A rebuild recreates the readouts from current values, so nothing is left to update in
        // place.
        if (Shape() != _builtFor) { _body.Refresh(); return; }
        // Otherwise the engine's readouts move in place, so the surface under
        // the pointer is not recreated.
        if (_buffer is not null) _buffer.Text = _vm.BufferLine;
        // Skipped while dragging, so the engine's position does not pull the thumb from under the
        // pointer. A fraction of 0.25 becomes 25 on the 0–100 slider.
        if (_scrub is not null && !_scrubbing) _scrub.Value = _vm.PlaybackFraction * 100;
        _dial?.Refresh();
        // The start shot's line and warning are repainted in place.
        if (_startShot is not null && _vm.StartShot is { } start)
        {
            _startShot.Text = start.Line;
            // Same colour rule as in Build; keep the two in step.
            _startShot.Foreground = Brush(start.Warn ? "WarningBrush" : "InkBrush");
        }
    }

    private UIElement Build()
    {
        // Recorded before building, so Refresh compares against the shape this tree was made for.
        _builtFor = Shape();
        // Cleared so that Refresh never writes into controls from a previous tree that this build
        // leaves out.
        _buffer = null; _scrub = null; _dial = null; _startShot = null;
        var stack = VStack(10);
        // Keep this threshold equal to the one in Shape, or width changes will not rebuild.
        var wide = _shell.TrayEffectiveWidth >= 930;

        if (wide && _vm.ShowsMore)
        {
            _buffer = Mono(_vm.BufferLine, 10, 0.8);
            stack.Children.Add(_buffer);
        }

        if (_vm.IsPlaying)
            stack.Children.Add(Pill(L10n.Get("Stop Replay"), _vm.Stop, tip: _vm.StopHelp,
                glyph: "\uE71A"));

        // Holding Alt at the click passes false to MarkStart.
        var mark = Pill(_vm.MarkStartLabel, () => _vm.MarkStart(!Held(VirtualKey.Menu)), lit: _vm.StartLit,
            tip: _vm.MarkStartHelp);
        var transport = Flow(mark);
        if (_vm.StartLit)
            transport.Children.Add(IconButton("\uE71A", _vm.StopRecordingHelp,
                () => { _vm.StopRecording(); _body.Refresh(); }));
        transport.Children.Add(Pill(L10n.Get("Mark End"), () => { _vm.MarkEnd(); _body.Refresh(); },
            lit: _vm.EndLit, tip: _vm.MarkEndHelp));

        if (_vm.IsAttached)
        {
            // The dial stands beside the transport while an engine is attached.
            _dial = new ReplayDial(_vm);
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, Star) });
            row.Children.Add(_dial);
            // The dial stays in column 0, the Auto column. The transport takes the remaining
            // width.
            Grid.SetColumn(transport, 1);
            row.Children.Add(transport);
            stack.Children.Add(row);
        }
        else stack.Children.Add(transport);

        if (_vm.ShowsMore && _vm.IsPlaying)
        {
            var scrub = new Slider { Minimum = 0, Maximum = 100, StepFrequency = 0.5,
                Value = _vm.PlaybackFraction * 100, HorizontalAlignment = HorizontalAlignment.Stretch };
            _scrub = scrub;
            ToolTipService.SetToolTip(_scrub, _vm.ScrubHelp);
            // _scrubbing is true only between press and capture loss. Values set by Refresh
            // therefore never seek. A click moves the thumb before the press reaches these
            // handlers, so the release seeks to where the thumb was let go.
            _scrub.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => _scrubbing = true), true);
            _scrub.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler((_, _) => { if (_scrubbing) _vm.Seek(scrub.Value / 100); _scrubbing = false; }), true);
            // Converts back to a fraction, so 50 seeks to 0.5.
            _scrub.ValueChanged += (_, e) => { if (_scrubbing) _vm.Seek(e.NewValue / 100); };
            stack.Children.Add(_scrub);
        }

        // The start shot, with a way to cut to it.
        if (_vm.StartShot is { } globe)
        {
            _startShot = Label(globe.Line, 11, true, 1);
            _startShot.Foreground = Brush(globe.Warn ? "WarningBrush" : "InkBrush");
            ToolTipService.SetToolTip(_startShot, _vm.StartShotHelp);
            var row = HStack(8);
            if (globe.Warn)
                row.Children.Add(Glyph("\uE7BA", 12, Brush("WarningBrush")));
            row.Children.Add(_startShot);
            row.Children.Add(Pill(_vm.CutToStartShotLabel, _vm.CutToStartShot,
                tip: _vm.CutToStartShotHelp, enabled: globe.Target is not null));
            stack.Children.Add(row);
        }
        var secondary = Flow();
        if (_vm.ShowsMore)
            secondary.Children.Add(Pill(L10n.Get("Replay Start"), () => _vm.ReplayStartAsync(),
                tip: _vm.ReplayStartHelp, enabled: _vm.CanReplay));
        secondary.Children.Add(Pill(L10n.Get("Replay End"), () => _vm.ReplayEndAsync(),
            tip: _vm.ReplayEndHelp, enabled: _vm.CanReplay));
        if (_vm.ShowsNextAngle)
            secondary.Children.Add(Pill(L10n.Get("Next Angle"), _vm.NextAngle,
                tip: _vm.NextAngleHelp, enabled: _vm.CanNextAngle));
        stack.Children.Add(secondary);

        if (_vm.ShowsMore)
        {
            stack.Children.Add(Flow(
                Label(L10n.Get("Show as"), 11, false, 0.8),
                Pill(L10n.Get("Slow"), () => { _vm.ToggleSlow(); _body.Refresh(); }, lit: _vm.SlowOn,
                    tip: _vm.SlowHelp),
                Pill(L10n.Get("Angles"), () => { _vm.ToggleAngles(); _body.Refresh(); }, lit: _vm.AnglesOn,
                    tip: _vm.AnglesHelp)));

            // Wide only, like the buffer line.
            if (wide)
                stack.Children.Add(Caption(_vm.MarkedLine, 11, 0.7));
        }

        if (_vm.ProblemText is { } problem)
        {
            var notice = VStack(6, Notice("\uE7BA", problem, "WarningBrush"));
            if (_vm.ProblemFix is { } fix)
                notice.Children.Add(Pill(fix.Title, () => _vm.FixAsync()));
            stack.Children.Add(notice);
        }

        return stack;
    }

    /// Whether the key is down at the instant of the click.
    private static bool Held(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
}
