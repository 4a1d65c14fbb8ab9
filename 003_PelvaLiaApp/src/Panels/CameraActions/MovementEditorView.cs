/*
 * Renders a camera movement draft as a stack of labelled controls and keeps it in step with
 * MovementEditorViewModel by rebuilding the whole stack whenever the view model raises
 * PropertyChanged. Rebuilds are coalesced through Schedule, so a burst of changes costs one Build
 * on the next dispatcher turn. Each control writes straight back to a view model property, which
 * in turn leads to the next rebuild. Save and Close both call the close action supplied by the
 * owner, and Restore Default asks for confirmation in a dialog first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Ptz;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.CameraActions;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.CameraActions;

/// <summary>
/// The movement editor beside the actions list: the movement's name, one control per field its shape shows, what
/// it adds up to, and Save / Restore Default / Close. Every edit goes to the draft; Save writes it to the library.
/// </summary>
public sealed class MovementEditorView : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly MovementEditorViewModel _vm;
    private readonly Action _close;
    /// <summary>
    /// Cleared and refilled by every Build; the scroll viewer around it is created once in the
    /// constructor.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(10) };
    /// <summary>
    /// True while a rebuild is queued but has not yet run, so further changes in the same turn
    /// queue nothing extra.
    /// </summary>
    private bool _scheduled;

    public MovementEditorView(ShellViewModel shell, MovementEditorViewModel vm, Action close)
    {
        _shell = shell;
        _vm = vm;
        _close = close;
        Content = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Slider drags change the draft many times a second; one rebuild per dispatcher turn.
        _vm.PropertyChanged += (_, _) => Schedule();
        Build();
    }

    private void Schedule()
    {
        // Without a DispatcherQueue nothing is queued and the flag stays false.
        if (_scheduled || DispatcherQueue is null) return;
        _scheduled = true;
        // The flag is cleared before Build runs, so a change raised during or after Build queues
        // exactly one more rebuild.
        DispatcherQueue.TryEnqueue(() => { _scheduled = false; Build(); });
    }

    private void Build()
    {
        _body.Children.Clear();
        _body.Children.Add(PtzUi.Row(6, PtzUi.Text(_vm.ShapeName, 13, bold: true), PtzUi.Text(_vm.Summary, 11, opacity: 0.7)));

        var name = new TextBox { Text = _vm.Name, PlaceholderText = MovementEditorViewModel.NamePlaceholder };
        // The name is committed on LostFocus rather than on every keystroke. Otherwise each key
        // would trigger a rebuild that replaces the box being typed in.
        name.LostFocus += (_, _) => _vm.Name = name.Text;
        _body.Children.Add(name);

        foreach (var field in _vm.Fields) _body.Children.Add(Field(field));

        _body.Children.Add(PtzUi.Caption(_vm.TakesAbout));
        if (_vm.CapabilityNote is { } note) _body.Children.Add(PtzUi.Caption(note.Note, 11, 0.9));
        if (_vm.IsLocked) _body.Children.Add(PtzUi.Caption(L10n.Get("Part of the Movie Pack."), 11, 0.9));

        // Save is enabled only for a draft that is both unlocked and changed, and it closes the
        // editor straight after saving.
        var save = PtzUi.Pill(L10n.Get("Save"), () => { _vm.Save(); _close(); }, enabled: !_vm.IsLocked && _vm.IsDirty,
            background: PtzUi.TryRes("ActionBrush"));
        var buttons = PtzUi.Row(6, save);
        if (_vm.CanRestoreDefault)
            buttons.Children.Add(PtzUi.Pill(L10n.Get("Restore Default"), () => _ = RestoreAsync()));
        buttons.Children.Add(PtzUi.Pill(L10n.Get("Close"), _close));
        _body.Children.Add(buttons);
    }

    /// <summary>One field's control, labelled, with its hint as the tooltip.</summary>
    private UIElement Field(EditorField f)
    {
        // The view model's Fields list decides which rows appear. Speed becomes either a slider or
        // a slowest-speed toggle depending on ShowsSpeedSlider. Start and end presets pair an
        // on/off toggle with a slot picker. Nullable choices list null first and show it as
        // LeaveAlone. Any field not matched here shows its hint as a caption.
        UIElement control = f.Field switch
        {
            MovementField.Speed => _vm.ShowsSpeedSlider
                ? Slider(MovementEditorViewModel.MinSpeed, MovementEditorViewModel.MaxSpeed, 0.01, _vm.Speed, v => _vm.Speed = v, () => _vm.SpeedText)
                : Toggle(_vm.SlowestSpeed, v => _vm.SlowestSpeed = v),
            MovementField.Seconds => Slider(MovementEditorViewModel.MinSeconds, MovementEditorViewModel.MaxSeconds, 0.5, _vm.Seconds, v => _vm.Seconds = v, () => _vm.SecondsText),
            MovementField.PreRollSeconds => Slider(0, MovementEditorViewModel.MaxPreRoll, 0.5, _vm.PreRollSeconds, v => _vm.PreRollSeconds = v, () => $"{_vm.PreRollSeconds:0.0} s"),
            MovementField.DwellSeconds => Slider(0, MovementEditorViewModel.MaxDwell, 0.5, _vm.DwellSeconds, v => _vm.DwellSeconds = v, () => $"{_vm.DwellSeconds:0.0} s"),
            MovementField.DollyStrength => Slider(1, 4, 0.1, _vm.DollyStrength, v => _vm.DollyStrength = v, () => _vm.DollyStrengthText),
            MovementField.PunchAmount => Slider(MovementEditorViewModel.MinPunch, MovementEditorViewModel.MaxPunch, 0.1, _vm.PunchAmount, v => _vm.PunchAmount = v, () => _vm.PunchAmountText),
            MovementField.PunchSeconds => Slider(MovementEditorViewModel.MinPunchTime, MovementEditorViewModel.MaxPunchTime, 0.1, _vm.PunchSeconds, v => _vm.PunchSeconds = v, () => $"{_vm.PunchSeconds:0.0} s"),
            MovementField.TargetPreset => Preset(_vm.TargetPreset, v => _vm.TargetPreset = v),
            MovementField.FromPreset => Preset(_vm.FromPreset, v => _vm.FromPreset = v),
            MovementField.ToPreset => Preset(_vm.ToPreset, v => _vm.ToPreset = v),
            MovementField.StartPreset => PtzUi.Row(6, Toggle(_vm.SendsToStartFirst, v => _vm.SendsToStartFirst = v),
                Preset(_vm.StartPreset, v => _vm.StartPreset = v)),
            MovementField.EndPreset => PtzUi.Row(6, Toggle(_vm.ParksAtEnd, v => _vm.ParksAtEnd = v),
                Preset(_vm.EndPreset, v => _vm.EndPreset = v)),
            MovementField.Axis => Choice(MovementEditorViewModel.Axes, _vm.Axis, a => a.DisplayName(), a => _vm.Axis = a),
            MovementField.Direction => Choice(new[] { true, false }, _vm.PositiveDirection,
                p => p ? _vm.DirectionNames.Positive : _vm.DirectionNames.Negative, p => _vm.PositiveDirection = p),
            MovementField.Returns => Toggle(_vm.Returns, v => _vm.Returns = v, _vm.CanReturn),
            MovementField.FocusMode => Choice(new MovementFocusMode?[] { null, MovementFocusMode.Auto, MovementFocusMode.Hold }, _vm.Focus,
                m => m?.DisplayName() ?? MovementEditorViewModel.LeaveAlone, m => _vm.Focus = m),
            MovementField.WhiteBalance => Choice(new MovementWhiteBalanceMode?[] { null, MovementWhiteBalanceMode.Auto, MovementWhiteBalanceMode.Lock }, _vm.WhiteBalance,
                m => m?.DisplayName() ?? MovementEditorViewModel.LeaveAlone, m => _vm.WhiteBalance = m),
            MovementField.Exposure => Toggle(_vm.AutoExposure, v => _vm.AutoExposure = v),
            MovementField.DollyMode => Choice(Enum.GetValues<DollyZoomMode>(), _vm.DollyMode, m => L10n.Get(m.ToString()), m => _vm.DollyMode = m),
            MovementField.DollyDirection => Choice(Enum.GetValues<DollyZoomDirection>(), _vm.DollyDirection, d => L10n.Get(d.ToString()), d => _vm.DollyDirection = d),
            MovementField.RunsWith => Choice(new MovementRunsWith?[] { null, MovementRunsWith.Motor, MovementRunsWith.Digital }, _vm.RunsWith,
                m => m?.DisplayName() ?? MovementEditorViewModel.LeaveAlone, m => _vm.RunsWith = m),
            _ => PtzUi.Caption(f.Hint),
        };
        var row = new StackPanel { Spacing = 2 };
        row.Children.Add(PtzUi.Text(f.Label, 11, bold: true));
        row.Children.Add(control);
        // The tooltip sits on the whole row, so hovering either the label or the control shows the
        // hint.
        ToolTipService.SetToolTip(row, f.Hint);
        return row;
    }

    /// <summary>
    /// The label is empty because Field adds its own label above. The readout is a function so that
    /// it can follow the current value.
    /// </summary>
    private static UIElement Slider(double min, double max, double step, double value, Action<double> set, Func<string> text)
        => PtzUi.SliderRow("", min, max, step, value, text, set);

    private static ToggleSwitch Toggle(bool value, Action<bool> set, bool enabled = true)
    {
        // The Toggled handler is attached after IsOn is set, so building the switch does not write
        // back to the view model.
        var t = new ToggleSwitch { IsOn = value, IsEnabled = enabled, OnContent = "", OffContent = "" };
        t.Toggled += (_, _) => set(t.IsOn);
        return t;
    }

    /// <summary>A preset slot picker within the slots this movement may use.</summary>
    private UIElement Preset(int value, Action<int> set)
    {
        // Slots run from MinSlot to this view model's MaxPresetSlot. The tooltip shows the caption
        // for the value present when the box was built.
        var box = new NumberBox
        {
            Minimum = MovementEditorViewModel.MinSlot,
            Maximum = _vm.MaxPresetSlot,
            Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            MinWidth = 110,
        };
        ToolTipService.SetToolTip(box, _vm.PresetCaption(value));
        // NaN, which arrives when the box is cleared, is ignored. Other values are truncated by
        // the int cast, so 3.7 becomes 3.
        box.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) set((int)e.NewValue); };
        return box;
    }

    private static ComboBox Choice<T>(IReadOnlyList<T> items, T selected, Func<T, string> name, Action<T> set)
    {
        var box = new ComboBox { MinWidth = 140 };
        foreach (var item in items) box.Items.Add(new ComboBoxItem { Content = name(item), Tag = item });
        // A selected value not in the list gives -1 from IndexOf, so the first item is selected
        // instead.
        box.SelectedIndex = Math.Max(0, items.ToList().IndexOf(selected));
        // The handler is attached after the initial selection, so setting SelectedIndex does not
        // write back. An index of -1 is ignored.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) set(items[box.SelectedIndex]); };
        return box;
    }

    private async System.Threading.Tasks.Task RestoreAsync()
    {
        // A ContentDialog needs a XamlRoot, so without one the method returns and nothing is
        // restored.
        if (XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = MovementEditorViewModel.RestoreTitle,
            Content = MovementEditorViewModel.RestoreMessage,
            PrimaryButtonText = L10n.Get("Restore"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // Cancel is the default button, and only the primary Restore choice calls RestoreDefault.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) _vm.RestoreDefault();
    }
}
