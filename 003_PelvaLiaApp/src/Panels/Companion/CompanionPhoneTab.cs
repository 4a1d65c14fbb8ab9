/*
 * Builds the settings tab for the phone companion tied to one camera. Each Rebuild call asks
 * CompanionHub for that camera's phone view model and fills Host with cards, or with only a hint
 * when no companion is connected. Every control sends user edits back through a view-model setter.
 * Most handlers first compare the new value with the value captured when the control was built, so
 * re-showing the current state sends nothing. The _page field survives rebuilds and chooses
 * between the settings page list and one open page; page buttons change it and then call Queue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;
namespace PelvaLia.App.Panels.Companion;

public sealed class CompanionPhoneTab : CompanionPaneBase
{
    /// <summary>
    /// Identifies this tab's camera for CompanionHub lookups, the clip list and the command deck
    /// editor.
    /// </summary>
    private readonly Guid _cameraId;
    /// <summary>
    /// Holds the id of the open settings page, with empty meaning the page list. If the id no
    /// longer matches any page, PhoneBody falls back to the list.
    /// </summary>
    private string _page = "";

    public CompanionPhoneTab(ShellViewModel shell, Guid cameraId)
        : base(shell)
    {
        _cameraId = cameraId;
    }

    /// <summary>
    /// Adds cards in a fixed top-to-bottom order: Ready, Commands, Modes, Capture policy, Phone,
    /// Download Later, Status. Without a companion, only the connect hint is added.
    /// </summary>
    protected override void Rebuild()
    {
        var vm = CompanionHub.PhoneViewModel(Shell, _cameraId);
        if (!vm.IsCompanion)
        {
            Host.Children.Add(CompanionUi.Caption(
                L10n.Get("Connect the phone to see and change its settings."), 11, 0.7));
            return;
        }
        var brush = PanelBrushes.Static("TintCamerasBrush");
        // Modes, capture policy, the commands row and Download Later appear only at Full
        // level. Ready, Phone and Status always appear.
        bool advanced = Shell.Level.IsVisible(ControlLevel.Full);
        Host.Children.Add(ReadyRow(vm));
        if (advanced && vm.ShowsCommandsRow) Host.Children.Add(CommandsRow(vm));
        if (advanced) Host.Children.Add(PanelCards.Card(L10n.Get("Modes"), body: ModesBody(vm), tint: brush));
        if (advanced)
            Host.Children.Add(PanelCards.Card(
                L10n.Get("Capture policy"), status: vm.PolicyStatus,
                body: PolicyBody(vm), expanded: true, tint: brush));
        Host.Children.Add(PanelCards.Card(
            L10n.Get("Phone"), body: PhoneBody(vm), expanded: true, tint: brush));
        if (advanced)
            Host.Children.Add(PanelCards.Card(
                L10n.Get("Download Later"), body: FilesBody(vm), tint: brush));
        Host.Children.Add(PanelCards.Card(
            L10n.Get("Status"), status: vm.ConnectionText, body: StatusBody(vm),
            expanded: true, tint: brush));
    }

    /// <summary>
    /// The dot is green when the phone reports ready and red otherwise. Clicking calls ToggleReady;
    /// the dot does not change here and only reflects the view model when the tab is built again.
    /// </summary>
    private UIElement ReadyRow(CompanionPhoneViewModel vm)
    {
        var dot = new Ellipse
        {
            Width = 12, Height = 12,
            Fill = vm.IsReady ? CompanionUi.Success : CompanionUi.Danger,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var inner = CompanionUi.Wrap(new UIElement[]
        {
            dot, CompanionUi.Text(L10n.Get("Ready"), 13, bold: true),
        });
        var button = new Button { Content = inner, HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 4, 10, 4) };
        ToolTipService.SetToolTip(button, vm.ReadyTooltip);
        button.Click += (_, _) => vm.ToggleReady();
        return button;
    }

    /// <summary>
    /// Stretched with left-aligned content so it reads like a list row. Clicking opens the command
    /// deck editor for this tab's camera.
    /// </summary>
    private UIElement CommandsRow(CompanionPhoneViewModel vm)
    {
        var row = CompanionUi.Btn(
            CompanionPhoneViewModel.CommandsRowTitle,
            () => CommandDeckEditorPane.Show(Shell, _cameraId),
            tooltip: CompanionPhoneViewModel.CommandsRowTooltip, glyph: "\uE80F");
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Left;
        return row;
    }

    private UIElement ModesBody(CompanionPhoneViewModel vm)
    {
        var panel = new StackPanel { Spacing = 4 };
        // Each mode becomes a toggle labelled with its name and with its detail as the tooltip.
        foreach (var mode in vm.Modes)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var toggle = new ToggleSwitch
            {
                Header = mode.Name, IsOn = mode.IsOn,
            };
            ToolTipService.SetToolTip(toggle, mode.Detail);
            // SetMode is called only when the switch differs from the IsOn value captured at build
            // time, so a Toggled event that leaves it at that value sends nothing.
            toggle.Toggled += (_, _) => { if (toggle.IsOn != mode.IsOn) vm.SetMode(mode.Mode, toggle.IsOn); };
            stack.Children.Add(toggle);
            // Marks a mode whose change is still waiting, in the warning colour beside the toggle.
            if (mode.IsWaiting)
                stack.Children.Add(CompanionUi.Text(L10n.Get("Waiting"), 11, true, 1, CompanionUi.Warning));
            panel.Children.Add(stack);
        }
        // Forgetting the device requires Full level as well as vm.CanForget, and it still goes
        // through a confirmation dialog.
        if (Shell.Level.IsVisible(ControlLevel.Full))
        {
            var forget = CompanionUi.Btn(
                L10n.Get("Forget this device"), () => ForgetConfirmed(vm),
                background: CompanionUi.Danger, enabled: vm.CanForget,
                tooltip: CompanionPhoneViewModel.ForgetTooltip);
            forget.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(forget);
        }
        return panel;
    }

    /// <summary>
    /// Hands vm.Forget to CompanionUi.Confirm together with the view model's title and message and
    /// localized Forget and Cancel labels.
    /// </summary>
    private void ForgetConfirmed(CompanionPhoneViewModel vm) =>
        CompanionUi.Confirm(XamlRoot, CompanionPhoneViewModel.ForgetTitle,
            CompanionPhoneViewModel.ForgetMessage, L10n.Get("Forget"),
            L10n.Get("Cancel"), vm.Forget);

    /// <summary>
    /// Fills a combo box with option labels and selects the first option flagged IsSelected. If
    /// none is flagged, FindIndex returns -1 and Math.Max shows index 0. SelectedIndex is set
    /// before the handler is attached, so the initial selection does not call choose. The handler
    /// ignores indexes outside the list and picks of the already-selected option.
    /// </summary>
    private static ComboBox Picker<T>(string header, IReadOnlyList<PolicyOption<T>> options,
        Action<T> choose, bool enabled = true)
    {
        var box = new ComboBox { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };
        box.IsEnabled = enabled;
        foreach (var option in options) box.Items.Add(option.Label);
        box.SelectedIndex = Math.Max(0, options.ToList().FindIndex(o => o.IsSelected));
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedIndex < 0 || box.SelectedIndex >= options.Count) return;
            if (options[box.SelectedIndex].IsSelected) return;
            choose(options[box.SelectedIndex].Value);
        };
        return box;
    }

    /// <summary>
    /// Adds the current option's explanation under its picker. When no option is flagged selected,
    /// no caption appears, even though the picker shows the first option.
    /// </summary>
    private static UIElement Explained<T>(string header, IReadOnlyList<PolicyOption<T>> options,
        Action<T> choose, bool enabled = true)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(Picker(header, options, choose, enabled));
        var current = options.FirstOrDefault(o => o.IsSelected);
        if (current is not null)
            panel.Children.Add(CompanionUi.Caption(current.Explanation, 11, 0.7));
        return panel;
    }

    /// <summary>
    /// Stabilization can be shown read-only through StabilizationEditable. Its note appears only
    /// when non-empty. The closing status line turns the warning colour when the policy is only
    /// partly applied.
    /// </summary>
    private UIElement PolicyBody(CompanionPhoneViewModel vm)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Explained(vm.StorageTitle, vm.StorageOptions, vm.SetStorage));
        panel.Children.Add(Explained(vm.AudioPolicyTitle, vm.AudioOptions, vm.SetAudio));
        panel.Children.Add(Explained(vm.StabilizationTitle, vm.StabilizationOptions,
            vm.SetStabilization, vm.StabilizationEditable));
        if (vm.StabilizationNote.Length > 0)
            panel.Children.Add(CompanionUi.Caption(vm.StabilizationNote, 11, 0.85));
        panel.Children.Add(Explained(vm.QualityTitle, vm.QualityOptions, vm.SetQuality));
        var description = CompanionUi.Caption(vm.PolicyStatus, 11, 0.85);
        if (vm.PolicyIsPartial) description.Foreground = CompanionUi.Warning;
        panel.Children.Add(description);
        return panel;
    }

    /// <summary>
    /// Status, rejection reason and quick settings appear on every view. Below them comes either
    /// the list of page buttons or one open page with a back button.
    /// </summary>
    private UIElement PhoneBody(CompanionPhoneViewModel vm)
    {
        var panel = new StackPanel { Spacing = 6 };
        if (vm.StatusMessage.Length > 0)
            panel.Children.Add(CompanionUi.Caption(vm.StatusMessage, 11, 0.7));
        if (vm.RejectedReason.Length > 0)
            panel.Children.Add(Tinted(CompanionUi.Caption(vm.RejectedReason), CompanionUi.Danger));
        foreach (var row in vm.QuickSettings) panel.Children.Add(RemoteRow(vm, row));
        var pages = vm.Pages;
        // With no pages and no zoom support, the tab stops after the quick settings. With zoom but
        // no pages, an empty list is added, because the zoom row lives only on the lensFormat
        // page.
        if (pages.Count == 0 && !vm.ZoomSupported) return panel;
        var page = pages.FirstOrDefault(p => p.Id == _page);
        if (page is null)
        {
            var list = new StackPanel { Spacing = 4 };
            foreach (var candidate in pages)
            {
                // Records the chosen page and calls Queue; the open page appears once the tab is
                // built again.
                var row = CompanionUi.Btn(candidate.Title, () => { _page = candidate.Id; Queue(); });
                row.HorizontalAlignment = HorizontalAlignment.Stretch;
                row.HorizontalContentAlignment = HorizontalAlignment.Left;
                list.Children.Add(row);
            }
            panel.Children.Add(list);
            return panel;
        }
        // The back button clears _page so the next build shows the page list again.
        panel.Children.Add(CompanionUi.Btn(
            L10n.Get("Phone"), () => { _page = ""; Queue(); }, glyph: "\uE72B"));
        panel.Children.Add(CompanionUi.Text(page.Title, 13, bold: true));
        // Zoom sits on the lensFormat page above that page's own rows.
        if (page.Id == "lensFormat" && vm.ZoomSupported) panel.Children.Add(ZoomRow(vm));
        foreach (var row in page.Rows) panel.Children.Add(RemoteRow(vm, row));
        return panel;
    }

    private static TextBlock Tinted(TextBlock t, Brush b) { t.Foreground = b; return t; }

    /// <summary>
    /// Slider ranges from the phone's minimum to maximum factor in 0.1 steps. The label updates on
    /// every value change. SetZoom runs only when pointer capture is lost, such as at the end of a
    /// drag, or on a key release, so a drag sends one value instead of each step.
    /// </summary>
    private UIElement ZoomRow(CompanionPhoneViewModel vm)
    {
        var zoom = vm.Zoom;
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var value = CompanionUi.Text(CompanionPhoneViewModel.ZoomText(zoom.Factor), 12, opacity: 0.8);
        var slider = new Slider
        {
            Minimum = zoom.MinFactor, Maximum = zoom.MaxFactor, StepFrequency = 0.1,
            Value = zoom.Factor, IsEnabled = vm.ZoomEditable, MinWidth = 120,
        };
        slider.ValueChanged += (_, e) => value.Text = CompanionPhoneViewModel.ZoomText(e.NewValue);
        slider.PointerCaptureLost += (_, _) => vm.SetZoom(slider.Value);
        slider.KeyUp += (_, _) => vm.SetZoom(slider.Value);
        grid.Children.Add(CompanionUi.Text(L10n.Get("Zoom"), 12));
        Grid.SetColumn(slider, 1);
        grid.Children.Add(slider);
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>
    /// Picks a control by setting kind. row.IsEditable enables or disables it, and a non-empty
    /// footnote goes underneath.
    /// </summary>
    private UIElement RemoteRow(CompanionPhoneViewModel vm, RemoteSettingRow row)
    {
        var s = row.Setting;
        var panel = new StackPanel { Spacing = 2 };
        switch (s.Kind)
        {
            case CompanionRemoteSettingKind.Bool:
            {
                // Bool values travel as the strings "true" and "false". Any other value shows as
                // off.
                var toggle = new ToggleSwitch { Header = s.Label, IsOn = s.Value == "true",
                    IsEnabled = row.IsEditable };
                toggle.Toggled += (_, _) =>
                {
                    if (toggle.IsOn != (s.Value == "true"))
                        vm.SetRemote(s.Key, toggle.IsOn ? "true" : "false");
                };
                panel.Children.Add(toggle);
                break;
            }
            case CompanionRemoteSettingKind.Choice:
            {
                var box = new ComboBox { Header = s.Label,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsEnabled = row.IsEditable };
                // A missing options list is treated as empty.
                var options = s.Options ?? Array.Empty<CompanionRemoteSettingOption>();
                foreach (var option in options) box.Items.Add(option.Label);
                // If the current value matches no option, FindIndex gives -1 and the box shows no
                // selection.
                box.SelectedIndex = options.ToList().FindIndex(o => o.Value == s.Value);
                box.SelectionChanged += (_, _) =>
                {
                    if (box.SelectedIndex < 0 || box.SelectedIndex >= options.Count) return;
                    // Re-selecting the option that already matches the current value sends
                    // nothing.
                    if (options[box.SelectedIndex].Value == s.Value) return;
                    vm.SetRemote(s.Key, options[box.SelectedIndex].Value);
                };
                panel.Children.Add(box);
                break;
            }
            case CompanionRemoteSettingKind.Number:
            {
                // A value that fails to parse leaves current at 0.
                double.TryParse(s.Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var current);
                var grid = new Grid { ColumnSpacing = 8 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var unit = string.IsNullOrEmpty(s.Unit) ? "" : " " + s.Unit;
                // The first label shows the raw string value. Later labels use NumberString on the
                // slider value.
                var value = CompanionUi.Text(s.Value + unit, 12, opacity: 0.8);
                // Without bounds, the range is 0 to the larger of 1 and the current value. For
                // "2.5" that is 0 to 2.5; for "0.3" it is 0 to 1. Step defaults to 0.01.
                var slider = new Slider
                {
                    Minimum = s.Min ?? 0, Maximum = s.Max ?? Math.Max(1, current),
                    StepFrequency = s.Step ?? 0.01, Value = current,
                    IsEnabled = row.IsEditable, MinWidth = 120,
                };
                slider.ValueChanged += (_, e) =>
                    value.Text = CompanionRemoteSettings.NumberString(e.NewValue) + unit;
                // As with zoom, the value is sent only at the end of a drag or on a key release.
                slider.PointerCaptureLost += (_, _) => vm.SetRemoteNumber(s.Key, slider.Value);
                slider.KeyUp += (_, _) => vm.SetRemoteNumber(s.Key, slider.Value);
                grid.Children.Add(CompanionUi.Text(s.Label, 12));
                Grid.SetColumn(slider, 1);
                grid.Children.Add(slider);
                Grid.SetColumn(value, 2);
                grid.Children.Add(value);
                panel.Children.Add(grid);
                break;
            }
            case CompanionRemoteSettingKind.Text:
            {
                var box = new TextBox { Header = s.Label, Text = s.Value, IsEnabled = row.IsEditable };
                // Text is committed on focus loss or on Enter, and only when it differs from the
                // value the row was built with.
                box.LostFocus += (_, _) => { if (box.Text != s.Value) vm.SetRemote(s.Key, box.Text); };
                box.KeyDown += (_, e) =>
                {
                    if (e.Key == Windows.System.VirtualKey.Enter && box.Text != s.Value)
                        vm.SetRemote(s.Key, box.Text);
                };
                panel.Children.Add(box);
                break;
            }
            // Each option gets a checkbox. Its position in SelectedValues marks it checked, and
            // the option at position 0 is labelled Main.
            case CompanionRemoteSettingKind.MultiChoice:
                panel.Children.Add(CompanionUi.Text(s.Label, 12));
                foreach (var option in s.Options ?? Array.Empty<CompanionRemoteSettingOption>())
                {
                    var selectedIndex = row.SelectedValues.ToList().IndexOf(option.Value);
                    var label = selectedIndex == 0
                        ? option.Label + " (" + L10n.Get("Main") + ")" : option.Label;
                    var check = new CheckBox { Content = label, IsChecked = selectedIndex >= 0,
                        IsEnabled = row.IsEditable };
                    // ToggleMulti returns the new serialized selection, or null to refuse the
                    // change. On null, the checkbox reverts to the state it had when built.
                    check.Click += (_, _) =>
                    {
                        var serialized = CompanionPhoneViewModel.ToggleMulti(
                            s, option.Value, check.IsChecked == true);
                        if (serialized is null) check.IsChecked = selectedIndex >= 0;
                        else vm.SetRemote(s.Key, serialized);
                    };
                    panel.Children.Add(check);
                }
                break;
            // Actions are buttons that run the remote action by key, with no value attached.
            case CompanionRemoteSettingKind.Action:
                panel.Children.Add(CompanionUi.Btn(s.Label, () => vm.RunRemoteAction(s.Key),
                    enabled: row.IsEditable));
                break;
            // Any other kind is shown read-only as label and value.
            default:
                panel.Children.Add(CompanionUi.TwoColumn(
                    CompanionUi.Text(s.Label, 12), CompanionUi.Text(s.Value, 12, opacity: 0.7)));
                break;
        }
        if (row.Footnote.Length > 0)
            panel.Children.Add(CompanionUi.Caption(row.Footnote, 11, 0.7));
        return panel;
    }

    /// <summary>
    /// Shows the clip status for this camera and at most its first five clips. Durations use "0.#",
    /// so 12.34 shows as "12.3 s" and 12.0 as "12 s".
    /// </summary>
    private UIElement FilesBody(CompanionPhoneViewModel vm)
    {
        var clips = CompanionHub.Clips(Shell);
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(CompanionUi.Caption(clips.StatusText(_cameraId), 11, 0.85));
        foreach (var clip in clips.For(_cameraId).Take(5))
            panel.Children.Add(CompanionUi.TwoColumn(
                CompanionUi.Text(clip.FileName, 12),
                CompanionUi.Text($"{clip.DurationSeconds:0.#} s", 11, opacity: 0.7),
                new GridLength(1, GridUnitType.Star)));
        return panel;
    }

    /// <summary>
    /// Connection text is green when connected and red otherwise, with battery and charge text
    /// beside it.
    /// </summary>
    private UIElement StatusBody(CompanionPhoneViewModel vm)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(CompanionUi.TwoColumn(
            CompanionUi.Text(vm.ConnectionText, 12, bold: true,
                color: vm.IsConnected ? CompanionUi.Success : CompanionUi.Danger),
            CompanionUi.Wrap(new UIElement[]
            {
                CompanionUi.Text(vm.BatteryText, 12),
                CompanionUi.Text(vm.ChargeText, 12, opacity: 0.8),
            })));
        // The pressure note is added only when it is non-null and non-empty.
        if (vm.PressureNote is not null and { Length: > 0 })
            panel.Children.Add(CompanionUi.Caption(vm.PressureNote, 11, 0.9));
        panel.Children.Add(CompanionUi.Text(vm.AudioTitle, 12, bold: true));
        panel.Children.Add(CompanionUi.Caption(vm.AudioNote, 11, 0.7));
        return panel;
    }
}
