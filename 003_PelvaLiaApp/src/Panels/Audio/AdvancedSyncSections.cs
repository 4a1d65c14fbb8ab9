/*
 * Builds two audio settings cards from view models: a picture-and-sound card whose rows are
 * rebuilt when its toggle flips, and a fixed card of meter and loudness sliders. Every control
 * starts from a view-model value and writes changes straight back through a setter lambda. The
 * view model's HoldLine and ShowsFineTune decide which extra sync rows appear.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Audio;
using Windows.Foundation;
using static PelvaLia.App.Panels.Audio.Kit;

namespace PelvaLia.App.Panels.Audio;

/// <summary>Picture/sound alignment controls for stream-time sync.</summary>
public static class StreamSyncSection
{
    /// <summary>
    /// The card is created once around the same body panel, so each rebuild swaps only the rows
    /// inside it while the heading stays put.
    /// </summary>
    public static UIElement Build(StreamSyncViewModel vm)
    {
        var body = new StackPanel { Spacing = 8 };

        // Clears, then re-adds rows from the current view-model state; without the Clear each
        // toggle would append a duplicate set. Only the toggle calls it again, so slider moves
        // update the view model without redrawing.
        void Rebuild()
        {
            body.Children.Clear();
            // Enabled is set before rebuilding, so HoldLine and ShowsFineTune are read after the
            // change and the extra rows appear or vanish at once.
            body.Children.Add(ToggleRow(L10n.Get("Line up cameras and sound"), vm.Enabled,
                on => { vm.Enabled = on; Rebuild(); },
                L10n.Get("While streaming, every camera is held back to match the slowest one and the sound is delayed by the same amount, so viewers see and hear the same moment. The stream runs that much behind live; the camera tiles stay live.")));
            if (vm.HoldLine is { } hold)
                body.Children.Add(Text(hold, 11, false, "InkSecondaryBrush", 1, true));
            if (!vm.ShowsFineTune) return;

            body.Children.Add(SliderRow(L10n.Get("Hold back at most"), 0.1, 3.0, 0.1, vm.MaxHoldSeconds,
                v => L10n.Get("%.1f sec", v), v => vm.MaxHoldSeconds = v, null, 140));
            body.Children.Add(Text(L10n.Get("A camera later than this is shown as late as it is rather than holding the whole stream back further."),
                                    11, false, "InkTertiaryBrush", 1, true));
            // The format signs every value, zero included: 20 shows as +20 ms, -30 as -30 ms and 0
            // as +0 ms.
            body.Children.Add(SliderRow(L10n.Get("Sound fine-tune"), -200, 500, 10, vm.SoundOffsetMs,
                v => v.ToString("+0;-0;+0", CultureInfo.InvariantCulture) + " ms", v => vm.SoundOffsetMs = v, null, 140));
            body.Children.Add(Text(L10n.Get("If lips still look early or late on the stream, move the sound later (+) or earlier (−). Covers the part of a camera's delay PelvaLia can't measure, such as an NDI camera's own encoding."),
                                    11, false, "InkTertiaryBrush", 1, true));
        }

        Rebuild();
        return Card(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Text(L10n.Get("Picture and Sound"), 14, true),
                body,
            },
        });
    }
}

/// <summary>Advanced audio meter timing and loudness targets.</summary>
public static class AdvancedAudioSection
{
    /// <summary>
    /// Built once with no rebuild step. Labels that cast with (int) truncate, which matches the
    /// whole-number steps of those sliders; a target of -23 shows as -23 LUFS.
    /// </summary>
    public static UIElement Build(AudioAdvancedViewModel vm)
    {
        return Card(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Text(L10n.Get("Advanced Audio"), 14, true),
                SliderRow(L10n.Get("No Audio Warning"), 1, 120, 1, vm.NoAudioWarningSeconds,
                    v => $"{(int)v} s", v => vm.NoAudioWarningSeconds = v,
                    L10n.Get("How long the studio waits before saying NO AUDIO."), 150),
                SliderRow(L10n.Get("Peak Hold"), 0, 10, 0.1, vm.PeakHoldSeconds,
                    v => $"{v:0.0} s", v => vm.PeakHoldSeconds = v, null, 150),
                SliderRow(L10n.Get("Peak Fall"), 1, 100, 1, vm.PeakFallDbPerSecond,
                    v => $"{(int)v} dB/s", v => vm.PeakFallDbPerSecond = v, null, 150),
                SliderRow(L10n.Get("Loudness Target"), -30, -6, 1, vm.LoudnessTargetLufs,
                    v => $"{(int)v} LUFS", v => vm.LoudnessTargetLufs = v, null, 150),
                SliderRow(L10n.Get("Loudness Tolerance"), 0.5, 6, 0.5, vm.LoudnessToleranceLu,
                    v => $"{v:0.0} LU", v => vm.LoudnessToleranceLu = v, null, 150),
                SliderRow(L10n.Get("Low Output Warning"), -60, -6, 1, vm.LowOutputWarningDb,
                    v => $"{(int)v} dB", v => vm.LowOutputWarningDb = v, null, 150),
                SliderRow(L10n.Get("Low Loudness Warning"), 1, 20, 1, vm.LowLoudnessWarningLu,
                    v => $"{(int)v} LU", v => vm.LowLoudnessWarningLu = v, null, 150),
            },
        });
    }
}
