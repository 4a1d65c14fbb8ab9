/*
 * Builds the WinUI editor cards for the clock and countdown overlay, with every control writing
 * straight back to a ClockTimerEditorViewModel through setter callbacks. Scheduling and Look each
 * return one stack. Local rebuild closures clear and refill parts of that stack whenever a choice
 * changes which controls apply, so the returned element stays the same object. Group draws each
 * section as a titled bordered card, and DurationRow edits a count of seconds as hour, minute and
 * second boxes. Controls adds the run buttons, which call back into the Scheduling rebuild.
 * TextStyleBar edits either the digit style or the label style through vm.EditText.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;

using PelvaLia.Core.Localization;
namespace PelvaLia.App.Panels.Overlays;

/// <summary>
/// Editor cards for the clock and countdown overlays.
/// </summary>
internal static class ClockCards
{
    /// <summary>
    /// Wraps the given children in a one-pixel rounded card, with a row holding the glyph and a
    /// bold title above them; title and children are stacked 8 apart.
    /// </summary>
    private static Border Group(string title, string glyph, params UIElement[] children)
        => new()
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Kit.Hex("#808080", 50),
            Child = Kit.VStack(8,
                Kit.HStack(6, Kit.Glyph(glyph, 12), Kit.Label(title, 13, true)),
                Kit.VStack(8, children)),
        };

    // MARK: - Scheduling, shared by both

    public static UIElement Scheduling(ClockTimerEditorViewModel vm,
        Func<DateTime?> scheduledStartUtc)
    {
        // This stack is the element handed back to the caller; Rebuild only swaps its children, so
        // the reference the caller holds stays valid across rebuilds.
        var host = Kit.VStack(10);

        // Reads the view model afresh on every call, so branches tied to the mode or to other
        // settings appear or vanish. Only callbacks that change which controls apply call Rebuild;
        // plain value edits do not, so the control being edited is not replaced while in use.
        void Rebuild()
        {
            // Clearing first keeps repeated rebuilds from stacking duplicate cards.
            host.Children.Clear();

            // Choosing a mode stores its Raw value and rebuilds, because everything below depends
            // on the mode.
            var show = Kit.VStack(8,
                Kit.Row(L10n.Get("Shows"), Kit.Combo(ClockTimerEditorViewModel.Modes, vm.CurrentMode,
                    m => L10n.Get(m.Label),
                    m => { vm.Mode = m.Raw; Rebuild(); }, width: 260)),
                Kit.Caption(ExplanationOf(vm), 11, 0.7));

            // The Is* flags are tested in this order and at most one branch runs; if none is true,
            // only the mode picker and its explanation are shown.
            if (vm.IsClock)
            {
                // Changing the hour cycle rebuilds, so the AM/PM toggle below is re-tested against
                // the new cycle through ShowsAmPm.
                show.Children.Add(Kit.Row(L10n.Get("Hours"),
                    Kit.Segmented(ClockTimerEditorViewModel.HourCycles, vm.ClockHourCycle,
                        h => h switch { "system" => L10n.Get("Mac setting"), "twelve" => L10n.Get("12-hour"), _ => L10n.Get("24-hour") },
                        h => { vm.ClockHourCycle = h; Rebuild(); })));
                show.Children.Add(Kit.Toggle(L10n.Get("Show seconds"), vm.ClockShowsSeconds, v => vm.ClockShowsSeconds = v));
                if (vm.ShowsAmPm)
                {
                    show.Children.Add(Kit.Toggle(L10n.Get("Show AM/PM"), vm.ClockShowsAMPM, v => vm.ClockShowsAMPM = v));
                }
                show.Children.Add(Kit.Row(L10n.Get("Date"), Kit.Combo(ClockTimerEditorViewModel.DateStyles,
                    vm.ClockDateStyle,
                    d => d switch { "none" => L10n.Get("No date"), "weekday" => L10n.Get("Weekday"), "short" => L10n.Get("Short date"), "medium" => L10n.Get("Medium date"), "long" => L10n.Get("Long date"), _ => L10n.Get("Weekday and date") },
                    d => vm.ClockDateStyle = d, width: 180)));
                // TimeZones() is called once for the items and once to find the selected entry by
                // Tag; if no Tag equals ClockTimeZoneID, the selection is the default value.
                show.Children.Add(Kit.Row(L10n.Get("Time zone"), Kit.Combo(ClockTimerEditorViewModel.TimeZones(),
                    ClockTimerEditorViewModel.TimeZones().FirstOrDefault(z => z.Tag == vm.ClockTimeZoneID),
                    z => z.Label, z => vm.ClockTimeZoneID = z.Tag, width: 220)));
            }
            else if (vm.IsTimer)
            {
                show.Children.Add(Kit.Toggle(L10n.Get("Show tenths"), vm.TimerShowsTenths, v => vm.TimerShowsTenths = v));
                // Stop at writes without a rebuild, while Warn at rebuilds, because ShowsWarnColor
                // decides whether the warning color field exists.
                show.Children.Add(DurationRow(L10n.Get("Stop at"), vm.TimerStopAfterSeconds, v => vm.TimerStopAfterSeconds = v));
                show.Children.Add(DurationRow(L10n.Get("Warn at"), vm.TimerWarnAfterSeconds, v
                    => { vm.TimerWarnAfterSeconds = v; Rebuild(); }));
                // The caption text is read once per rebuild, so after a Stop at edit it keeps the
                // older text until something else triggers a rebuild.
                show.Children.Add(Kit.Caption(vm.DurationCaption, 11, 0.7));
                if (vm.ShowsWarnColor)
                {
                    show.Children.Add(Kit.ColorField(L10n.Get("Warning color"), vm.UrgentForegroundHex, v => vm.UrgentForegroundHex = v));
                }
            }
            else if (vm.IsLength)
            {
                show.Children.Add(DurationRow(L10n.Get("Length"), vm.DurationSeconds, v => vm.DurationSeconds = v));
            }
            else if (vm.IsDateTime)
            {
                // TargetDate is stored in UTC (see Apply), so it is shown in local time in the
                // pickers.
                var local = vm.TargetDate.ToLocalTime();
                var date = new CalendarDatePicker { Date = new DateTimeOffset(local) };
                var time = new TimePicker { Time = local.TimeOfDay };
                // Joins the picked day at midnight with the picker's time, for example that day
                // plus 14:30 becomes that day at 14:30 local, then stores the result as UTC. It
                // rebuilds so the past-date warning is re-checked, and the rebuild also replaces
                // these pickers.
                void Apply()
                {
                    // A cleared date picker yields null, and then nothing is written.
                    if (date.Date is not { } d) { return; }
                    var combined = d.Date.Add(time.Time);
                    vm.TargetDate = DateTime.SpecifyKind(combined, DateTimeKind.Local).ToUniversalTime();
                    Rebuild();
                }
                date.DateChanged += (_, _) => Apply();
                time.TimeChanged += (_, _) => Apply();
                show.Children.Add(Kit.Row(L10n.Get("Counts to"), Kit.HStack(8, date, time)));
                if (vm.IsInPast)
                {
                    show.Children.Add(new TextBlock
                    {
                        Text = vm.PastWarning,
                        Foreground = Kit.Static("StatusWarningBrush"),
                        TextWrapping = TextWrapping.WrapWholeWords,
                    });
                }
            }
            else if (vm.IsTimeToday)
            {
                // Hour is limited to 0–23 and minute to 0–59, and the minute spin steps by 5.
                var hour = new NumberBox
                {
                    Minimum = 0, Maximum = 23, Value = vm.TimeOfDayHour,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                    SmallChange = 1, Width = 100,
                };
                var minute = new NumberBox
                {
                    Minimum = 0, Maximum = 59, Value = vm.TimeOfDayMinute,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                    SmallChange = 5, Width = 100,
                };
                // An emptied box reports NaN, which is ignored so the view model keeps its last
                // value; other values are truncated, so 7.9 becomes 7.
                hour.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) { vm.TimeOfDayHour = (int)e.NewValue; } };
                minute.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) { vm.TimeOfDayMinute = (int)e.NewValue; } };
                show.Children.Add(Kit.Row(L10n.Get("Time"),
                    Kit.HStack(8, hour, Kit.Label(":"), minute)));
            }
            else if (vm.IsScheduled)
            {
                // The start time is fetched through the delegate on each rebuild. A null caption
                // means nothing is scheduled, and the warning text is shown instead.
                var caption = vm.ScheduledText(scheduledStartUtc(), CultureInfo.CurrentCulture);
                show.Children.Add(caption is not null
                    ? Kit.HStack(6, Kit.Glyph("\uE787", 14, Kit.Static("StatusPreviewBrush")), Kit.Label(caption))
                    : new TextBlock
                    {
                        Text = vm.NothingScheduled,
                        Foreground = Kit.Static("StatusWarningBrush"),
                        TextWrapping = TextWrapping.WrapWholeWords,
                    });
            }

            // The card's glyph follows the current mode.
            host.Children.Add(Group(L10n.Get("Shows"), vm.CurrentMode.Glyph, show));
            if (vm.ShowsControls)
            {
                // Rebuild is passed in so each button press redraws the whole Scheduling card,
                // including the Start/Stop label and the status line.
                host.Children.Add(Controls(vm, Rebuild));
            }
        }

        Rebuild();
        return host;
    }

    /// <summary>
    /// Matches the raw mode strings; any value not listed falls through to the scheduled-start
    /// explanation.
    /// </summary>
    private static string ExplanationOf(ClockTimerEditorViewModel vm) => vm.Mode switch
    {
        "clock" => L10n.Get("Shows the time of day."),
        "timer" => L10n.Get("Counts up from zero while it runs."),
        "duration" => L10n.Get("Counts down from the length you set."),
        "toDateTime" => L10n.Get("Counts down to a date and time."),
        "toTimeOfDay" => L10n.Get("Counts down to a time later today."),
        _ => L10n.Get("Counts down to the start time set in Broadcast."),
    };

    /// <summary>
    /// Shows a count of seconds as three boxes and reports the rejoined total on every change.
    /// </summary>
    private static UIElement DurationRow(string label, double seconds, Action<double> changed)
    {
        NumberBox Box(double v, double max, string suffix)
            => new()
            {
                Minimum = 0, Maximum = max, Value = v, Width = 76,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            };
        // Split gives the hour, minute and second parts and Join rebuilds the total. The box
        // limits of 99, 59 and 59 cap the total that can be entered at 99:59:59.
        var (h, m, s) = ClockTimerEditorViewModel.Split(seconds);
        var hb = Box(h, 99, "h");
        var mb = Box(m, 59, "m");
        var sb = Box(s, 59, "s");
        // One handler serves all three boxes and re-reads each of them, not only the one that
        // changed.
        void Changed(object _, NumberBoxValueChangedEventArgs e)
        {
            // If any box is emptied, nothing is reported, so a half-typed entry never reaches the
            // view model; values are truncated to whole numbers before Join.
            if (double.IsNaN(hb.Value) || double.IsNaN(mb.Value) || double.IsNaN(sb.Value)) { return; }
            changed(ClockTimerEditorViewModel.Join((int)hb.Value, (int)mb.Value, (int)sb.Value));
        }
        hb.ValueChanged += Changed;
        mb.ValueChanged += Changed;
        sb.ValueChanged += Changed;
        return Kit.Row(label, Kit.HStack(4, hb, Kit.Label("h", 11), mb, Kit.Label("m", 11), sb, Kit.Label("s", 11)));
    }

    /// <summary>
    /// Builds the run controls from the current state; it is meant to be rebuilt through the given
    /// callback after any action changes that state.
    /// </summary>
    private static UIElement Controls(ClockTimerEditorViewModel vm, Action rebuild)
    {
        var buttons = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        // The play or pause glyph and the label are fixed from IsRunning at build time; the
        // rebuild after StartStop is what flips them.
        var start = new Button
        {
            Content = Kit.HStack(6, Kit.Glyph(vm.IsRunning ? "\uE769" : "\uE768", 11), Kit.Label(vm.StartStopLabel, 12)),
        };
        start.Click += (_, _) => { vm.StartStop(); rebuild(); };
        buttons.Children.Add(start);
        buttons.Children.Add(Kit.TextButton(L10n.Get("Reset"), () => { vm.Reset(); rebuild(); }, tip: L10n.Get("Back to the start, stopped")));
        buttons.Children.Add(Kit.TextButton(L10n.Get("Restart"), () => { vm.Restart(); rebuild(); }, tip: L10n.Get("Back to the start, running")));

        // OnProgram selects both the glyph and the StatusPreviewBrush tint; otherwise a null brush
        // is passed.
        var status = Kit.HStack(6,
            Kit.Glyph(vm.OnProgram ? "\uE7F7" : "\uED1A", 12, vm.OnProgram ? Kit.Static("StatusPreviewBrush") : null),
            Kit.Label(vm.StatusLine, 11));

        // The start-on-show toggle and the show policy combo write without a rebuild, since no
        // other control here depends on them.
        return Group(L10n.Get("Controls"), "\uE768",
            buttons,
            status,
            Kit.Toggle(L10n.Get("Start when it appears"), vm.StartsWhenShown, v => vm.StartsWhenShown = v,
                L10n.Get("Off, it waits for Start after appearing.")),
            Kit.Row(L10n.Get("Each time it appears"), Kit.Combo(ClockTimerEditorViewModel.ShowPolicies,
                vm.ShowPolicy,
                p => L10n.Get(p switch { "startOver" => "Start over", "resume" => "Pick up where it stopped", _ => "Keep running while hidden" }),
                p => vm.ShowPolicy = p, width: 220)));
    }

    // MARK: - Look, shared by both

    public static UIElement Look(ClockTimerEditorViewModel vm, Overlay overlay, ShellViewModelAccessor scenes)
    {
        // Built once per call. Only the preview text, the at-zero section and the background
        // section refresh themselves afterwards.
        var host = Kit.VStack(10);

        // live preview of the text
        var preview = new Border
        {
            Background = Kit.Hex("#000000", 217),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            MinHeight = 120,
        };
        var previewText = new TextBlock
        {
            FontSize = 40,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        };
        preview.Child = previewText;
        void RenderPreview() => previewText.Text = vm.PreviewText;
        // Each call to Look adds another handler, so the preview follows every change the view
        // model raises.
        vm.Changed += RenderPreview;
        // Renders once now, so the preview is filled before any change is raised.
        RenderPreview();
        host.Children.Add(preview);

        // words
        var words = Kit.VStack(8,
            Kit.Row(L10n.Get("Label"), Kit.Field("", vm.PrefixText, v => vm.PrefixText = v, width: 160)),
            Kit.Row(L10n.Get("Label"), Kit.Segmented(new[] { "above", "below" }, vm.LabelPosition,
                v => L10n.Get(v == "above" ? "Above" : "Below"),
                v => vm.LabelPosition = v)),
            Kit.Toggle(L10n.Get("All capitals"), vm.LabelUppercase, v => vm.LabelUppercase = v));
        // Whether the at-zero controls exist is decided when Look runs, and changing the mode
        // later does not add or remove them here.
        if (vm.IsCountdown)
        {
            var zeroHost = Kit.VStack(8);
            // Rebuilt when the zero behavior changes, so the message field, scene picker and
            // overtime color appear only for the behaviors that use them.
            void RebuildZero()
            {
                zeroHost.Children.Clear();
                zeroHost.Children.Add(Kit.Row(L10n.Get("At zero"),
                    Kit.Combo(ClockTimerEditorViewModel.ZeroBehaviors, vm.ZeroBehavior,
                        z => L10n.Get(z switch { "hold" => "Hold at zero", "showMessage" => "Show a message", "hide" => "Hide the overlay", "cutToScene" => "Cut to a scene", _ => "Count up past zero" }),
                        z => { vm.ZeroBehavior = z; RebuildZero(); }, width: 200)));
                if (vm.ShowsZeroMessage)
                {
                    zeroHost.Children.Add(Kit.Field(L10n.Get("Starting now"), vm.ZeroMessage, v => vm.ZeroMessage = v));
                }
                if (vm.ShowsZeroScene)
                {
                    // A placeholder with a null Id comes first, so a null ZeroSceneID selects
                    // "Choose a scene…". An Id matching no scene yields the default tuple, not the
                    // placeholder.
                    var scenesList = new List<(Guid?, string)> { (null, L10n.Get("Choose a scene…")) };
                    scenesList.AddRange(scenes.Scenes().Select(s => ((Guid?)s.Id, s.Name)));
                    zeroHost.Children.Add(Kit.Combo(scenesList,
                        scenesList.FirstOrDefault(c => c.Item1 == vm.ZeroSceneID),
                        c => c.Item2, c => vm.ZeroSceneID = c.Item1, width: 220));
                    zeroHost.Children.Add(Kit.Caption(vm.ZeroSceneHint, 11, 0.7));
                }
                if (vm.ShowsOvertimeColor)
                {
                    zeroHost.Children.Add(Kit.ColorField(L10n.Get("Overtime color"), vm.OvertimeHex, v => vm.OvertimeHex = v));
                }
            }
            RebuildZero();
            words.Children.Add(zeroHost);
        }
        host.Children.Add(Group(L10n.Get("Words"), "\uE8D2", words));

        // how it shows
        if (vm.ShowsFormat)
        {
            var format = Kit.VStack(8,
                Kit.Row(L10n.Get("Show as"), Kit.Combo(ClockTimerEditorViewModel.UnitChoices, vm.Units,
                    u => L10n.Get(u switch { "auto" => "Automatic", "hoursMinutesSeconds" => "Hours, minutes, seconds", "minutesSeconds" => "Minutes and seconds", _ => "Seconds only" }),
                    u => vm.Units = u, width: 220)));
            if (vm.IsCountdown)
            {
                // The threshold runs 0–300 in steps of 15 and shows "Off" at 0. The warning color
                // field is added only if the threshold is above zero when Look runs; moving the
                // slider does not add or remove it.
                var warn = Kit.SliderRow(L10n.Get("Warn under"), 0, 300, 15, vm.UrgentThresholdSeconds,
                    v => vm.UrgentThresholdSeconds = v, v => v <= 0 ? L10n.Get("Off") : L10n.Get("%ds", (int)v));
                format.Children.Add(warn);
                if (vm.UrgentThresholdSeconds > 0)
                {
                    format.Children.Add(Kit.ColorField(L10n.Get("Warning color"), vm.UrgentForegroundHex, v => vm.UrgentForegroundHex = v));
                }
                // Tenths threshold runs 0–30 in steps of 5, with 0 shown as "Off".
                format.Children.Add(Kit.SliderRow(L10n.Get("Tenths under"), 0, 30, 5, vm.TenthsThresholdSeconds,
                    v => vm.TenthsThresholdSeconds = v, v => v <= 0 ? L10n.Get("Off") : L10n.Get("%ds", (int)v)));
                format.Children.Add(Kit.Caption(vm.TenthsCaption, 11, 0.7));
            }
            host.Children.Add(Group(L10n.Get("Format"), "\uE8EF", format));
        }

        // the digits' own look, then the label and date's
        var text = Kit.VStack(8,
            Kit.Label(L10n.Get("Digits"), 11, true),
            TextStyleBar(vm, digits: true),
            Kit.Label(L10n.Get(vm.IsClock ? "Label and date" : "Label"), 11, true),
            TextStyleBar(vm, digits: false),
            Kit.Divider(),
            Kit.Toggle(L10n.Get("Steady digits"), vm.IsMonospacedDigits, v => vm.IsMonospacedDigits = v,
                L10n.Get("Every digit the same width, so the number doesn't shift sideways as it changes.")),
            Kit.SliderRow(L10n.Get("Letter spacing"), -10, 40, 1, vm.LetterSpacing, v => vm.LetterSpacing = v, v => ((int)v).ToString()),
            Kit.HStack(8, Kit.Toggle(L10n.Get("Outline"), vm.OutlineEnabled, v => vm.OutlineEnabled = v), Kit.ColorField("", vm.OutlineHex, v => vm.OutlineHex = v)),
            Kit.SliderRow(L10n.Get("Width"), 0.5, 12, 0.5, vm.OutlineWidth, v => vm.OutlineWidth = v, v => v.ToString("0.0")),
            Kit.HStack(8, Kit.Toggle(L10n.Get("Shadow"), vm.ShadowEnabled, v => vm.ShadowEnabled = v), Kit.ColorField("", vm.ShadowHex, v => vm.ShadowHex = v)),
            Kit.SliderRow(L10n.Get("Blur"), 0, 40, 1, vm.ShadowRadius, v => vm.ShadowRadius = v, v => ((int)v).ToString()),
            Kit.SliderRow(L10n.Get("Distance"), 0, 30, 1, vm.ShadowDistance, v => vm.ShadowDistance = v, v => ((int)v).ToString()));
        // Both style bars sit in this one card: first the digits' style, then the style of the
        // label and date.
        host.Children.Add(Group(L10n.Get("Text"), "\uE8D2", text));

        // the card behind it
        var background = Kit.VStack(8);
        // Rebuilt when the style changes, so color, opacity and corner controls show only for
        // styles that use them.
        void RebuildBackground()
        {
            background.Children.Clear();
            // The option's first letter is upper-cased before the lookup, for example "card"
            // becomes "Card"; this assumes no style name is empty.
            background.Children.Add(Kit.Row(L10n.Get("Style"), Kit.Segmented(ClockTimerEditorViewModel.BackgroundStyles, vm.Style,
                s => L10n.Get(char.ToUpperInvariant(s[0]) + s[1..]),
                s => { vm.Style = s; RebuildBackground(); })));
            if (vm.ShowsCardColor)
            {
                background.Children.Add(Kit.ColorField(L10n.Get("Color"), vm.BackgroundHex, v => vm.BackgroundHex = v));
                // Opacity is held from 0 to 1 and shown as a rounded percent, so 0.35 is shown as
                // "35%".
                background.Children.Add(Kit.SliderRow(L10n.Get("Opacity"), 0, 1, 0.05, vm.BackgroundOpacity, v => vm.BackgroundOpacity = v, v => $"{(int)Math.Round(v * 100)}%"));
            }
            if (vm.ShowsCorners)
            {
                background.Children.Add(Kit.SliderRow(L10n.Get("Corners"), 0, 80, 1, vm.CornerRadius, v => vm.CornerRadius = v, v => ((int)v).ToString()));
            }
        }
        RebuildBackground();
        host.Children.Add(Group(L10n.Get("Background"), "\uE91B", background));

        return host;
    }

    /// <summary>
    /// Seeds the controls from DigitStyle or LabelStyle, and routes every edit through
    /// vm.EditText(digits, …), so one bar serves both styles.
    /// </summary>
    public static UIElement TextStyleBar(ClockTimerEditorViewModel vm, bool digits)
    {
        var style = digits ? vm.DigitStyle : vm.LabelStyle;
        var line = new WrapFlow { HorizontalSpacing = 8, VerticalSpacing = 6 };

        line.Children.Add(Kit.Field("System", style.FontName, v => vm.EditText(digits, s => s.FontName = v), width: 130));

        var weights = new[] { "Thin", "Light", "Regular", "Medium", "Semibold", "Bold", "Heavy" };
        // Weight is stored as an index from 0 to 6 into the weights array, and the combo's items
        // are exactly those indexes.
        line.Children.Add(Kit.Combo(Enumerable.Range(0, 7).ToList(), style.Weight,
            i => L10n.Get(weights[i]), i => vm.EditText(digits, s => s.Weight = i), width: 110));

        // Size is limited to 8–1000; an emptied box (NaN) is ignored below.
        var size = new NumberBox
        {
            Minimum = 8, Maximum = 1000, Value = style.Size, Width = 90,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        ToolTipService.SetToolTip(size, L10n.Get("Point size on a 1080-tall picture (8–1000)"));
        size.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) { vm.EditText(digits, s => s.Size = e.NewValue); } };
        line.Children.Add(size);

        // The style keeps its hex without '#': one is added for the field and stripped on write,
        // so "AABBCC" is shown as "#AABBCC".
        line.Children.Add(Kit.ColorField("", "#" + style.TextColorHex, hex => vm.EditText(digits, s => s.TextColorHex = hex.TrimStart('#'))));
        line.Children.Add(Kit.Check(L10n.Get("B"), style.Bold, v => vm.EditText(digits, s => s.Bold = v)));
        line.Children.Add(Kit.Check(L10n.Get("I"), style.Italic, v => vm.EditText(digits, s => s.Italic = v)));
        line.Children.Add(Kit.Check(L10n.Get("U"), style.Underline, v => vm.EditText(digits, s => s.Underline = v)));

        // Alignment values are stored as leading, center or trailing, and shown only as arrow
        // symbols.
        line.Children.Add(Kit.Segmented(new[] { "leading", "center", "trailing" }, style.Alignment,
            a => a == "leading" ? "⇤" : a == "center" ? "↔" : "⇥",
            a => vm.EditText(digits, s => s.Alignment = a)));
        line.Children.Add(Kit.Check(L10n.Get("Auto-fit"), style.AutoFit, v => vm.EditText(digits, s => s.AutoFit = v)));
        // Text opacity moves in steps of 0.01 and is shown as a percent, like the card opacity.
        line.Children.Add(Kit.SliderRow(L10n.Get("Opacity"), 0, 1, 0.01, style.TextOpacity,
            v => vm.EditText(digits, s => s.TextOpacity = v),
            v => $"{(int)Math.Round(v * 100)}%"));

        return line;
    }
}
