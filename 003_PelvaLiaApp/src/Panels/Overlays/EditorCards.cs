/*
 * Builds the WinUI controls for the overlay editor's Position, Transition, Blend Mode and Effects
 * cards, and each control writes its changes straight back into the OverlayEditorViewModel, mostly
 * through vm.EditEffects. Transition and Effects each own a StackPanel and a local Build closure
 * that clears and refills it from the current view-model state. Edits that change which controls
 * should appear call Build again. Effects passes its Build to GreenScreen as rebuild and also
 * embeds Blend. Many advanced controls appear only when the shell's control level makes Full
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>The overlay editor's cards: Position, Transition, Blend Mode and Effects (with the green-screen group).</summary>
internal static class EditorCards
{
    /// <summary>
    /// The thumbnail callback renders vm.Effective at 160 by 90, and beforeDrag is handed through
    /// to the canvas unchanged.
    /// </summary>
    public static UIElement Position(OverlayEditorViewModel vm, System.Action? beforeDrag = null) =>
        new PositionCanvasView(vm, () => OverlayThumb.Build(vm.Effective, 160, 90), beforeDrag);

    public static UIElement Transition(OverlayEditorViewModel vm)
    {
        StackPanel host = new() { Spacing = 8 };
        void Build()
        {
            host.Children.Clear();
            // Choosing a transition calls Build again so the duration slider appears or disappears
            // to match ShowsTransitionDuration for the new choice.
            host.Children.Add(Kit.Row(L10n.Get("Transition"), Kit.Combo(vm.Transitions, vm.Transition,
                OverlayPresentation.TransitionName, t => { vm.Transition = t; Build(); }, 195)));
            if (vm.ShowsTransitionDuration)
            {
                // The slider has no label, runs from 0.1 to 5.0 in steps of 0.1, and shows one
                // decimal with a seconds suffix, so 2.5 displays as "2.5s".
                host.Children.Add(Kit.SliderRow("", 0.1, 5.0, 0.1, vm.TransitionDuration,
                    v => vm.TransitionDuration = v, v => $"{v:0.0}s"));
            }
        }
        Build();
        return host;
    }

    public static UIElement Blend(OverlayEditorViewModel vm)
    {
        // The list flattens every blend group into one combo. A null BlendMode shows as the enum
        // default, and picking Normal stores null, so Normal and unset are kept as the same state.
        ComboBox combo = Kit.Combo(
            EffectsEditing.BlendGroups.SelectMany(g => g).ToList(),
            vm.BlendMode ?? default,
            EffectsEditing.BlendName,
            m => vm.BlendMode = m == LayerBlendMode.Normal ? null : m,
            190);
        ToolTipService.SetToolTip(combo, L10n.Get("How this overlay mixes with the layers beneath it"));
        return Kit.Row(L10n.Get("Blend Mode"), combo);
    }

    public static UIElement Effects(OverlayEditorViewModel vm, ShellViewModel shell)
    {
        StackPanel host = new() { Spacing = 8 };
        void Build()
        {
            host.Children.Clear();
            // fx is read once per Build, so every control shows a snapshot taken at that moment.
            // Edits that change displayed text or layout must call Build to refresh it.
            VisualEffects fx = vm.Overlay.VisualEffects;

            WrapFlow toggles = new() { HorizontalSpacing = 8, VerticalSpacing = 6 };
            // The flip checkboxes do not rebuild because no other control here depends on them.
            toggles.Children.Add(Kit.Check(L10n.Get("H-Flip"), fx.ReflectHorizontal, v => vm.EditEffects(f => f.ReflectHorizontal = v)));
            toggles.Children.Add(Kit.Check(L10n.Get("V-Flip"), fx.ReflectVertical, v => vm.EditEffects(f => f.ReflectVertical = v)));
            Button rotateBtn = new()
            {
                Content = Kit.HStack(4, Kit.Glyph("\uE7AD", 12), Kit.Label(EffectsEditing.RotationText(fx), 12)),
                Padding = new Thickness(8, 3, 8, 3),
            };
            ToolTipService.SetToolTip(rotateBtn, L10n.Get("Rotate 90°"));
            // Rotating rebuilds because the button's own text comes from RotationText(fx) and
            // would otherwise stay stale.
            rotateBtn.Click += (_, _) => { vm.EditEffects(EffectsEditing.Rotate90); Build(); };
            toggles.Children.Add(rotateBtn);
            // Toggling green screen rebuilds so the GreenScreen group below is added or removed.
            toggles.Children.Add(Kit.Check(L10n.Get("Masking / Green Screen"), fx.GreenScreenEnabled,
                v => { vm.EditEffects(f => f.GreenScreenEnabled = v); Build(); }));
            if (shell.Level.IsVisible(ControlLevel.Full))
            {
                Button resetBtn = Kit.TextButton(L10n.Get("Reset All"),
                    () => { vm.EditEffects(f => f.ResetAll()); Build(); }, false, L10n.Get("Reset all visual effects"));
                toggles.Children.Add(resetBtn);
            }
            host.Children.Add(toggles);

            if (fx.GreenScreenEnabled)
            {
                host.Children.Add(GreenScreen(vm, shell, fx, Build));
            }

            host.Children.Add(Blend(vm));

            if (shell.Level.IsVisible(ControlLevel.Full))
            {
                CheckBox invertCheck = Kit.Check(EffectsEditing.InvertLabel, fx.Invert, v => vm.EditEffects(f => f.Invert = v));
                ToolTipService.SetToolTip(invertCheck, EffectsEditing.InvertHelp);
                host.Children.Add(invertCheck);
            }
            if (shell.Level.IsVisible(ControlLevel.Full))
            {
                // Each slider uses a step of 0.01 between the spec's bounds, and the setter calls
                // the per-spec Set inside EditEffects.
                foreach (EffectSlider spec in EffectsEditing.Sliders)
                {
                    host.Children.Add(Kit.SliderRow(L10n.Get(spec.Label), spec.Min, spec.Max, 0.01,
                        spec.Get(fx), v => vm.EditEffects(f => spec.Set(f, v)), spec.Format));
                }
            }
        }
        Build();
        return host;
    }

    /// <summary>
    /// The green-screen group: key type, custom key color, fade, transparency and replacement image,
    /// plus the advanced processing options. The enable checkbox itself lives in `Effects`.
    /// </summary>
    private static UIElement GreenScreen(OverlayEditorViewModel vm, ShellViewModel shell, VisualEffects fx, System.Action rebuild)
    {
        StackPanel col = Kit.VStack(6);

        IReadOnlyList<(string Value, string Label)> modes = EffectsEditing.KeyModes;
        // If the effective key mode is not one of KeyModes, the combo falls back to showing
        // "green", while mode itself keeps the raw value for the custom check below.
        string mode = fx.EffectiveGreenScreenKeyMode;
        col.Children.Add(Kit.Row(
            EffectsEditing.KeyTypeLabel,
            Kit.Combo(modes.Select(m => m.Value).ToList(),
                modes.Any(m => m.Value == mode) ? mode : "green",
                value => modes.First(x => x.Value == value).Label,
                value =>
                {
                    // A new key type rebuilds so the custom color field appears only for "custom".
                    vm.EditEffects(f => EffectsEditing.SetKeyMode(f, value));
                    rebuild();
                }),
            0));
        if (mode == "custom")
        {
            // With no stored key color the field starts at "#FFFFFF". Picking a color does not
            // rebuild.
            StackPanel color = Kit.ColorField(L10n.Get("Color"), fx.GreenScreenKeyColor ?? "#FFFFFF",
                hex => vm.EditEffects(f => f.GreenScreenKeyColor = hex), false);
            ToolTipService.SetToolTip(color, L10n.Get("Choose the exact color to remove. The color window includes an eyedropper."));
            col.Children.Add(color);
        }
        if (shell.Level.IsVisible(ControlLevel.Full))
        {
            // Fade runs from 0 to 1 and displays as a truncated percent, so 0.567 shows as "56%".
            col.Children.Add(Kit.SliderRow(L10n.Get("Fade"), 0, 1, 0.01, fx.GreenScreenFadeLevel,
                v => vm.EditEffects(f => f.GreenScreenFadeLevel = v), v => $"{(int)(v * 100)}%"));
        }
        // This toggle rebuilds to swap between the transparency caption and the replacement-image
        // row.
        col.Children.Add(Kit.Toggle(L10n.Get("Show the layer underneath"), fx.GreenScreenTransparent,
            v => { vm.EditEffects(f => f.GreenScreenTransparent = v); rebuild(); },
            L10n.Get("Key the background out to transparent instead of replacing it, so whatever sits below this source in the scene shows through.")));

        if (fx.GreenScreenTransparent)
        {
            col.Children.Add(Kit.Caption(L10n.Get("Whatever sits below this layer shows through the removed color.")));
        }
        else
        {
            StackPanel imageRow = Kit.HStack(8,
                Kit.Label(string.IsNullOrEmpty(fx.GreenScreenReplacementImagePath) ? "" : Kit.FileName(fx.GreenScreenReplacementImagePath), 11, false, 0.8));
            imageRow.Children.Add(Kit.TextButton(L10n.Get("Choose..."), async () =>
            {
                // A cancelled pick yields null and changes nothing. A chosen path also clears the
                // stored bookmark so the old bookmark is not kept with the new path.
                if (await Kit.PickFile(Kit.ImageTypes) is { } path)
                {
                    vm.EditEffects(f => { f.GreenScreenReplacementImagePath = path; f.GreenScreenReplacementBookmark = null; });
                    rebuild();
                }
            }, false, L10n.Get("Choose replacement background image")));
            if (!string.IsNullOrEmpty(fx.GreenScreenReplacementImagePath))
            {
                // Clear appears only when a path is set, and it empties both the path and the
                // bookmark before rebuilding.
                imageRow.Children.Add(Kit.TextButton(L10n.Get("Clear"),
                    () => { vm.EditEffects(f => { f.GreenScreenReplacementImagePath = null; f.GreenScreenReplacementBookmark = null; }); rebuild(); },
                    false, L10n.Get("Clear replacement background image")));
            }
            col.Children.Add(imageRow);
        }

        // These advanced toggles are Full-level only and do not rebuild, since nothing else here
        // reads them.
        if (shell.Level.IsVisible(ControlLevel.Full))
        {
            col.Children.Add(Kit.Toggle(L10n.Get("Blur BG"), fx.GreenScreenBlurBackground,
                v => vm.EditEffects(f => f.GreenScreenBlurBackground = v)));
            col.Children.Add(Kit.Toggle(L10n.Get("Mask Edges"), fx.GreenScreenMaskEdges,
                v => vm.EditEffects(f => f.GreenScreenMaskEdges = v)));
        }

        return col;
    }
}
