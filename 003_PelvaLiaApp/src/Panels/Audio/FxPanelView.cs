using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Audio;
using static PelvaLia.App.Panels.Audio.Kit;

namespace PelvaLia.App.Panels.Audio;

/// <summary>The processing-chain panel: the chain switch with its copy, a compact strip
/// of the effects, and the selected effect's on/off switch, copy, sliders and pickers.</summary>
internal sealed class FxPanelView : UserControl
{
    private readonly EffectChainViewModel _vm;
    private readonly Action _changed;
    private readonly Action? _goToGain;

    /// <summary>
    /// Builds the panel for the given effect chain.
    /// </summary>
    ///
    /// <param name="vm">The view model to bind.</param>
    /// <param name="changed">Called after any change.</param>
    /// <param name="goToGain">Jumps to the Gain tab.</param>
    public FxPanelView(EffectChainViewModel vm, Action changed, Action? goToGain = null)
    {
        _vm = vm;
        _changed = changed;
        _goToGain = goToGain;
        // Builds without calling the change callback, so constructing the panel is not reported as
        // a change.
        Build();
    }


    // ----- build -----

    private void Rebuild()
    {
        // Build replaces Content with a fresh tree, so any control from the previous build, and
        // its handlers, is discarded here.
        Build();
        // Runs after the rebuild, so the listener sees the panel already showing the new state.
        _changed();
    }

    private void Build()
    {
        var root = new StackPanel { Spacing = 10 };

        // Header: title and description, with the chain switch beside them.
        var title = new StackPanel { Spacing = 2 };
        title.Children.Add(Text(L10n.Get("Baseline FX"), 10, true, "InkTertiaryBrush"));
        title.Children.Add(Text(_vm.Target.Title, 20, true));
        title.Children.Add(Text(_vm.Target.Description, 11, false, "InkTertiaryBrush", wrap: true));

        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(title);
        var sw = new ToggleSwitch
        {
            IsOn = _vm.ChainOn,
            OnContent = _vm.ChainSwitchText,
            OffContent = _vm.ChainSwitchText,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Tip(sw, _vm.ChainSwitchTooltip);
        sw.Toggled += (_, _) =>
        {
            // Acts only when the switch disagrees with the view model, so a Toggled event that
            // leaves the chain state unchanged neither writes it nor rebuilds the panel.
            if (sw.IsOn != _vm.ChainOn)
            {
                _vm.SetChainOn(sw.IsOn);
                Rebuild();
            }
        };
        Grid.SetColumn(sw, 1);
        header.Children.Add(sw);
        root.Children.Add(header);

        // Effects set up while the chain is off get a warning card with a way to turn the
        // chain back on; otherwise a single status line.
        if (_vm.BypassedWithEffects)
        {
            var bypass = new StackPanel { Spacing = 4 };
            bypass.Children.Add(Text(_vm.BypassTitle, 13, true, "WarningBrush"));
            bypass.Children.Add(Text(_vm.BypassDetail, 11, false, "InkSecondaryBrush",
                wrap: true));
            // Turns the chain on unconditionally and rebuilds. Once BypassedWithEffects is false,
            // the next build shows the status line instead of this card.
            bypass.Children.Add(Pill(L10n.Get("Turn Chain On"), () =>
            {
                _vm.SetChainOn(true);
                Rebuild();
            }, L10n.Get("Switch the chain back on, so the effects below reach the mix."), "\uE7E8"));
            root.Children.Add(Card(bypass, "WarningBrush", "FieldBrush", 10, 8));
        }
        else
        {
            // A dot (green when the chain is on with effects configured, muted otherwise)
            // and the summary.
            var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The dot is green only when the chain is on and at least one effect is configured. A
            // chain that is on but empty stays muted.
            status.Children.Add(Text("●", 9, false,
                _vm.ChainOn && _vm.ConfiguredCount > 0 ? "SuccessBrush" : "InkTertiaryBrush"));
            status.Children.Add(Text(_vm.StatusLine, 12, false, "InkSecondaryBrush"));
            root.Children.Add(status);
        }

        // The automatic sound section, shown only alongside the FX column.
        if (_vm.ShowsSetItForMe && _vm.ShowsFxColumn)
        {
            var studio = _vm.Studio;
            // Without a studio the automatic section is left out, even when both flags ask for it.
            if (studio is not null)
            {
                root.Children.Add(new AutoSoundSection(
                    AutoBroadcastSoundController.For(studio), _vm,
                    e =>
                    {
                        // Open the effect unless it is already the open one.
                        if (_vm.OpenEffect != e)
                        {
                            _vm.ToggleOpen(e);
                        }
                        Rebuild();
                    },
                    _goToGain));
            }
        }

        // The strip: one compact chip per effect.
        var strip = new StackPanel { Spacing = 8 };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        heading.Children.Add(Text(L10n.Get("The chain"), 15, true));
        heading.Children.Add(Text(_vm.SectionStatus, 12, false, "InkTertiaryBrush"));
        strip.Children.Add(heading);

        var row = new WrapPanelLike();
        // Hover context mirrors the chain state: when the chain is OFF every chip's
        // tooltip is the short chip-row hint; when it's ON each chip carries its own
        // about-this-effect text.
        foreach (var info in EffectChainViewModel.Effects)
        {
            bool on = _vm.IsOn(info.Effect);
            bool selected = _vm.OpenEffect == info.Effect;

            // A filled or hollow dot before the label marks whether the effect is on.
            var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            chipRow.Children.Add(Text(on ? "●" : "○", 8, false,
                selected ? "PaneBrush" : "LinkBrush"));
            chipRow.Children.Add(Text(info.Chip, 10, true, selected ? "PaneBrush" : (on ? "LinkBrush" : "InkBrush")));
            var chip = new Button
            {
                Content = chipRow,
                Padding = new Thickness(9, 3, 9, 3),
                CornerRadius = new CornerRadius(11),
                Opacity = _vm.ChainOn ? 1 : 0.5,
                Background = B(selected ? "LinkBrush" : (on ? "ControlBrush" : "FieldBrush")),
                // Margin so the chips wrap with a gap instead of sitting flush against
                // each other.
                Margin = new Thickness(0, 0, 5, 5),
                BorderBrush = B(on ? "LinkBrush" : "SeparatorBrush"),
                BorderThickness = new Thickness(1),
            };
            // When the chain is off every chip shows the same row hint. When it is on each chip
            // shows its own explanation.
            Tip(chip, _vm.ChainOn ? info.Explanation : _vm.ChipRowTooltip);
            var effect = info.Effect;
            chip.Click += (_, _) => { _vm.ToggleOpen(effect); Rebuild(); };
            row.Children.Add(chip);
        }
        strip.Children.Add(row);

        // The detail card for the selected effect.
        if (_vm.OpenEffect is { } openEffect)
        {
            strip.Children.Add(Detail(openEffect));
        }
        else
        {
            strip.Children.Add(Text(L10n.Get("Click one to set it."), 11, false, "InkTertiaryBrush"));
        }

        root.Children.Add(Card(strip, "SeparatorBrush", "FieldBrush", 16, 10));

        Content = root;
    }

    private UIElement Detail(ChainEffect e)
    {
        var info = EffectChainViewModel.Info(e);

        var panel = new StackPanel { Spacing = 8 };

        // The enable switch, the title and a close button in one row.
        var titleRow = new Grid { ColumnSpacing = 8 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The switch has empty labels and no minimum width, so it stays narrow in the Auto column
        // beside the title.
        var onSwitch = new ToggleSwitch { IsOn = _vm.IsOn(e), OnContent = "", OffContent = "", MinWidth = 0 };
        onSwitch.Toggled += (_, _) =>
        {
            // The same guard as the chain switch: only a real change in the effect's state is
            // written and rebuilt.
            if (onSwitch.IsOn != _vm.IsOn(e))
            {
                _vm.SetOn(e, onSwitch.IsOn);
                Rebuild();
            }
        };
        var titleText = Text(info.Title, 12, true, "InkBrush");
        titleText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(titleText, 1);
        var close = new Button { Content = Icon("\uE711", 10, "InkBrush"), Padding = new Thickness(6), Background = null, BorderThickness = new Thickness(0) };
        close.Click += (_, _) => { _vm.ToggleOpen(e); Rebuild(); };
        Grid.SetColumn(close, 2);
        titleRow.Children.Add(onSwitch);
        titleRow.Children.Add(titleText);
        titleRow.Children.Add(close);
        panel.Children.Add(titleRow);
        panel.Children.Add(Text(info.Subtitle, 11, false, "InkTertiaryBrush"));
        panel.Children.Add(Text(info.Description, 11, false, "InkSecondaryBrush", wrap: true));

        // A note on when this effect is worth turning on.
        if (e == ChainEffect.EchoCancel)
        {
            panel.Children.Add(Text(L10n.Get("Recommended when the microphone can hear the speakers."), 11, false, "InkTertiaryBrush",
                wrap: true));
        }

        // The parameters: a slider with a live readout, or a picker for a choice.
        if (_vm.ShowsParameters(e))
        {
            foreach (var parameter in info.Parameters)
            {
                if (parameter.IsChoice)
                {
                    var combo = new ComboBox { MaxWidth = 150 };
                    foreach ((string label, _) in parameter.Choices)
                    {
                        combo.Items.Add(label);
                    }
                    // FindIndex returns -1 when the stored value matches no choice. Math.Max then
                    // falls back to the first item without writing that value back.
                    int current = (int)_vm.GetValue(parameter);
                    combo.SelectedIndex = Math.Max(0,
                        parameter.Choices.ToList().FindIndex(c => c.Value == current));
                    // The handler is attached after the initial selection is set, so building the
                    // picker never triggers a SetValue.
                    combo.SelectionChanged += (_, _) =>
                    {
                        // SelectedIndex is -1 when the selection is cleared. The value is then
                        // left alone, but the change callback still runs. The index maps into
                        // Choices because the items were added in the same order.
                        if (combo.SelectedIndex >= 0)
                        {
                            _vm.SetValue(parameter, parameter.Choices[combo.SelectedIndex].Value);
                        }
                        // The callback is reported without a Rebuild, which would replace the
                        // picker that is in use.
                        _changed();
                    };
                    var pickerRow = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                    };
                    pickerRow.Children.Add(Text(parameter.Label, 12, false, "InkBrush"));
                    pickerRow.Children.Add(combo);
                    panel.Children.Add(pickerRow);
                }
                else
                {
                    var param = parameter;
                    // A slider with a compact readout of its value.
                    panel.Children.Add(SliderRow(
                        parameter.Label,
                        parameter.Min, parameter.Max, parameter.Step,
                        _vm.GetValue(parameter),
                        v => MeterDisplay.CompactReadout(v, param.Unit),
                        v =>
                        {
                            _vm.SetValue(param, v);
                            // There is no Rebuild here either: replacing the tree on every value
                            // change would discard the slider while it is being dragged.
                            _changed();
                        },
                        null,
                        90));
                }
            }
        }

        // The de-esser's caption under its controls.
        if (e == ChainEffect.DeEsser && _vm.ShowsParameters(e))
        {
            panel.Children.Add(Text(_vm.DeEsserCaption, 11, false, "InkTertiaryBrush"));
        }

        return panel;
    }
}
