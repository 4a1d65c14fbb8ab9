namespace PelvaLia.Core.Cameras;

/// <summary>dBFS-to-meter mapping shared by every audio meter path.</summary>
public static class AudioLevelMath {
    /// <summary>
    /// dBFS-to-meter mapping: RMS → 0-1 through 20·log10(rms) + 60 (60 dB of
    /// headroom above a full-scale 0 dBFS sine, so -60 dBFS reads as zero).
    /// Shared by every path that meters audio — the AVFoundation tap, the
    /// AnyStreamFrameMeter win path, and the NDI meter task — so a source reads the
    /// same regardless of which agent measured it.
    /// </summary>
    public static double LevelFromRms(double rms, double floor = 1e-10)
        => Math.Clamp((20.0 * Math.Log10(Math.Max(rms, floor)) + 60.0) / 60.0, 0, 1);

    /// <summary>
    /// RMS of a float32 sample window. Feed the result through <see cref="LevelFromRms"/>
    /// for the UI's 0-1 scale.
    /// </summary>
    public static double Rms(ReadOnlySpan<float> samples) {
        // An empty window returns 0, which LevelFromRms clamps to the bottom of the meter.
        if (samples.IsEmpty) return 0;
        double sumSquares = 0;
        // Squared in double so a long window doesn't lose precision summing floats.
        foreach (float s in samples) sumSquares += (double)s * s;
        // A square wave at ±0.5 gives RMS 0.5, about -6 dBFS, a meter level of about 0.9.
        return Math.Sqrt(sumSquares / samples.Length);
    }

    /// <summary>
    /// One meter packet's loudest channel, mapped through the floor every other meter
    /// path uses. The NDI level meter's own wrapper reports one RMS figure per channel.
    /// </summary>
    public static double NdiMeterLevel(IEnumerable<double> channelRms)
        => LevelFromRms(channelRms.DefaultIfEmpty(0).Max(), floor: 1e-10);

    /// <summary>
    /// Forwards meter readings at a rate that tracks the level: fast while the signal
    /// is loud — the fader must follow the music — and slow when there is nothing to
    /// say, so a silent multiviewer costs almost nothing. Both meter paths (the
    /// platform device meter and the NDI continuous meter) forward through one of
    /// these.
    /// </summary>
    public sealed class MeterForwarder {
        public double LoudIntervalSeconds { get; init; } = 0.066;
        public double QuietIntervalSeconds { get; init; } = 0.5;
        public double Threshold { get; init; } = 0.02;
        /// <summary>
        /// Negative infinity makes the first reading always forward, loud or quiet.
        /// </summary>
        private double _lastSent = double.NegativeInfinity;
        private bool _wasLoud;

        /// <summary>A reading is forwarded when the signal is loud,
        /// or when it merely passed the loud/quiet boundary, or when the quiet
        /// heartbeat has elapsed.</summary>
        public bool ShouldForward(double now, double level) {
            // 0.02 on the meter scale is about -58.8 dBFS.
            bool loud = level >= Threshold;
            // The first quiet reading after a loud reading is forwarded too:
            // otherwise a source that has gone quiet holds its last loud value
            // for up to the quiet interval instead of dropping promptly to its floor.
            bool crossedDown = _wasLoud && !loud;
            // 0.066 s is about 15 updates a second; 0.5 s is two.
            double interval = loud ? LoudIntervalSeconds : QuietIntervalSeconds;
            // Updated whether or not the reading is forwarded, so a drop after throttled loud
            // readings still counts as crossing down.
            _wasLoud = loud;
            if (crossedDown || now - _lastSent >= interval) { _lastSent = now; return true; }
            return false;
        }
    }
}
