using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// The "has there been no actual sound for too long?" tracker, stepped once
/// per tick over a caller-supplied timestamp rather than reading the wall
/// clock itself, so it stays testable.
/// </summary>
public sealed class NoAudioWatch
{
    /// <summary>
    /// Null while sound is present. Otherwise it holds the timestamp of the first no-sound tick in
    /// the current run.
    /// </summary>
    private TimeSpan? _silentSince;

    /// <summary>True once <see cref="Tick"/> has seen continuous no-sound for at least the supplied window. Latches until sound returns.</summary>
    public bool TooLong { get; private set; }

    /// <summary>
    /// Steps the timer. No-sound means muted, a stopped engine, a master
    /// volume at or under <see cref="AudioClassifier.SilentMasterThreshold"/>,
    /// or no signal. Going healthy at any moment resets the whole timer (and
    /// clears <see cref="TooLong"/>) so a brief dip can't remember old elapsed time.
    /// </summary>
    public void Tick(bool mixMuted, bool engineStopped, float masterVolume, bool hasSignal, TimeSpan now, double warningSeconds)
    {
        if (!(mixMuted || engineStopped || masterVolume <= AudioClassifier.SilentMasterThreshold || !hasSignal))
        {
            _silentSince = null;  // sound current → fully reset
            TooLong = false;
            return;
        }
        // ??= keeps the first timestamp, so elapsed time keeps growing across ticks.
        _silentSince ??= now;
        // The window is floored at 1 second, so a zero or negative setting still needs a second.
        // Example: silent since 10 s, now 12.5 s, warning 2 gives 2.5 ≥ 2, so TooLong.
        TooLong = (now - _silentSince.Value).TotalSeconds >= Math.Max(1, warningSeconds);
    }
}
