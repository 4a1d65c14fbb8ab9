/*
 * Builds the creator panel cards: camera hits, camera and background effects, text behind the
 * presenter, voice effects, and a camera placement summary. Each card reads and writes a view
 * model, folds into its Signature the view-model values that change which controls it shows, and
 * lays those controls out in Build. Handlers that change the set of controls or a lit state call
 * Rebuild. Slider, color and text handlers only write the value back to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.ViewModels.Creators;

namespace PelvaLia.App.Panels.Creators;

/// <summary>
/// Shows a Punch In pill with its shortcut and the current camera name, plus one toggle tile per
/// entry in CreatorEffectsViewModel.Hits.
/// </summary>
internal sealed class HitsCard : SignatureCard
{
    private readonly CreatorEffectsViewModel _vm;
    public HitsCard(CreatorEffectsViewModel vm)
    {
        this._vm = vm;
    }

    /// <summary>
    /// The on/off flags are joined in Hits order. With three hits and only the second on, the
    /// joined text is "False,True,False", so flipping any single hit changes the hash.
    /// </summary>
    protected override int Signature()
    {
        return HashCode.Combine(_vm.SourceId, _vm.HitsSummary, string.Join(",", from h in CreatorEffectsViewModel.Hits
        select _vm.IsHitOn(h.Item3)));
    }

    protected override UIElement Build()
    {
        Microsoft.UI.Xaml.Controls.StackPanel stackPanel = PelvaLia.App.Panels.Overlays.Kit.VStack(8d, System.Array.Empty<Microsoft.UI.Xaml.UIElement>());
        // Starts empty and later shows the message PunchIn returns. A null result becomes an empty
        // string, which clears the previous message.
        Microsoft.UI.Xaml.Controls.TextBlock note = PelvaLia.App.Panels.Overlays.Kit.Caption("", 11d, 0.7);
        stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.HStack(8d, PelvaLia.App.Panels.Sports.SportsUi.Pill(PelvaLia.Core.Localization.L10n.Get("Punch In"), delegate
        {
            note.Text = _vm.PunchIn() ?? "";
        }, lit: true, PelvaLia.Core.Localization.L10n.Get("Punch In on the camera chosen above, the live camera unless you pick another · ⌃⌥P. Press again while held to bring it back early."), true), PelvaLia.App.Panels.Overlays.Kit.Mono((!_vm.SourceId.HasValue) ? "⌃⌥P" : ("⌃⌥P · " + _vm.CameraName), 10d, 0.8)));
        stackPanel.Children.Add(note);
        PelvaLia.App.Panels.Overlays.WrapFlow wrapFlow = PelvaLia.App.Panels.Sports.SportsUi.Flow(System.Array.Empty<Microsoft.UI.Xaml.UIElement>());
        // Each Hits tuple holds a title and help text, which are localized, an icon, and a kind,
        // which is passed to IsHitOn and Hit.
        foreach (var (title, icon, kind, help) in CreatorEffectsViewModel.Hits)
        {
            wrapFlow.Children.Add(CreatorsUi.Tile(PelvaLia.Core.Localization.L10n.Get(title), icon, _vm.IsHitOn(kind), PelvaLia.Core.Localization.L10n.Get(help), delegate
            {
                _vm.Hit(kind);
                // Rebuild redraws the tiles so their lit state matches IsHitOn after the hit
                // changes.
                Rebuild();
            }));
        }
        stackPanel.Children.Add(wrapFlow);
        return stackPanel;
    }
}
/// <summary>
/// Lists the background modes, the extra controls for the chosen mode, and two groups of look
/// tiles, with an optional settings panel for one look.
/// </summary>
internal sealed class CameraEffectsCard : SignatureCard
{
    private readonly CreatorEffectsViewModel _vm;

    /// <summary>
    /// Asked afresh on every Signature and Build call. When it returns false, the Bokeh, Color Pop
    /// and Edge sliders are left out.
    /// </summary>
    private readonly Func<bool> _full;

    /// <summary>
    /// The look whose settings panel is shown below the groups, or null when no panel is open.
    /// </summary>
    private CreatorLook? _open;
    public CameraEffectsCard(CreatorEffectsViewModel vm, Func<bool> full)
    {
        this._vm = vm;
        this._full = full;
    }

    protected override int Signature()
    {
        // _full() is part of the hash, so switching between full and compact layout changes the
        // signature.
        return HashCode.Combine(_vm.SourceId, _vm.Background, _vm.EffectsSummary, _open, _full());
    }

    protected override UIElement Build()
    {
        Microsoft.UI.Xaml.Controls.StackPanel stackPanel = PelvaLia.App.Panels.Overlays.Kit.VStack(8d, System.Array.Empty<Microsoft.UI.Xaml.UIElement>());
        // Without a camera the card shows only this hint, because every control below acts on the
        // selected camera.
        if (!_vm.SourceId.HasValue)
        {
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.Caption(PelvaLia.Core.Localization.L10n.Get("Add a camera first — camera effects run on a camera."), 11d, 0.7));
            return stackPanel;
        }

        // The combo offers every CreatorBackgroundMode value in declaration order, labelled
        // through CreatorEffectsViewModel.Title.
        CreatorBackgroundMode[] values = Enum.GetValues<CreatorBackgroundMode>();
        stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.Row(PelvaLia.Core.Localization.L10n.Get("Background"), PelvaLia.App.Panels.Overlays.Kit.Combo(values, _vm.Background, CreatorEffectsViewModel.Title, delegate(CreatorBackgroundMode m)
        {
            _vm.Background = m;
            Rebuild();
        }, 150d), 90d));
        stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.Caption(PelvaLia.Core.Localization.L10n.Get("Works on the person the camera sees — no green screen needed."), 10d, 0.7));
        // Adds controls only for the modes listed here; any other mode gets no extra row. Color,
        // Gradient and Image controls always appear, while the Bokeh and Color Pop sliders appear
        // only in full layout.
        switch (_vm.Background)
        {
            case CreatorBackgroundMode.Bokeh:
                if (_full())
                {
                    // Blur runs from 0.05 to 1.0 in steps of 0.01, shown as a percentage.
                    stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Blur"), 0.05, 1.0, 0.01, _vm.BokehStrength, delegate(double v)
                    {
                        _vm.BokehStrength = v;
                    }, CreatorsUi.Percent));
                }
                break;
            case CreatorBackgroundMode.ColorPop:
                if (_full())
                {
                    // Room color saturation is capped at 0.6, so this slider ranges from 0 to 0.6.
                    stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Room color"), 0.0, 0.6, 0.01, _vm.ColorPopSaturation, delegate(double v)
                    {
                        _vm.ColorPopSaturation = v;
                    }, CreatorsUi.Percent));
                }
                break;
            case CreatorBackgroundMode.Color:
                stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.ColorField(PelvaLia.Core.Localization.L10n.Get("Color"), _vm.BackgroundColorHex, delegate(string h)
                {
                    _vm.BackgroundColorHex = h;
                }));
                break;
            case CreatorBackgroundMode.Gradient:
                stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.ColorField(PelvaLia.Core.Localization.L10n.Get("Top"), _vm.GradientTopHex, delegate(string h)
                {
                    _vm.GradientTopHex = h;
                }));
                stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.ColorField(PelvaLia.Core.Localization.L10n.Get("Bottom"), _vm.GradientBottomHex, delegate(string h)
                {
                    _vm.GradientBottomHex = h;
                }));
                break;
            case CreatorBackgroundMode.Image:
                stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.HStack(8d, PelvaLia.App.Panels.Overlays.Kit.TextButton(PelvaLia.Core.Localization.L10n.Get("Choose Picture…"), async delegate
                {
                    string text = await PelvaLia.App.Panels.Overlays.Kit.PickFile(PelvaLia.App.Panels.Overlays.Kit.ImageTypes);
                    // A null path means the picker was dismissed, and the current image and layout
                    // are kept.
                    if (text != null)
                    {
                        _vm.BackgroundImagePath = text;
                        Rebuild();
                    }
                }), PelvaLia.App.Panels.Overlays.Kit.Caption((_vm.BackgroundImagePath != null) ? PelvaLia.App.Panels.Overlays.Kit.FileName(_vm.BackgroundImagePath) : PelvaLia.Core.Localization.L10n.Get("None chosen"))));
                break;
        }

        // The Edge slider needs both an active spec and full layout.
        if (_vm.Spec.IsActive && _full())
        {
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Edge"), 0.0, 1.0, 0.01, _vm.EdgeSoftness, delegate(double v)
            {
                _vm.EdgeSoftness = v;
            }, CreatorsUi.Percent));
        }

        stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.Divider());
        Group(stackPanel, PelvaLia.Core.Localization.L10n.Get("Around You"), PelvaLia.Core.Localization.L10n.Get("These find the person and change the room or the edge around them — no green screen needed."), CreatorEffectsViewModel.AroundYou);
        Group(stackPanel, PelvaLia.Core.Localization.L10n.Get("Whole Picture"), PelvaLia.Core.Localization.L10n.Get("These change the entire picture, person and room alike."), CreatorEffectsViewModel.WholePicture);
        // The open look's settings panel goes last, after both groups.
        if (_open.HasValue)
        {
            CreatorLook value = _open.Value;
            stackPanel.Children.Add(LookSettings(value));
        }

        return stackPanel;
    }

    /// <summary>
    /// Adds a bold title, a help caption and a wrapping row of tiles for the given looks. A left
    /// click turns a look on or off, and a right click shows or hides its settings.
    /// </summary>
    private void Group(Microsoft.UI.Xaml.Controls.StackPanel root, string title, string help, IReadOnlyList<CreatorLook> looks)
    {
        root.Children.Add(PelvaLia.App.Panels.Overlays.Kit.Label(title, 12.0, bold: true));
        root.Children.Add(PelvaLia.App.Panels.Overlays.Kit.Caption(help, 10.0, 0.7));
        PelvaLia.App.Panels.Overlays.WrapFlow wrapFlow = PelvaLia.App.Panels.Sports.SportsUi.Flow(System.Array.Empty<Microsoft.UI.Xaml.UIElement>());
        foreach (CreatorLook look in looks)
        {
            Microsoft.UI.Xaml.Controls.Button obj = CreatorsUi.Tile(CreatorEffectsViewModel.Title(look), "\ue790", _vm.IsOn(look), PelvaLia.Core.Localization.L10n.Get("Turn %@ on or off on this camera — right-click for its settings", CreatorEffectsViewModel.Title(look)), delegate
            {
                _vm.SetLook(look, !_vm.IsOn(look));
                // If the look is now on, its settings open. If it was just turned off and was the
                // open one, the panel closes; otherwise another look's open panel stays. Example:
                // with A open, turning B on opens B, and turning B off while A is open leaves A.
                _open = (_vm.IsOn(look) ? look : ((_open != look) ? _open : null));
                Rebuild();
            });
            obj.RightTapped += delegate
            {
                // Right-clicking the open look closes its panel, and right-clicking any other look
                // switches the panel to it.
                _open = ((_open != look) ? look : null);
                Rebuild();
            };
            wrapFlow.Children.Add(obj);
        }
        root.Children.Add(wrapFlow);
    }

    /// <summary>
    /// Builds a tile with a title, an On Air toggle, an Amount slider, one color field per ColorsOf
    /// entry, and a Motion Cycle slider for animated looks.
    /// </summary>
    private UIElement LookSettings(CreatorLook look)
    {
        Microsoft.UI.Xaml.Controls.StackPanel stackPanel = PelvaLia.App.Panels.Overlays.Kit.VStack(6d, PelvaLia.App.Panels.Overlays.Kit.HStack(8d, PelvaLia.App.Panels.Overlays.Kit.Label(CreatorEffectsViewModel.Title(look), 12.0, bold: true), PelvaLia.App.Panels.Overlays.Kit.Toggle(PelvaLia.Core.Localization.L10n.Get("On Air"), _vm.IsOn(look), delegate(bool on)
        {
            // Unlike a tile click, this toggle leaves _open alone, so the panel stays open after
            // the look is turned off here.
            _vm.SetLook(look, on);
            Rebuild();
        })));
        // The Amount slider's limits depend on the look and come from CreatorLookInfo.AmountRange.
        var (min, max) = CreatorLookInfo.AmountRange(look);
        stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Amount"), min, max, 0.01, _vm.Amount(look), delegate(double v)
        {
            _vm.SetAmount(look, v);
        }, CreatorsUi.Percent));
        // Each color entry pairs a label to localize with the key used to read and write that
        // color in the view model.
        foreach (var (label, key) in CreatorEffectsViewModel.ColorsOf(look))
        {
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.ColorField(PelvaLia.Core.Localization.L10n.Get(label), _vm.Color(key), delegate(string h)
            {
                _vm.SetColor(key, h);
            }));
        }

        if (CreatorLookInfo.IsAnimated(look))
        {
            // LookCycleSeconds takes no look, so every animated look shows and edits the same
            // value, from 2 to 60 seconds in whole steps.
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Motion Cycle"), 2.0, 60.0, 1.0, _vm.LookCycleSeconds, delegate(double v)
            {
                _vm.LookCycleSeconds = v;
            }, (double v) => $"{v:0} s"));
        }

        return PelvaLia.App.Panels.Sports.SportsUi.Tile(stackPanel);
    }
}
/// <summary>
/// Edits a title that is drawn between the room and the person, plus its height, size and color
/// once it is on air.
/// </summary>
internal sealed class TextBehindCard : SignatureCard
{
    private readonly CreatorEffectsViewModel _vm;
    public TextBehindCard(CreatorEffectsViewModel vm)
    {
        this._vm = vm;
    }

    protected override int Signature()
    {
        // The title text is not hashed, and its handler does not call Rebuild, so typing only
        // updates the view model.
        return HashCode.Combine(_vm.SourceId, _vm.BehindTextOn);
    }

    protected override UIElement Build()
    {
        Microsoft.UI.Xaml.Controls.StackPanel stackPanel = PelvaLia.App.Panels.Overlays.Kit.VStack(8d, System.Array.Empty<Microsoft.UI.Xaml.UIElement>());
        if (!_vm.SourceId.HasValue)
        {
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.Caption(PelvaLia.Core.Localization.L10n.Get("Add a camera first — Text Behind You runs on a camera."), 11d, 0.7));
            return stackPanel;
        }

        Microsoft.UI.Xaml.Controls.TextBox textBox = PelvaLia.App.Panels.Overlays.Kit.Field(PelvaLia.Core.Localization.L10n.Get("Title"), _vm.BehindText, delegate(string t)
        {
            _vm.BehindText = t;
        }, 180.0, multiline: true);
        // Overrides whatever minimum height Field gave the multiline box, letting it shrink to its
        // content.
        textBox.MinHeight = 0.0;
        stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.HStack(8d, textBox, PelvaLia.App.Panels.Overlays.Kit.Toggle(PelvaLia.Core.Localization.L10n.Get("On Air"), _vm.BehindTextOn, delegate(bool on)
        {
            _vm.BehindTextOn = on;
            Rebuild();
        }, PelvaLia.Core.Localization.L10n.Get("Show a title between the room and the person, so they stand in front of it"))));
        stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.Caption(PelvaLia.Core.Localization.L10n.Get("Enter starts a second line; two lines at most."), 10d, 0.7));
        // The height, size and color controls appear only while the title is on air, and the
        // toggle's Rebuild adds or removes them.
        if (_vm.BehindTextOn)
        {
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Height"), 0.0, 1.0, 0.01, _vm.BehindTextPosition, delegate(double v)
            {
                _vm.BehindTextPosition = v;
            }, CreatorsUi.Percent));
            // Size ranges from 0.03 to 0.5 and is shown as a percentage.
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Size"), 0.03, 0.5, 0.01, _vm.BehindTextSize, delegate(double v)
            {
                _vm.BehindTextSize = v;
            }, CreatorsUi.Percent));
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.ColorField(PelvaLia.Core.Localization.L10n.Get("Color"), _vm.BehindTextColorHex, delegate(string h)
            {
                _vm.BehindTextColorHex = h;
            }));
        }

        return stackPanel;
    }
}
/// <summary>
/// Shows one tile per voice effect, a Strength slider, and an Echo Delay slider for effects that
/// use an echo.
/// </summary>
internal sealed class VoiceEffectsCard : SignatureCard
{
    private readonly CreatorEffectsViewModel _vm;
    public VoiceEffectsCard(CreatorEffectsViewModel vm)
    {
        this._vm = vm;
    }

    protected override int Signature()
    {
        // Only the selected effect is hashed, so changing strength or echo delay does not alter
        // the signature.
        return (int)_vm.Voice;
    }

    protected override UIElement Build()
    {
        Microsoft.UI.Xaml.Controls.StackPanel stackPanel = PelvaLia.App.Panels.Overlays.Kit.VStack(8d, System.Array.Empty<Microsoft.UI.Xaml.UIElement>());
        PelvaLia.App.Panels.Overlays.WrapFlow wrapFlow = PelvaLia.App.Panels.Sports.SportsUi.Flow(System.Array.Empty<Microsoft.UI.Xaml.UIElement>());
        foreach (VoiceEffect item in VoiceEffectInfo.Effects)
        {
            // A tile is lit only when its effect equals the current Voice, and the help text comes
            // from the view model for each effect.
            wrapFlow.Children.Add(CreatorsUi.Tile(VoiceEffectInfo.Title(item), VoiceEffectInfo.Glyph(item), _vm.Voice == item, _vm.VoiceHelp(item), delegate
            {
                // PressVoice decides the resulting Voice, and Rebuild then relights the tiles and
                // shows or hides the echo slider.
                _vm.PressVoice(item);
                Rebuild();
            }));
        }
        stackPanel.Children.Add(wrapFlow);
        stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Strength"), 0.0, 1.0, 0.01, _vm.VoiceStrength, delegate(double v)
        {
            _vm.VoiceStrength = v;
        }, CreatorsUi.Percent));
        // The echo slider is shown only when VoiceEffectInfo.UsesEchoDelay returns true for the
        // current effect.
        if (VoiceEffectInfo.UsesEchoDelay(_vm.Voice))
        {
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.SliderRow(PelvaLia.Core.Localization.L10n.Get("Echo Delay"), 0.05, 1.5, 0.01, _vm.VoiceEchoSeconds, delegate(double v)
            {
                _vm.VoiceEchoSeconds = v;
            }, (double v) => $"{v:0.00} sec"));
        }

        return stackPanel;
    }
}
/// <summary>
/// Lists each camera's label with its placement cue, or "Not on the plan", and adds a pill that
/// opens the placement window.
/// </summary>
internal sealed class PlacementCard : SignatureCard
{
    private readonly CameraPlacementViewModel _vm;
    public PlacementCard(CameraPlacementViewModel vm)
    {
        this._vm = vm;
    }

    protected override int Signature()
    {
        // A camera without a placement adds an empty string, so two cameras where only the second
        // is placed join as "|" plus the second cue, and a change in count also changes the hash.
        return HashCode.Combine(_vm.Cameras.Count, string.Join("|", from c in _vm.Cameras
        select (c.Placement is { } placement) ? _vm.Cue(placement) : ""));
    }

    protected override UIElement Build()
    {
        Microsoft.UI.Xaml.Controls.StackPanel stackPanel = PelvaLia.App.Panels.Overlays.Kit.VStack(6d, System.Array.Empty<Microsoft.UI.Xaml.UIElement>());
        foreach (PlacedCamera camera in _vm.Cameras)
        {
            stackPanel.Children.Add(PelvaLia.App.Panels.Overlays.Kit.HStack(8d, PelvaLia.App.Panels.Overlays.Kit.Label(camera.Label, 11d, bold: true), PelvaLia.App.Panels.Overlays.Kit.Caption((camera.Placement is { } placement) ? _vm.Cue(placement) : PelvaLia.Core.Localization.L10n.Get("Not on the plan"))));
        }

        stackPanel.Children.Add(PelvaLia.App.Panels.Sports.SportsUi.Pill(PelvaLia.Core.Localization.L10n.Get("Camera Placement…"), delegate
        {
            // The ?. call does nothing when no window hook is registered, and the pill's last
            // argument passes whether one is set.
            CameraPlacementHub.OpenWindow?.Invoke();
        }, lit: true, PelvaLia.Core.Localization.L10n.Get("Place the cameras and the presenter on a floor plan · ⇧⌘K"), CameraPlacementHub.OpenWindow != null));
        return stackPanel;
    }
}
