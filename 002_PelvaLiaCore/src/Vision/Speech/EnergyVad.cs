namespace PelvaLia.Core.Vision.Speech;

// Speech/silence detector with an adaptive noise floor: the floor tracks the
// *quietest* frames quickly and falls back only slowly, so a single loud word
// does not raise the bar for the next one.  A frame is speech when its RMS is
// more than margin dB above the floor, subject to an absolute minimum.
public sealed class EnergyVad
{
    private readonly SpeechWindowSettings _settings;
    /// <summary>
    /// -1 is safe as a marker because an RMS is never negative.
    /// </summary>
    private double _floor = -1; // -1 = uninitialised

    public EnergyVad(SpeechWindowSettings settings) => _settings = settings;

    public double NoiseFloor => Math.Max(_floor, 0);
    /// <summary>
    /// For example, 0.03 s at 16000 Hz gives 480 samples. It is never below 1.
    /// </summary>
    public int FrameSamples => Math.Max(1, (int)Math.Round(_settings.VadFrameSeconds * _settings.SampleRate));

    public bool IsSpeech(ReadOnlySpan<float> frame)
    {
        double sum = 0;
        foreach (var s in frame)
            sum += (double)s * s;
        // An empty frame gives RMS 0 rather than dividing by zero.
        var rms = Math.Sqrt(sum / Math.Max(1, frame.Length));

        // The first frame seeds the floor, so with a margin of 0 dB or more it is never speech.
        if (_floor < 0)
            _floor = rms;
        var threshold = Math.Max(
            _floor * Math.Pow(10, _settings.VadMarginDb / 20),
            _settings.MinimumSpeechRms);
        var speech = rms > threshold;

        if (rms < _floor)
        {
            _floor = rms; // a quieter frame pulls the floor down at once
        }
        else
        {
            // The fraction is capped at 1, and a rise time under 1 ms counts as 1 ms. For example,
            // 0.03 / 3 = 0.01 of the gap per frame.
            var rise = Math.Min(1, _settings.VadFrameSeconds / Math.Max(0.001, _settings.NoiseFloorRiseSeconds));
            _floor += (rms - _floor) * rise;
        }
        return speech;
    }

    /// <summary>
    /// The next frame reseeds the floor.
    /// </summary>
    public void Reset() => _floor = -1;
}
