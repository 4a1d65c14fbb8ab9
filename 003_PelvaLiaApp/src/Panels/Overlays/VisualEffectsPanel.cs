/*
 * Builds the editing panel for one VisualEffects value, sending every change through the caller's
 * edit callback as a mutation of the effects object. A local Build clears and refills one
 * StackPanel. It runs again after edits that change which rows or labels appear (rotation, the key
 * switch, Reset All, key mode, transparency, replacement image) and whenever the shell's control
 * level changes. Full level adds Reset All, Invert, the colour-correction sliders, key fade,
 * background blur and edge masking. Every row takes its starting value from fx at the moment it is
 * built.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>
/// A source's visual effects: flips, rotation, the background key and the colour-correction sliders.
/// </summary>
internal static class VisualEffectsPanel
{
    public static UIElement Build(VisualEffects fx,
        Action<Action<VisualEffects>> edit,
        ShellViewModel shell)
    {
        // This one host is kept across rebuilds, and only its children are replaced.
        var host = new StackPanel { Spacing = 8 };

        // The control level decides which rows show, so the panel is rebuilt whenever it changes.
        void Build()
        {
            host.Children.Clear();
            // This is evaluated again on each rebuild, so a level change alters which rows appear.
            var advanced = shell.Level.IsVisible(ControlLevel.Full);

            // Flips, rotation and the key switch are the everyday gestures, wherever you are.
            var quick = new WrapFlow { HorizontalSpacing = 8, VerticalSpacing = 6 };
            // Flips do not rebuild, because no other row depends on them.
            quick.Children.Add(Kit.Check(L10n.Get("H-Flip"), fx.ReflectHorizontal, v => edit(f => f.ReflectHorizontal = v)));
            quick.Children.Add(Kit.Check(L10n.Get("V-Flip"), fx.ReflectVertical, v => edit(f => f.ReflectVertical = v)));
            var rotateButton = new Button
            {
                Content = Kit.HStack(4,
                    Kit.Glyph("\uE7AD", 12),
                    Kit.Label(EffectsEditing.RotationText(fx), 12, opacity: 1)),
                Padding = new Thickness(8, 3, 8, 3)
            };
            ToolTipService.SetToolTip(rotateButton, L10n.Get("Rotate 90°"));
            rotateButton.Click += (_, _) =>
            {
                // Rotate90 is passed directly as the mutation.
                edit(EffectsEditing.Rotate90);
                Build();
            };
            quick.Children.Add(rotateButton);
            quick.Children.Add(Kit.Check(L10n.Get("Background Key"), fx.GreenScreenEnabled, v =>
            {
                edit(f => f.GreenScreenEnabled = v);
                Build();
            }));
            if (advanced)
                quick.Children.Add(Kit.TextButton(L10n.Get("Reset All"), () =>
                {
                    edit(f => f.ResetAll());
                    Build();
                }, tip: L10n.Get("Reset all visual effects")));
            host.Children.Add(quick);

            // The key's options only exist when the key is on.
            if (fx.GreenScreenEnabled)
                host.Children.Add(KeyOptions(fx, edit, advanced, Build));

            if (!advanced)
                return; // everything below is the advanced colour correction

            var invert = Kit.Check(EffectsEditing.InvertLabel, fx.Invert, v => edit(f => f.Invert = v));
            ToolTipService.SetToolTip(invert, EffectsEditing.InvertHelp);
            host.Children.Add(invert);

            foreach (var spec in EffectsEditing.Sliders)
            {
                var row = spec;
                host.Children.Add(Kit.SliderRow(row.Label, row.Min, row.Max, 0.01, row.Get(fx),
                    v => edit(f => row.Set(f, v)), row.Format));
            }
        }
        Build();

        // A sub-level can change under an open panel; rebuild on it.
        shell.Level.Changed += Build;
        host.Unloaded += (_, _) => shell.Level.Changed -= Build;

        return host;
    }

    /// <summary>
    /// Full mirrors the panel's advanced flag. Rebuild is the panel's Build, rerun when an option
    /// changes the rows shown.
    /// </summary>
    private static UIElement KeyOptions(VisualEffects fx, Action<Action<VisualEffects>> edit, bool full, Action rebuild)
    {
        var stack = Kit.VStack(6);
        var modes = EffectsEditing.KeyModes;
        var mode = fx.EffectiveGreenScreenKeyMode;
        stack.Children.Add(Kit.Row(EffectsEditing.KeyTypeLabel,
            Kit.Combo(modes.Select(m => m.Key).ToList(),
                modes.Any(m => m.Key == mode) ? mode : "green",
                m => modes.First(x => x.Key == m).Label,
                m =>
                {
                    edit(f => EffectsEditing.SetKeyMode(f, m));
                    rebuild();
                })));
        if (mode == "custom")
        {
            // Opens the colour window, with its eyedropper, to pick the exact shade to remove.
            var pick = Kit.ColorField(L10n.Get("Color"), fx.GreenScreenKeyColor ?? "#FFFFFF",
                hex => edit(f => f.GreenScreenKeyColor = hex));
            ToolTipService.SetToolTip(pick,
                L10n.Get("Choose the exact color to remove. The color window includes an eyedropper."));
            stack.Children.Add(pick);
        }
        if (full)
            stack.Children.Add(Kit.SliderRow(L10n.Get("Fade"), 0, 1, 0.01, fx.GreenScreenFadeLevel,
                v => edit(f => f.GreenScreenFadeLevel = v), v => $"{(int)(v * 100)}%"));
        stack.Children.Add(Kit.Toggle(L10n.Get("Show the layer underneath"),
            fx.GreenScreenTransparent,
            v =>
            {
                edit(f => f.GreenScreenTransparent = v);
                // A rebuild swaps the explanatory caption for the replacement-image row, or back.
                rebuild();
            },
            L10n.Get("Key the background out to transparent instead of replacing it, so whatever sits below this source in the scene shows through.")));
        if (fx.GreenScreenTransparent)
        {
            stack.Children.Add(Kit.Caption(L10n.Get("Whatever is below this source in the scene shows through the keyed-out area. Put a camera above a wide shot or a slide to float a presenter over it. With nothing underneath, the keyed area is black."), 11, 0.7));
        }
        else
        {
            // The label is empty when no image is set. Otherwise it shows the path reduced by
            // Kit.FileName.
            var replacement = Kit.HStack(8, Kit.Label(string.IsNullOrEmpty(fx.GreenScreenReplacementImagePath) ? "" : Kit.FileName(fx.GreenScreenReplacementImagePath), 11, opacity: 0.8));
            replacement.Children.Add(Kit.TextButton(L10n.Get("Choose..."), async () =>
            {
                var picked = await Kit.PickFile(Kit.ImageTypes);
                // A null result, meaning the pick was cancelled, leaves the effects untouched.
                if (picked is not null)
                {
                    edit(f =>
                    {
                        f.GreenScreenReplacementImagePath = picked;
                        // The bookmark is cleared together with each path change, so it never
                        // outlives the path it went with.
                        f.GreenScreenReplacementBookmark = null;
                    });
                    rebuild();
                }
            }, tip: L10n.Get("Choose replacement background image")));
            // Clear appears only when there is a path to clear.
            if (!string.IsNullOrEmpty(fx.GreenScreenReplacementImagePath))
                replacement.Children.Add(Kit.TextButton(L10n.Get("Clear"), () =>
                {
                    edit(f =>
                    {
                        f.GreenScreenReplacementImagePath = null;
                        f.GreenScreenReplacementBookmark = null;
                    });
                    rebuild();
                }, tip: L10n.Get("Clear replacement background image")));
            stack.Children.Add(replacement);
        }
        if (full)
        {
            // Blur and edge masking appear only at full level and edit without a rebuild.
            stack.Children.Add(Kit.Toggle(L10n.Get("Blur BG"), fx.GreenScreenBlurBackground,
                v => edit(f => f.GreenScreenBlurBackground = v)));
            stack.Children.Add(Kit.Toggle(L10n.Get("Mask Edges"), fx.GreenScreenMaskEdges,
                v => edit(f => f.GreenScreenMaskEdges = v)));
        }
        return stack;
    }
}
