/*
 * Builds a scrollable settings form and rebuilds it from the view model whenever the view model
 * raises Changed. Build clears the body, then adds sections in a fixed order: the enable toggle,
 * listen options, sharing, display mode, matching tuning and troubleshooting. Everything after the
 * first section is skipped when ShowsDetail is false, and some controls inside the later sections
 * depend on other Shows* flags or on the current toggle values. Each control writes its new value
 * straight back to a view-model property, and the form only changes the next time Build runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;

namespace PelvaLia.App.Panels.Scripture;

/// <summary>Auto-Display settings pane: what to listen for, how to share, how
/// verses appear, matching tuning, troubleshooting.</summary>
public sealed class ScriptureAutoDisplaySettingsPane : UserControl
{
    private readonly ScriptureAutoDisplaySettingsViewModel _vm;
    private readonly StackPanel _body;

    public ScriptureAutoDisplaySettingsPane(ShellViewModel shell)
    {
        _body = new StackPanel { Spacing = 12, Padding = new Thickness(16) };
        _vm = new ScriptureAutoDisplaySettingsViewModel(shell);
        // Build is queued on this control's dispatcher queue instead of running inside the
        // handler, so the element tree is always rebuilt on the UI thread, whatever thread raises
        // Changed.
        _vm.Changed += () => DispatcherQueue.TryEnqueue(Build);
        Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Changed has not fired yet at this point, so the first build has to be made here.
        Build();
    }

    /// <summary>
    /// Stacks a title label above the given children with a spacing of 8. With no children, only
    /// the title appears, as happens to the first section when the toggle is hidden.
    /// </summary>
    private static UIElement Section(string title, params UIElement[] children)
    {
        var s = Kit.VStack(8, Kit.Label(title, 13, true, 1));
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    private void Build()
    {
        // Clearing first means each call rebuilds the whole form from the current view-model state
        // rather than patching controls in place.
        _body.Children.Clear();
        var toggleChildren = new List<UIElement>();
        if (_vm.ShowsToggle)
        {
            toggleChildren.Add(Kit.Toggle(_vm.ToggleLabel, _vm.Enabled, v => _vm.Enabled = v));
            toggleChildren.Add(Kit.Caption(_vm.ToggleCaption));
        }
        // This section is always added, even with an empty list, so its title shows whether or not
        // the toggle does.
        _body.Children.Add(Section(_vm.SectionTitle, [.. toggleChildren]));

        if (!_vm.ShowsDetail)
            return;

        var anyVerse = Kit.Toggle(_vm.AnyVerseLabel, _vm.ListenForAnyVerse, v => _vm.ListenForAnyVerse = v);
        // The toggle is still built when disabled, so it shows its current value but takes no
        // input.
        anyVerse.IsEnabled = _vm.AnyVerseEnabled;
        var callouts = Kit.Toggle(_vm.CalloutsLabel, _vm.ListenForCallouts, v => _vm.ListenForCallouts = v);
        callouts.IsEnabled = _vm.CalloutsEnabled;
        _body.Children.Add(Section(_vm.ListenTitle, anyVerse, Kit.Caption(_vm.AnyVerseCaption),
            callouts, Kit.Caption(_vm.CalloutsCaption)));

        _body.Children.Add(Section(_vm.ShareTitle,
            Kit.Toggle(_vm.SendHeardLabel, _vm.SendHeardToPeers, v => _vm.SendHeardToPeers = v),
            Kit.Caption(_vm.SendHeardCaption)));

        var modes = new StackPanel { Spacing = 4 };
        // This array fixes the order of the radio buttons, and only these three modes get a
        // button.
        ScriptureAutoDisplayMode[] order =
            [ScriptureAutoDisplayMode.Off, ScriptureAutoDisplayMode.Immediate, ScriptureAutoDisplayMode.WaitForRecital];
        foreach (var m in order)
        {
            var rb = new RadioButton
            {
                Content = Kit.Label(ScriptureAutoDisplaySettingsViewModel.ModeLabel(m), 12, false, 1),
                IsChecked = _vm.Mode == m,
                GroupName = "scriptureDisplayMode",
            };
            // The guard skips writing a mode that is already current, so a Checked event on the
            // selected button does not set Mode again.
            rb.Checked += (_, _) => { if (_vm.Mode != m) _vm.Mode = m; };
            modes.Children.Add(rb);
        }
        // The caption follows the current mode. The slider runs from 2 to 30 in steps of 1, and
        // its value is truncated to an int before formatting, so 12.7 is passed as 12.
        var display = new List<UIElement>
        {
            Kit.Label(_vm.ShowItLabel, 11, false, 0.8),
            modes,
            Kit.Caption(ScriptureAutoDisplaySettingsViewModel.ModeCaption(_vm.Mode)),
            Kit.SliderRow(_vm.DwellLabel, 2, 30, 1, _vm.DwellSeconds, v => _vm.DwellSeconds = v, v => L10n.Get("%ds", (int)v)),
        };
        _body.Children.Add(Section(_vm.DisplayTitle, [.. display]));

        var matching = new List<UIElement>
        {
            Kit.Toggle(_vm.StickyLabel, _vm.Sticky, v => _vm.Sticky = v),
            Kit.Caption(_vm.StickyCaption),
        };
        // The minutes stepper runs from 5 to 240 in steps of 5.
        if (_vm.ShowsStickyMinutes)
            matching.Add(Stepper(_vm.StickyMinutesLabel, 5, 240, 5, _vm.StickyMinutes, v => _vm.StickyMinutes = v));
        if (_vm.ShowsFullMatching)
        {
            matching.Add(Kit.Toggle(_vm.FastLabel, _vm.Fast, v => _vm.Fast = v));
            // The armed-words stepper (2 to 6) and its caption appear only while Fast is on when
            // Build runs.
            if (_vm.Fast)
            {
                matching.Add(Stepper(_vm.ArmedWordsLabel, 2, 6, 1, _vm.ArmedWords, v => _vm.ArmedWords = v));
                matching.Add(Kit.Caption(_vm.FastCaption));
            }
            // The minimum-words stepper runs from 4 to 12.
            matching.Add(Stepper(_vm.MinWordsLabel, 4, 12, 1, _vm.MinWords, v => _vm.MinWords = v));
            matching.Add(Kit.Caption(_vm.MinWordsCaption));
            matching.Add(Kit.Toggle(_vm.DistinctiveLabel, _vm.RequireDistinctive, v => _vm.RequireDistinctive = v));
            matching.Add(Kit.Caption(_vm.DistinctiveCaption));
        }
        _body.Children.Add(Section(_vm.MatchingTitle, [.. matching]));

        if (_vm.ShowsTroubleshooting)
        {
            var ts = new List<UIElement>
            {
                Kit.Toggle(_vm.WatchdogLabel, _vm.Watchdog, v => _vm.Watchdog = v),
            };
            // The stall slider (5 to 120) and the cooldown slider (5 to 300) appear only while
            // Watchdog is on, but the caption after them is always added.
            if (_vm.Watchdog)
            {
                ts.Add(Kit.SliderRow(_vm.StallLabel, 5, 120, 5, _vm.StallSeconds, v => _vm.StallSeconds = v, v => L10n.Get("%ds", (int)v)));
                ts.Add(Kit.SliderRow(_vm.CooldownLabel, 5, 300, 5, _vm.RestartCooldownSeconds, v => _vm.RestartCooldownSeconds = v, v => L10n.Get("%ds", (int)v)));
            }
            ts.Add(Kit.Caption(_vm.WatchdogCaption));
            if (_vm.ShowsDebugToggle)
            {
                ts.Add(Kit.Toggle(_vm.DebugLabel, _vm.DebugOverlay, v => _vm.DebugOverlay = v));
                ts.Add(Kit.Caption(_vm.DebugCaption));
            }
            if (_vm.ShowsDiagnostics)
            {
                // Each button is disabled while its test is running. Its enabled state only
                // updates on the next Build.
                var rec = Kit.TextButton(_vm.TestRecognizerLabel, () => _vm.TestRecognizerAsync());
                rec.IsEnabled = !_vm.IsTestingRecognizer;
                var aud = Kit.TextButton(_vm.TestAudioLabel, () => _vm.TestAudioAsync());
                aud.IsEnabled = !_vm.IsTestingAudio;
                ts.Add(Kit.HStack(8, rec, aud));
                // The `is { }` pattern binds only a non-null result, so a result line is added
                // only after a test has produced text.
                if (_vm.RecognizerResult is { } rr) ts.Add(Result(rr));
                if (_vm.AudioResult is { } ar) ts.Add(Result(ar));
            }
            _body.Children.Add(Section(_vm.TroubleshootingTitle, [.. ts]));
        }
    }

    /// <summary>
    /// The text is green-brushed or warning-brushed depending on whether IsPass accepts it.
    /// </summary>
    private static UIElement Result(string text) => new TextBlock
    {
        Text = text,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        Foreground = ScriptureAutoDisplaySettingsViewModel.IsPass(text)
            ? Kit.Static("SuccessBrush") : Kit.Static("WarningBrush"),
    };

    /// <summary>
    /// Builds a labelled NumberBox with inline spin buttons, bounded by min and max, whose small
    /// change is the given step.
    /// </summary>
    private static UIElement Stepper(string label, double min, double max, double step, double value, Action<int> set)
    {
        var nb = new NumberBox
        {
            Minimum = min,
            Maximum = max,
            Value = value,
            SmallChange = step,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 120,
        };
        // NumberBox reports NaN when the box is cleared, and that case is ignored. Any other value
        // is truncated toward zero before it is stored, so 7.9 becomes 7.
        nb.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) set((int)e.NewValue); };
        return Kit.Row(label, nb, 0);
    }
}
