/*
 * Renders a brand view model's sections as a vertical stack of widgets and rebuilds the whole
 * stack whenever the view model reports a change to Sections or StatusNote. Render maps each
 * control kind to a widget whose user actions call back into that control's own delegates, such as
 * Set, Invoke, Press or Plus. Polling runs between Loaded and Unloaded, using the studio's PTZ
 * clock when one exists and a new SystemPtzClock otherwise.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>The brand tab, rendered from its view model's sections.</summary>
public sealed class BrandPanelView : UserControl
{
    private readonly BrandPanelViewModel _vm;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Build clears and refills this stack; it is the control's only content.
    /// </summary>
    private readonly StackPanel _root = new() { Spacing = 6 };

    public BrandPanelView(ShellViewModel shell, BrandPanelViewModel vm)
    {
        _shell = shell;
        _vm = vm;
        Content = _root;

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(BrandPanelViewModel.Sections)
                or nameof(BrandPanelViewModel.StatusNote))
            {
                // The rebuild is queued on this control's dispatcher rather than run inside the
                // event; with no queue the change is dropped.
                DispatcherQueue?.TryEnqueue(Build);
            }
        };
        // Poll only while the tab is on screen.
        Loaded += (_, _) => vm.StartPolling(shell.Studio.Ptz?.Clock ?? new SystemPtzClock());
        Unloaded += (_, _) => vm.StopPolling();

        // An initial build gives the panel content before any property change arrives.
        Build();
    }

    private void Build()
    {
        // Each rebuild discards every previous element and creates fresh ones from the view
        // model's current state.
        _root.Children.Clear();
        _root.Children.Add(PtzUi.Text(_vm.Title, 12, bold: true, opacity: 0.8));

        if (_vm.StatusNote.Length > 0)
        {
            _root.Children.Add(PtzUi.Text(_vm.StatusNote, 10,
                foreground: PtzUi.TryRes("WarningBrush")));
        }

        // Dividers go only between rendered sections: sections A (empty), B and C give B, divider,
        // C, with none before B.
        var first = true;
        foreach (var section in _vm.Sections)
        {
            if (section.IsEmpty)
            {
                continue;
            }
            if (!first)
            {
                _root.Children.Add(PtzUi.Divider());
            }
            first = false;

            // A section with an empty title gets no heading, only its controls.
            if (section.Title.Length > 0)
            {
                _root.Children.Add(PtzUi.Text(section.Title, 11, bold: true, opacity: 0.8));
            }

            // Hidden controls are filtered here, separately from section.IsEmpty, which alone
            // decides whether the section and its divider appear.
            foreach (var control in section.Controls.Where(c => c.Visible))
            {
                _root.Children.Add(Render(control));
            }
        }
    }

    /// <summary>Toggles, pickers and steppers get their label beside the control,
    /// so they line up column for column.</summary>
    private UIElement Render(BrandControl control) => control switch
    {
        BrandToggle t => LabelRow(t.Label,
            Enabled(PtzUi.Switch(t.IsOn, t.Set), t.Enabled)),

        BrandPicker p => LabelRow(p.Label, Picker(p)),

        BrandSlider s => PtzUi.SliderRow(s.Label, s.Min, s.Max, s.Step,
            s.Value, () => s.ValueText, s.Set),

        BrandButton b => PtzUi.Pill(b.Label,
            async () =>
            {
                // Without a Confirm the action runs at once; with one, only a false answer from
                // the dialog cancels it.
                if (b.Confirm is { } c && await PtzUi.ConfirmAsync(
                        XamlRoot, c.Title, c.Message, c.ConfirmLabel,
                        destructive: c.Destructive) is false)
                {
                    return;
                }
                b.Invoke();
            },
            enabled: b.Enabled,
            glyph: b.Glyph.Length > 0 ? b.Glyph : null),

        BrandHold h => PtzUi.HoldButton(PtzUi.Text(h.Label, 11, bold: true), 72, 26,
            h.Press, h.Release),

        BrandStepper s => LabelRow(s.Label,
            PtzUi.Row(6,
                PtzUi.Pill("−", s.Minus),
                StepperValue(s.ValueText),
                PtzUi.Pill("+", s.Plus))),

        BrandReadout r => new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(90) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
            Children =
            {
                PtzUi.Text(r.Label, opacity: 0.7),
                InColumn(PtzUi.Text(r.Value, bold: true), 1),
            },
        },

        BrandNote n => PtzUi.Caption(n.Text, 10, n.IsWarning ? 1.0 : 0.7),

        _ => new Border(),
    };

    /// <summary>
    /// Sets IsEnabled and returns the same switch so it can be used inline in the switch
    /// expression.
    /// </summary>
    private static ToggleSwitch Enabled(ToggleSwitch toggle, bool enabled)
    {
        toggle.IsEnabled = enabled;
        return toggle;
    }

    /// <summary>
    /// The 52 minimum width keeps the plus pill from shifting as the value text gets shorter or
    /// longer.
    /// </summary>
    private static TextBlock StepperValue(string text)
    {
        var value = PtzUi.Text(text, bold: true);
        value.MinWidth = 52;
        value.TextAlignment = TextAlignment.Center;
        value.VerticalAlignment = VerticalAlignment.Center;
        return value;
    }

    /// <summary>
    /// Returns the element after setting its grid column, so it can sit inside a collection
    /// initializer.
    /// </summary>
    private static T InColumn<T>(T element, int column) where T : FrameworkElement
    {
        Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// The label takes a fixed 110 column and the control the rest, left aligned so it keeps its
    /// own width.
    /// </summary>
    private static UIElement LabelRow(string label, UIElement control)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        row.Children.Add(PtzUi.Text(label, opacity: 0.7));
        if (control is FrameworkElement f)
        {
            f.HorizontalAlignment = HorizontalAlignment.Left;
        }
        Grid.SetColumn(control as FrameworkElement ?? new Border(), 1);
        row.Children.Add(control);
        return row;
    }

    private ComboBox Picker(BrandPicker p)
    {
        var box = new ComboBox { MinWidth = 130 };
        // The Unknown entry sits at index 0, so option i appears at index i + 1.
        box.Items.Add(p.Unknown);
        foreach (var o in p.Options)
        {
            box.Items.Add(o.Label);
        }
        // Selected null gives -1, which shows Unknown; Selected equal to the third option's id
        // gives 2, so index 3; an id not among the options also gives -1.
        var selectedIndex = p.Selected is null
            ? -1
            : p.Options.ToList().FindIndex(o => o.Id == p.Selected);
        box.SelectedIndex = selectedIndex + 1;   // item 0 is the fallback
        // The handler is attached after the initial selection, so setting SelectedIndex above does
        // not call Set.
        box.SelectionChanged += (_, _) =>
        {
            var i = box.SelectedIndex - 1;
            // Choosing Unknown gives i = -1 and is ignored, and picking the option already
            // selected does not call Set again.
            if (i >= 0 && i < p.Options.Count && p.Options[i].Id != p.Selected)
            {
                p.Set(p.Options[i].Id);
            }
        };
        return box;
    }
}
