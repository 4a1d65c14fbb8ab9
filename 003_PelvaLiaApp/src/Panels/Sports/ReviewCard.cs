/*
 * Shows the play-review view of SportsReviewViewModel inside a RecordingUi.Section whose content
 * comes from Build. Shape folds the view-model state that affects layout into one hash, and Build
 * stores it in _builtFor. Refresh compares the two and refreshes the section when they differ;
 * otherwise it only updates the clock, step line and mirror picture that Build kept references to.
 * Build picks an idle layout, with challenge buttons and the review log, or an active one with the
 * mirror preview, program toggle, station choice, rulings and call-off. Actions that change state
 * refresh the section at once.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// Play Review as a dockable card: a team or the officials call a review, the
/// chosen paired station shows the mirror, and the ruling is recorded in the log.
/// </summary>
internal sealed class ReviewCard : UserControl
{
    private const int PreviewWidth = 480, PreviewHeight = 270;

    private readonly ShellViewModel _shell;
    private readonly SportsReviewViewModel _vm;
    private readonly RecordingUi.Section _body;
    private TextBlock? _clock, _step;
    private Image? _picture;
    /// <summary>
    /// The bitmap lives as long as the card, so every rebuild shows the same one and DrawMirror
    /// only rewrites its pixels.
    /// </summary>
    private readonly WriteableBitmap _bitmap = new(PreviewWidth, PreviewHeight);
    /// <summary>
    /// Holds the fingerprint that Build last laid out.
    /// </summary>
    private int _builtFor = -1;

    public ReviewCard(ShellViewModel shell, SportsReviewViewModel vm)
    {
        _shell = shell;
        _vm = vm;
        _body = new RecordingUi.Section(Build);
        Content = _body;
    }

    private XamlRoot? Root => XamlRoot ?? App.Main?.Content?.XamlRoot;

    /// <summary>
    /// Clock text, step line and frames are left out, so they change without a rebuild; counts,
    /// labels, enabled and mirrored flags and the shell level force one.
    /// </summary>
    private int Shape() => HashCode.Combine(
        HashCode.Combine(_vm.IsAttached, _vm.IsActive, _vm.IsStarting, _vm.IsOnProgram, _vm.ProblemLine, _vm.Log.Count),
        HashCode.Combine(string.Join("|", _vm.Challenges.Select(c => c.Label + c.Detail + c.Enabled)),
            string.Join("|", _vm.Reviewers.Select(r => r.Name + r.Detail + r.Mirrored))),
        _vm.Rulings.Count,
        _shell.Level.Effective);

    public void Refresh()
    {
        // Housekeep runs before the fingerprint check, so any state it changes is seen by Shape in
        // the same pass.
        if (_vm.NeedsTick) _vm.Housekeep();
        if (Shape() != _builtFor) { _body.Refresh(); return; }
        if (_clock is not null) { _clock.Text = _vm.ClockText; ToolTipService.SetToolTip(_clock, _vm.ClockHelp); }
        if (_step is not null) _step.Text = _vm.StepLine ?? "";
        DrawMirror();
    }

    /// <summary>Draws the current mirror frame into the preview.</summary>
    private void DrawMirror()
    {
        if (_picture is null) return;
        var pixels = _vm.MirrorFrame(PreviewWidth, PreviewHeight);
        // The buffer must be exactly 480 × 270 × 4 = 518,400 bytes, four per pixel; a null or
        // other-sized frame leaves the previous picture showing.
        if (pixels is null || pixels.Length != PreviewWidth * PreviewHeight * 4) return;

        // The stream writes over the bitmap's pixel buffer from the start, and Invalidate makes
        // the image show the new pixels.
        using var stream = _bitmap.PixelBuffer.AsStream();
        stream.Write(pixels, 0, pixels.Length);
        _bitmap.Invalidate();
    }

    private UIElement Build()
    {
        _builtFor = Shape();
        // These are cleared first, so Refresh never updates controls from a discarded layout; only
        // Active sets them again.
        _clock = null;
        _step = null;
        _picture = null;

        if (!_vm.IsAttached) return Kit.Caption(L10n.Get("Play Review is part of Sports Replay."), 11, 0.7);
        return _vm.IsActive ? Active() : Idle();
    }

    private UIElement Idle()
    {
        var stack = Kit.VStack(10);
        var buttons = SportsUi.Flow();
        foreach (var challenge in _vm.Challenges)
        {
            // The side is copied on each pass, so each pill's callback starts a review for its own
            // side.
            var side = challenge.Side;
            var pill = SportsUi.Pill(challenge.Label, () => Start(PlayReviewCaller.Team(side)),
                lit: false, tip: challenge.Help, enabled: challenge.Enabled);
            buttons.Children.Add(Kit.VStack(2, pill, Kit.Caption(challenge.Detail, 10, 0.7)));
        }
        buttons.Children.Add(SportsUi.Pill(_vm.OfficialLabel, () => Start(PlayReviewCaller.Official),
            tip: _vm.OfficialHelp, enabled: _vm.CanStart));
        stack.Children.Add(buttons);

        if (_vm.ProblemLine is { } problem) stack.Children.Add(RecordingUi.Notice("\uE7BA", problem, "WarningBrush"));

        var log = _vm.Log;
        if (log.Count > 0)
        {
            stack.Children.Add(Kit.Label(L10n.Get("Reviews"), 12, bold: true));
            foreach (var row in log)
            {
                var line = Kit.HStack(8, Kit.Label(row.Caller, 12, bold: true), Kit.Label(row.Result, 12), Kit.Mono(row.Seconds, 10, 0.8));
                var entry = Kit.VStack(2, line);
                // The reveal link appears only when the row has both a frame path and a label.
                if (row.FramePath is { } path && row.FrameLabel is { } reveal) entry.Children.Add(Kit.TextButton(reveal, () => RecordingUi.Reveal(path)));
                stack.Children.Add(entry);
            }
        }
        return stack;
    }

    /// <summary>
    /// The task is discarded; StartAsync reports its own outcome.
    /// </summary>
    private void Start(PlayReviewCaller caller) => _ = StartAsync(caller);

    private async Task StartAsync(PlayReviewCaller caller)
    {
        // A non-null message from the view model is shown as a transient notice, and the section
        // is refreshed either way.
        if (await _vm.StartAsync(caller) is { } message) _shell.ShowTransient(message);
        _body.Refresh();
    }

    private UIElement Active()
    {
        var stack = Kit.VStack(10);

        _clock = Kit.Mono(_vm.ClockText, 22);
        ToolTipService.SetToolTip(_clock, _vm.ClockHelp);
        stack.Children.Add(Kit.HStack(12, Kit.Label(_vm.CallerName ?? "", 14, bold: true), _clock));

        _step = Kit.Caption(_vm.StepLine ?? "", 11, 0.8);
        stack.Children.Add(_step);

        if (_vm.ProblemLine is { } problem) stack.Children.Add(RecordingUi.Notice("\uE7BA", problem, "WarningBrush"));

        _picture = new Image { Source = _bitmap, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, MaxWidth = PreviewWidth };
        var frame = new Grid { Background = RecordingUi.Brush("RecessBrush"), CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left };
        frame.Children.Add(_picture);
        if (_vm.IsOnProgram)
            frame.Children.Add(new Border
            {
                Background = RecordingUi.Brush("StatusLiveBrush"), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = Kit.Label(_vm.OnProgramBadge, 10, bold: true),
            });
        stack.Children.Add(frame);
        // Paints the current frame at once rather than leaving the new image blank until the next
        // Refresh.
        DrawMirror();

        stack.Children.Add(SportsUi.Pill(_vm.PutOnProgramLabel, _vm.ToggleProgram, _vm.IsOnProgram, _vm.PutOnProgramHelp, true, "\uE768"));

        var reviewers = _vm.Reviewers;
        if (reviewers.Count == 0) stack.Children.Add(Kit.Caption(_vm.NoStationText, 11, 0.7));
        foreach (var reviewer in reviewers)
        {
            // The id is copied per reviewer; checking a radio button mirrors that station, and the
            // shared group name keeps only one checked.
            var id = reviewer.DeviceId;
            var radio = new RadioButton
            {
                GroupName = "reviewer", IsChecked = reviewer.Mirrored,
                Content = Kit.HStack(8, Kit.Label(reviewer.Name, 12, bold: true), Kit.Mono(reviewer.Detail, 10, 0.8)),
            };
            radio.Checked += (_, _) => _vm.Mirror(id);
            stack.Children.Add(radio);
        }

        var rulings = SportsUi.Flow();
        foreach (var ruling in _vm.Rulings)
        {
            var rid = ruling.Id;
            rulings.Children.Add(SportsUi.Pill(ruling.Title, () =>
            {
                // Rule may return a message to show, and the section is refreshed so the ruling's
                // outcome is laid out.
                if (_vm.Rule(rid) is { } message) _shell.ShowTransient(message);
                _body.Refresh();
            }, tip: ruling.Help));
        }
        stack.Children.Add(rulings);

        stack.Children.Add(SportsUi.Pill(_vm.CallOffLabel, () =>
        {
            _vm.CallOff();
            _body.Refresh();
        }, tip: _vm.CallOffHelp));

        return stack;
    }
}
