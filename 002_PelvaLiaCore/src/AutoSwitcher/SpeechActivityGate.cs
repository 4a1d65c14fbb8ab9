namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Promotes a speech signal to "speaking" only once it has been sustained for a while.
///
/// <para>Raw VAD flips on every word and every breath, which would make the switcher chatter
/// between voices. Rising takes a sustained signal, while drops stay immediate.</para>
/// </summary>
public sealed class SpeechActivityGate
{
    private readonly double _minimumSustainSeconds;
    private readonly double _toleranceSeconds;
    private double? _continuousSince;

    public SpeechActivityGate(double minimumSustainSeconds, double toleranceSeconds = 0.001)
    {
        _minimumSustainSeconds = minimumSustainSeconds;
        _toleranceSeconds = toleranceSeconds;
    }

    public double MinimumSustainSeconds => _minimumSustainSeconds;

    public bool IsActive { get; private set; }

    public bool Update(bool rawSignal, double now)
    {
        // Any silent sample drops activity at once and restarts the sustain timer.
        if (!rawSignal)
        {
            _continuousSince = null;
            IsActive = false;
            return false;
        }

        // The run start is kept from the first speaking sample until a silent one.
        double since = _continuousSince ?? now;
        _continuousSince = since;

        // The tolerance lets a run of exactly the sustain length pass despite timestamp jitter. A
        // sustain of zero or less activates on the first sample.
        if (now - since >= _minimumSustainSeconds - _toleranceSeconds)
            IsActive = true;

        return IsActive;
    }
}
