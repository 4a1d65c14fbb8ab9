using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>How a level splits across the three colours: green up to 0.60,
/// amber from 0.60 to 0.85, red above. The three parts add up to the level.</summary>
public readonly record struct MeterSegments(float Green, float Yellow, float Red);

/// <summary>The decisions behind the meters, kept pure so the reading rules
/// can be tested on their own.</summary>
public static class MeterDisplay
{
    /// <summary>How wide the drawn bars are, relative to the row content
    /// width, so it holds at any window size.</summary>
    public const float LiveWidthScale = 0.6f;
    /// <summary>The extra scale applied to a bar while its input is muted.</summary>
    public const float MutedWidthScale = 0.6f;

    /// <summary>A peak at or under this reads as nothing.</summary>
    public const float PeakTickThreshold = 0.01f;

    /// <summary>The master fader's bottom stop in dB.</summary>
    public const float FaderGainFloorDb = -40f;

    /// <summary>Splits a 0..1 level into the green, amber and red bands.</summary>
    public static MeterSegments Segments(float level)
    {
        // Out-of-range levels are clamped first, so the three bands never go negative and always
        // sum to the clamped level. For example, 0.9 splits into 0.6 green, 0.25 amber and 0.05
        // red.
        level = Math.Clamp(level, 0f, 1f);
        float green = MathF.Min(level, 0.6f);
        float yellow = MathF.Max(0f, MathF.Min(level, 0.85f) - 0.6f);
        float red = MathF.Max(0f, level - 0.85f);
        return new MeterSegments(green, yellow, red);
    }

    /// <summary>The bar's drawn width inside a column of
    /// <paramref name="available"/>, scaled down while the strip is muted.</summary>
    public static double DrawnWidth(double available, bool muted)
        => available * LiveWidthScale * (muted ? MutedWidthScale : 1.0);

    /// <summary>A peak at or under the silence threshold draws no tick.
    /// Strict >, so the boundary itself is silence.</summary>
    public static bool PeakVisible(float peak) => peak > PeakTickThreshold;

    /// <summary>The x position of the peak tick inside a meter of
    /// <paramref name="meterWidth"/>.</summary>
    public static double PeakTickX(double meterWidth, float peak) => meterWidth * Math.Clamp(peak, 0f, 1f);

    /// <summary>The muted label appears only where it is large enough and
    /// the column wide enough to read.</summary>
    public static bool ShowsMutedLabel(bool showsLabel, double labelSize, double availableWidth)
        => showsLabel && labelSize >= 8 && availableWidth >= labelSize * 4.6;

    /// <summary>The muted label's size relative to its meter height, capped at 10.</summary>
    public static double MutedLabelSize(double height) => Math.Min(10, height * LiveWidthScale * 0.72);

    /// <summary>The main input's meter level: the louder side scaled by the
    /// input gain. A muted input carries no level at all.</summary>
    public static float MainInputLevel(float left, float right, float inputGain, bool muted)
        => muted ? 0f : Math.Min(1f, Math.Max(left, right) * inputGain);

    /// <summary>App row meter: the capture level scaled by the app's volume.</summary>
    public static float AppLevel(float captureLevel, float appVolume)
        => MathF.Min(1f, captureLevel * Math.Clamp(appVolume, 0f, 1f));

    /// <summary>A named input's meter level, drawn on the linear dBFS scale.</summary>
    public static float NamedInputLevel(float rmsLinear, float gain)
        => DbfsScale.Normalized(rmsLinear * Math.Clamp(gain, 0f, 1f));

    /// <summary>The mix meter's value: the louder peak on the dBFS scale,
    /// scaled by the master volume.</summary>
    public static float MixPeak(float peakLeftLinear, float peakRightLinear, float masterVolume)
        => DbfsScale.Normalized(MathF.Max(peakLeftLinear, peakRightLinear)) * MathF.Min(1f, masterVolume);

    /// <summary>Linear volume to the fader slider's own unit (dB).</summary>
    public static float GainToSliderDb(float gain)
        => gain <= 0.0001f ? FaderGainFloorDb : 20f * MathF.Log10(gain);

    /// <summary>The slider's dB value back to linear gain; the bottom stop is silence.</summary>
    public static float SliderDbToGain(float db)
        => db <= -39.9f ? 0f : MathF.Pow(10f, db / 20f);

    /// <summary>A slider's live readout: sign as a typographic minus,
    /// one decimal, trailing zero dropped, and the unit. No suffix when
    /// `unit` is empty.</summary>
    public static string SliderReadout(double value, string unit)
    {
        // Rounds half away from zero before formatting, so −3.25 reads "−3.3" and 2.0 reads "2". A
        // value such as −0.04 rounds to −0.0, passes the whole-number test and prints through the
        // long cast as "0", never "−0".
        double v = Math.Round(value, 1, MidpointRounding.AwayFromZero);
        string number = v == Math.Floor(v)
            ? ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        // The ASCII hyphen becomes the typographic minus (U+2212), so the readout is not meant to
        // be parsed back as a number.
        number = number.Replace('-', '−');
        return unit.Length == 0 ? number : $"{number} {unit}";
    }

    /// <summary>A compact stat numeral: one decimal always, then the unit.</summary>
    public static string CompactReadout(double value, string unit)
        => value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
           + (unit.Length == 0 ? "" : $" {unit}");

    public static string DbText(float gain) => GainStaging.DbText(gain);

    /// <summary>Names a set of channels: a single one, a contiguous run,
    /// or a comma-separated list.</summary>
    public static string ChannelSummary(int[] active)
    {
        if (active.Length == 0) return L10n.Get("no channels");
        if (active.Length == 1) return L10n.Get("ch %lld", active[0]);
        bool run = true;
        // A run means each channel is exactly one above the previous, so [3,4,5] reads "ch 3-5"
        // while [1,3] or [5,4] read as lists.
        for (int i = 1; i < active.Length; i++)
            if (active[i] != active[i - 1] + 1) { run = false; break; }
        return run ? L10n.Get("ch %lld-%lld", active[0], active[^1])
                   : "ch " + string.Join(", ", active);
    }

    /// <summary>The LUFS reading: one decimal, or dashes while the meter holds nothing.</summary>
    public static string LufsText(double lufs)
        => double.IsFinite(lufs)
            ? lufs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            : "--.-";
}

/// <summary>The quiet state with hysteresis, so a low-level source does not
/// flicker between Quiet and Live.</summary>
public struct QuietTracker
{
    public bool Quiet { get; private set; }
    public RowFlowState Update(bool muted, float linearLevel)
    {
        // Muting returns before the tracker updates, so Quiet keeps its last value through the
        // mute and resumes from it on unmute.
        if (muted) return RowFlowState.Muted;
        // The two thresholds form the hysteresis band, so a level hovering between them keeps
        // whatever state it already had.
        Quiet = Core.Audio.AudioClassifier.NextQuiet(Quiet, linearLevel, 0.002f, 0.004f);
        return this.Quiet ? RowFlowState.Quiet : RowFlowState.Live;
    }
}

/// <summary>Applies a linear gain to a normalised meter reading in the dB domain.</summary>
public static class MeterScale
{
    public static float Scale(float normalized, float gain)
    {
        // At or below 0.0001 the gain reads as silence, which also keeps Log10 away from zero and
        // its negative infinity.
        if (gain <= 0.0001f) return 0f;
        // Gain is added in dB, so 0.5 lowers the reading by about 6.02 dB and 2.0 raises it by the
        // same amount before the value is mapped back to 0..1.
        float db = DbfsScale.Dbfs(Math.Clamp(normalized, 0f, 1f)) + 20f * MathF.Log10(gain);
        return DbfsScale.NormalizedFromDb(db);
    }
}

/// <summary>One channel cell's state, resolved from the input's routing and
/// the device configuration.</summary>
public sealed record ChannelCell(int Channel, Core.Audio.InputChannelMode Mode, bool OwnedByOtherInput)
{
    /// <summary>
    /// Modes other than Mono, Left and Right draw a dot.
    /// </summary>
    public string Letter => Mode switch
    {
        Core.Audio.InputChannelMode.Mono => "M",
        Core.Audio.InputChannelMode.Left => "L",
        Core.Audio.InputChannelMode.Right => "R",
        _ => "·",
    };

    public bool On => Mode != Core.Audio.InputChannelMode.Off;

    /// <summary>Accessible name for the cell.</summary>
    public string Tooltip => L10n.Get("Channel %lld: %@", Channel, Mode switch
    {
        Core.Audio.InputChannelMode.Mono => L10n.Get("both sides"),
        Core.Audio.InputChannelMode.Left => L10n.Get("left only"),
        Core.Audio.InputChannelMode.Right => L10n.Get("right only"),
        _ => L10n.Get("not used"),
    });
}

/// <summary>The channel matrix's behaviour, free of any window so the
/// decisions are tested where they live.
///
/// With one input this is the whole-device routing grid. With a named input,
/// each channel's mode is that input's, and cycling the grid writes it.</summary>
public sealed class RoutingMatrixViewModel
{
    private readonly Studio _studio;
    private readonly System.Guid? _inputId;

    /// <summary>Number of columns in the grid.</summary>
    public const int Columns = 8;

    public RoutingMatrixViewModel(Studio studio, System.Guid? namedInputId = null)
    {
        _studio = studio;
        _inputId = namedInputId;
    }

    /// <summary>
    /// With no audio engine the name is empty, which blocks Cycle and Split and leaves Set null.
    /// </summary>
    public string DeviceName => _studio.AudioEngine?.SelectedName ?? "";

    /// <summary>
    /// With no audio engine the device counts as two channels, so the matrix stays hidden.
    /// </summary>
    public int ChannelCount => _studio.AudioEngine?.Pipeline.ChannelCount ?? 2;

    /// <summary>Two-channel devices need no matrix.</summary>
    public bool Visible => ChannelCount > 2;

    /// <summary>
    /// Cycles Off, Mono, Left, Right and back to Off. Any other value also returns to Off.
    /// </summary>
    public static Core.Audio.InputChannelMode Next(Core.Audio.InputChannelMode m) => m switch
    {
        Core.Audio.InputChannelMode.Off => Core.Audio.InputChannelMode.Mono,
        Core.Audio.InputChannelMode.Mono => Core.Audio.InputChannelMode.Left,
        Core.Audio.InputChannelMode.Left => Core.Audio.InputChannelMode.Right,
        _ => Core.Audio.InputChannelMode.Off,
    };

    /// <summary>The device's whole-device routing, or the default for its channel count.</summary>
    private Core.Audio.InputChannelRouting DeviceRouting()
    {
        // Routings are keyed by device name. An entry that FromJson cannot read falls back to the
        // default for the channel count.
        if (_studio.Settings.InputChannelRoutings.TryGetValue(DeviceName, out var el))
        {
            var r = Core.Audio.InputChannelRouting.FromJson(el);
            if (r != null) return r;
        }
        return Core.Audio.InputChannelRouting.DefaultFor(ChannelCount);
    }

    private Core.Audio.NamedInputSet? Set =>
        DeviceName.Length > 0 ? _studio.NamedInputs(DeviceName) : null;

    /// <summary>Every channel's state. Without a named input set the whole
    /// device's routing is shown.</summary>
    public System.Collections.Generic.IReadOnlyList<ChannelCell> Cells()
    {
        var cells = new System.Collections.Generic.List<ChannelCell>(ChannelCount);
        // The per-input view needs both an input id and a set for the device. If either is absent,
        // the whole-device routing is shown instead.
        if (_inputId is { } id && Set is { } set)
        {
            var input = set.Inputs.FirstOrDefault(i => i.Id == id);
            var owners = set.Owners(ChannelCount);
            for (int c = 1; c <= ChannelCount; c++)
            {
                // If the id matches no input in the set, every channel reads Off.
                var mode = input != null && input.Channels.TryGetValue(c, out var m)
                    ? m : Core.Audio.InputChannelMode.Off;
                // A channel counts as owned by another input only when it has an owner and that
                // owner is not this input.
                cells.Add(new ChannelCell(c, mode,
                    owners.TryGetValue(c, out var owner) && owner != id));
            }
            return cells;
        }

        var routing = DeviceRouting();
        for (int c = 1; c <= ChannelCount; c++)
            cells.Add(new ChannelCell(c, routing.Mode(c), false));
        return cells;
    }

    /// <summary>How many channels are in use.</summary>
    public string InUseText => L10n.Get("%lld of %lld in use",
        Cells().Count(c => c.On), ChannelCount);

    public string Caption => L10n.Get("Click a channel to cycle it: off, both sides, left, right. Two on the same side are summed.");

    /// <summary>Cycle one channel (1-based). With a named input its set is
    /// written; otherwise the whole-device routing.</summary>
    public void Cycle(int channel)
    {
        // With no device selected, nothing is written.
        if (DeviceName.Length == 0) return;
        if (_inputId is { } id && Set is { } set)
        {
            var input = set.Inputs.FirstOrDefault(i => i.Id == id);
            var current = input != null && input.Channels.TryGetValue(channel, out var m)
                ? m : Core.Audio.InputChannelMode.Off;
            set.Assign(channel, Next(current), id);
            _studio.SaveNamedInputs(DeviceName, set);
            return;
        }

        // The new routing is stored in settings, pushed to the live pipeline if one exists, and
        // then announced as a settings change.
        var r = DeviceRouting();
        r.Modes[channel] = Next(r.Mode(channel));
        _studio.Settings.InputChannelRoutings[DeviceName] = r.ToJson();
        _studio.AudioEngine?.Pipeline.ApplyRouting(r);
        _studio.SettingsChanged();
    }

    /// <summary>How many inputs this device has; at least one.</summary>
    public int InputCount => Set?.Inputs.Count is > 0 and var n ? n : 1;

    public string InputCountText => InputCount == 1
        ? L10n.Get("One input on this device")
        : L10n.Get("%lld inputs on this device", InputCount);

    /// <summary>Only a named input can be removed, and only if more than one exists.</summary>
    public bool CanRemove => _inputId.HasValue && InputCount > 1;

    /// <summary>The first channel owned by no input, or, without a set or its inputs, the
    /// first channel the device routing leaves off. Null when none is free.</summary>
    public int? FreeChannel()
    {
        var owners = Set is { } s && s.Inputs.Count > 0 ? s.Owners(ChannelCount) : null;
        if (owners is null)
        {
            var routing = DeviceRouting();
            for (int c = 1; c <= ChannelCount; c++)
                if (routing.Mode(c) == Core.Audio.InputChannelMode.Off) return c;
            return null;
        }
        for (int c = 1; c <= ChannelCount; c++)
            if (!owners.ContainsKey(c)) return c;
        return null;
    }

    public bool CanSplit => DeviceName.Length > 0 && FreeChannel().HasValue;

    /// <summary>Creates a new input at the first free channel. Returns it, or
    /// null when no channel is free.</summary>
    public Core.Audio.NamedInput? Split()
    {
        if (DeviceName.Length == 0) return null;
        var to = FreeChannel();
        if (to == null) return null;
        var set = Set;
        // The first split of a device with no inputs creates two: the main input, built from the
        // current device routing, and then the new one.
        if (set is null || set.Inputs.Count == 0)
        {
            // First dedicated input: start the set with the device's main input.
            set = new Core.Audio.NamedInputSet();
            set.Inputs.Add(Core.Audio.NamedInput.MainInput(DeviceName, DeviceRouting(), ChannelCount));
        }
        // The name uses the count plus one and the sort index uses the count, so the new input
        // sorts last. On a first split it becomes "Input 2" with index 1.
        var created = Core.Audio.NamedInput.New(
            L10n.Get("Input %lld", set.Inputs.Count + 1), DeviceName, to.Value, set.Inputs.Count);
        set.Inputs.Add(created);
        _studio.SaveNamedInputs(DeviceName, set);
        return created;
    }

    /// <summary>Removes this input and renumbers the rest; false when it is
    /// the last one.</summary>
    public bool Remove()
    {
        // The last remaining input can never be removed. Without a named input or a set there is
        // nothing to remove.
        if (_inputId is not { } id || Set is not { } set || set.Inputs.Count <= 1) return false;
        set.Inputs.RemoveAll(i => i.Id == id);
        int order = 0;
        // The order is copied before SortIndex changes, so the walk runs over a fixed sequence.
        // The remaining inputs end up numbered 0, 1, 2… with no gap where the removed one was.
        foreach (var rest in set.Sorted.ToList())
            rest.SortIndex = order++;
        _studio.SaveNamedInputs(DeviceName, set);
        return true;
    }
}

/// <summary>One line of a voice-axis readout: a label, an amount and its baseline.</summary>
public sealed record VoiceAxisLine(string Label, string Amount, string Baseline);
