/*
 * Builds the settings panel for a ConcertModeEditor and redraws it from the editor's current
 * values whenever a setting that changes the layout is edited. Build creates one StackPanel, and
 * its local Rebuild clears and refills that panel. Each control writes its value straight back to
 * the editor. The Concert Mode, Faster When the Song Lifts and Transitions Follow the Tempo
 * toggles and the Typical Shot box also call Rebuild, so dependent rows appear, disappear or get
 * new slider bounds; the other controls only store their value.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using static PelvaLia.App.Panels.AutoSwitcher.AutoKit;

namespace PelvaLia.App.Panels.AutoSwitcher;

public static class ConcertModeSection
{
    /// <summary>
    /// Rebuild replaces the children in place, so the returned root stays the same object that the
    /// caller holds.
    /// </summary>
    public static UIElement Build(ConcertModeEditor c)
    {
        var root = new StackPanel { Spacing = 8 };

        // Callbacks that call Rebuild throw away the whole control tree, including the control
        // that raised the event, and then draw a new one.
        void Rebuild()
        {
            root.Children.Clear();
            root.Children.Add(ToggleRow(L10n.Get("Concert Mode"), c.Enabled, on => { c.Enabled = on; Rebuild(); },
                L10n.Get("Switch cameras to the beat of the music during worship songs. Assign cameras to groups: A = Lead Singer, B = Players and Backing Singers, C = Wide, D = Audience.")));
            // When the mode is off, only the Concert Mode toggle is shown; turning it on rebuilds
            // with every row.
            if (!c.Enabled) return;

            // --- Tempo ---
            var typical = new ComboBox();
            foreach (var n in ConcertModeEditor.TypicalShots)
                typical.Items.Add(ConcertModeEditor.BeatsLabel(n));
            // A TypicalShot not found in TypicalShots gives an IndexOf of -1, which is clamped to
            // the first entry; that entry is only displayed and is not written to c until the user
            // picks one.
            typical.SelectedIndex = Math.Max(0, Array.IndexOf(ConcertModeEditor.TypicalShots, c.TypicalShot));
            typical.SelectionChanged += (_, _) =>
            {
                // A negative index means nothing is selected, so it is skipped rather than used to
                // index TypicalShots.
                if (typical.SelectedIndex >= 0)
                {
                    c.TypicalShot = ConcertModeEditor.TypicalShots[typical.SelectedIndex];
                    // Rebuild is needed because TypicalShot sets the bounds of both shot-length
                    // sliders below.
                    Rebuild();
                }
            };
            var typicalRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            typicalRow.Children.Add(Text(L10n.Get("Typical Shot"), 12, false, "InkBrush"));
            typicalRow.Children.Add(typical);
            root.Children.Add(typicalRow);
            root.Children.Add(ToggleRow(L10n.Get("Vary Shot Length"), c.VaryShotLength, on => c.VaryShotLength = on,
                L10n.Get("Each shot holds a different number of beats around the typical length, the way a live director cuts. Off cuts every shot at exactly the typical length.")));
            root.Children.Add(ToggleRow(L10n.Get("Cut in Pairs of Beats"), c.PairBeats, on => c.PairBeats = on,
                L10n.Get("Shots of two or more beats hold an even number of them, so the cuts keep landing on the same beat of the bar, counted from where the singer comes in.")));
            // TypicalShot is the upper bound here and the lower bound of the next slider; for
            // example, a TypicalShot of 8 gives Shortest 1–8 and Longest 8–64. Math.Max keeps that
            // bound at least 1.
            root.Children.Add(SliderRow(L10n.Get("Shortest Shot: %lld beats", c.ShortestShot),
                1, Math.Max(1, c.TypicalShot), 1, c.ShortestShot, v => ((int)v).ToString(), v => c.ShortestShot = (int)v));
            root.Children.Add(SliderRow(L10n.Get("Longest Shot: %lld beats", c.LongestShot),
                Math.Max(1, c.TypicalShot), 64, 1, c.LongestShot, v => ((int)v).ToString(), v => c.LongestShot = (int)v,
                L10n.Get("No shot is shorter or longer than these. The longest shot also cuts a song whose beat cannot be heard.")));
            root.Children.Add(ToggleRow(L10n.Get("Faster When the Song Lifts"), c.FasterWhenSongLifts,
                on => { c.FasterWhenSongLifts = on; Rebuild(); }));
            // The two scale sliders exist only while the toggle above is on, since that toggle
            // rebuilds the panel.
            if (c.FasterWhenSongLifts)
            {
                root.Children.Add(SliderRow(L10n.Get("Mid-Energy Shots"),
                    0.3, 1, 0.05, c.MidEnergyScale, v => ConcertModeEditor.ScaleLabel(v), v => c.MidEnergyScale = v,
                    null, 140));
                root.Children.Add(SliderRow(L10n.Get("High-Energy Shots"),
                    0.3, 1, 0.05, c.HighEnergyScale, v => ConcertModeEditor.ScaleLabel(v), v => c.HighEnergyScale = v,
                    L10n.Get("Shots get shorter as the band gets louder than the quiet parts of the same song."), 140));
            }
            root.Children.Add(ToggleRow(L10n.Get("Hold Through Builds"), c.HoldThroughBuilds, on => c.HoldThroughBuilds = on,
                L10n.Get("Keep the shot while the band swells or drops instead of cutting in the middle of it.")));

            root.Children.Add(SliderRow(L10n.Get("Cut Ahead of the Beat: %lld frames", c.CutAheadFrames),
                0, 10, 1, c.CutAheadFrames, v => ((int)v).ToString(), v => c.CutAheadFrames = (int)v,
                L10n.Get("The new picture is already up as the beat lands. Professional cuts lead the beat by two to three frames.")));
            root.Children.Add(ToggleRow(L10n.Get("Transitions Follow the Tempo"), c.TempoTransitions,
                on => { c.TempoTransitions = on; Rebuild(); },
                L10n.Get("Songs at or above the tempo get hard cuts. Slower songs dissolve between cameras, longer the slower the song, up to the longest dissolve at 40 BPM. Off uses the scene's own transition.")));
            // The three dissolve sliders follow the same rule, shown only while tempo transitions
            // are on.
            if (c.TempoTransitions)
            {
                root.Children.Add(SliderRow(c.DissolveBelowLabel,
                    40, 160, 2, c.DissolveBelowBpm, v => ((int)v).ToString(), v => c.DissolveBelowBpm = v));
                root.Children.Add(SliderRow(c.ShortestDissolveLabel,
                    0.5, 5.0, 0.5, c.ShortestDissolve, v => v.ToString("0.0"), v => c.ShortestDissolve = v));
                root.Children.Add(SliderRow(c.LongestDissolveLabel,
                    0.5, 5.0, 0.5, c.LongestDissolve, v => v.ToString("0.0"), v => c.LongestDissolve = v));
            }
            root.Children.Add(SliderRow(c.ReturnToWideLabel,
                0, 12, 1, c.ReturnToWideAfter, v => ((int)v).ToString(), v => c.ReturnToWideAfter = (int)v));
            root.Children.Add(SliderRow(c.AvoidRepeatLabel,
                0, 6, 1, c.AvoidRepeatFor, v => ((int)v).ToString(), v => c.AvoidRepeatFor = (int)v));
            // Values of 1.0 or less display as Off. Higher values show "×" and one decimal in the
            // invariant culture, so 1.5 reads ×1.5 with a dot in every locale.
            root.Children.Add(SliderRow(L10n.Get("Open Phrases on the Wide or Lead"),
                1.0, 3.0, 0.1, c.PhraseStartBias, v => v <= 1.0 ? L10n.Get("Off") : "×" + v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), v => c.PhraseStartBias = v,
                L10n.Get("When the singer comes back in, favor the wide shot or the lead singer.")));
            root.Children.Add(SliderRow(L10n.Get("Beat Sensitivity"),
                0.1, 1.0, 0.01, c.BeatSensitivity, v => L10n.Get("%lld%", (int)Math.Round(v * 100)), v => c.BeatSensitivity = v));
            root.Children.Add(ToggleRow(L10n.Get("Switch on Phrase Boundaries"), c.PhraseBoundaries, on => c.PhraseBoundaries = on,
                L10n.Get("Also switch when the singer takes a breath between musical phrases.")));

            // --- Lead mic ---
            var mic = new ComboBox();
            for (int i = 0; i < ConcertModeEditor.LeadMicChannels.Length; i++)
                mic.Items.Add(L10n.Get(ConcertModeEditor.LeadMicChannels[i].Item2));
            // The lookup matches on the channel value Item1, while Item2 is the label passed
            // through L10n. An unknown channel shows the first entry without changing c.
            mic.SelectedIndex = Math.Max(0, Array.FindIndex(ConcertModeEditor.LeadMicChannels, m => m.Item1 == c.LeadMicChannel));
            mic.SelectionChanged += (_, _) =>
            {
                // No Rebuild is needed here, because no other row depends on the lead mic channel.
                if (mic.SelectedIndex >= 0) c.LeadMicChannel = ConcertModeEditor.LeadMicChannels[mic.SelectedIndex].Item1;
            };
            var micRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            micRow.Children.Add(Text(L10n.Get("Lead Mic Channel"), 12, false, "InkBrush"));
            micRow.Children.Add(mic);
            root.Children.Add(micRow);
            root.Children.Add(Text(L10n.Get("Which audio channel carries the lead/solo singer's microphone."), 11, false, "InkTertiaryBrush", wrap: true));
        }

        // Fills the panel once before it is returned; later fills happen only from the callbacks.
        Rebuild();
        return root;
    }
}
