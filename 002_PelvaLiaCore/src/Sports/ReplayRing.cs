namespace PelvaLia.Core.Sports;

/// <summary>One tagged frame. <c>T</c> is the sink's payload.</summary>
public readonly record struct ReplayRingEntry<T>(double Time, bool IsKeyframe, int ByteCount, T Payload);

/// <summary>
/// Keeps the last few seconds of frames in RAM, and only what is needed: frames
/// from the last keyframe before "now minus retain" onwards (pre-roll), plus the GOP
/// being built.
/// </summary>
public sealed class ReplayRing<T>
{
    /// <summary>
    /// Oldest first. Once the list is non-empty, index 0 is always a keyframe: Append refuses a
    /// non-keyframe into an empty ring, and Trim only cuts up to a keyframe.
    /// </summary>
    private readonly List<ReplayRingEntry<T>> _entries = [];

    /// <summary>The retained frames, oldest first. Owned by the ring; read, never mutated.</summary>
    public IReadOnlyList<ReplayRingEntry<T>> Entries => _entries;

    /// <summary>The payload bytes the retained frames hold.</summary>
    public long TotalBytes { get; private set; }

    /// <summary>When the oldest retained frame arrived (its keyframe), or null when empty.</summary>
    public double? OldestTime => _entries.Count > 0 ? _entries[0].Time : null;

    /// <summary>When the newest retained frame arrived, or null when empty.</summary>
    public double? NewestTime => _entries.Count > 0 ? _entries[^1].Time : null;

    /// <summary>The span the retained frames cover, 0 when empty.</summary>
    public double SpanSeconds => OldestTime is { } oldest && NewestTime is { } newest
        ? newest - oldest
        : 0;

    /// <summary>Adds a frame and trims what is older than <paramref name="keepSeconds"/>.</summary>
    public void Append(ReplayRingEntry<T> entry, double keepSeconds)
    {
        // A ring that has never seen a keyframe is only dead weight.
        if (_entries.Count == 0 && !entry.IsKeyframe)
        {
            // Frames before the first keyframe can't start a clip, so they are dropped instead of
            // stored.
            return;
        }

        _entries.Add(entry);
        TotalBytes += entry.ByteCount;
        // Trimming on every append is what keeps memory bounded.
        Trim(keepSeconds);
    }

    /// <summary>
    /// Drops frames already covered by enough pre-roll. The first keyframe older than
    /// <paramref name="keepSeconds"/> has to stay: throwing it away would shorten the
    /// clip even when everything to the event is there.
    /// </summary>
    public void Trim(double keepSeconds)
    {
        // No newest frame, no age, nothing.
        if (NewestTime is not { } newest)
        {
            return;
        }

        // Peel off whole keyframe spans while the second keyframe is old enough:
        // everything before it is no longer needed as pre-roll.
        while (SecondKeyframe() is { } second && _entries[second].Time <= newest - keepSeconds)
        {
            // Example with keyframes at 0, 2 and 4, newest 9 and keepSeconds 5: the limit is 4.
            // The span from 0 goes, then the span from 2 goes, and the keyframe at 4 stays as the
            // pre-roll start.
            for (int i = 0; i < second; i++)
            {
                // TotalBytes must drop by exactly what is removed, so it stays the sum of the
                // retained ByteCounts.
                TotalBytes -= _entries[i].ByteCount;
            }

            // The former second keyframe becomes index 0, so the oldest entry is still a keyframe.
            _entries.RemoveRange(0, second);
        }
    }

    /// <summary>The index of the second keyframe from the oldest, or null when everything stored sits in one gop.</summary>
    private int? SecondKeyframe()
    {
        // This starts at 1 because index 0 is the keyframe the retained span begins with.
        for (int i = 1; i < _entries.Count; i++)
        {
            if (_entries[i].IsKeyframe)
            {
                return i;
            }
        }

        // With a single GOP nothing can be trimmed, so the ring grows until the next keyframe
        // arrives.
        return null;
    }

    /// <summary>
    /// The frames to write for the span: from the last keyframe at or before
    /// <paramref name="start"/> (or the first stored one) to the last frame at or
    /// before <paramref name="end"/>. Empty when nothing is in that window.
    /// </summary>
    public IReadOnlyList<ReplayRingEntry<T>> Frames(double start, double end)
    {
        // Nothing stored, or a span whose end lies before its start.
        if (_entries.Count == 0 || end < start)
        {
            return [];
        }

        // The earliest frame the replay may start from: the keyframe at or before its start.
        int from = _entries.FindLastIndex(e => e.IsKeyframe && e.Time <= start);
        // No keyframe at or before start means start predates the buffer, so the clip begins at
        // the oldest keyframe.
        if (from < 0)
        {
            from = 0;
        }

        int to = _entries.FindLastIndex(e => e.Time <= end);
        // An end before the first stored frame yields nothing to write.
        if (to < 0 || to < from)
        {
            return [];
        }

        // The range includes both ends. GetRange copies, so later appends and trims don't change
        // the result.
        return _entries.GetRange(from, to - from + 1);
    }

    /// <summary>Drops everything, e.g. when the devices change.</summary>
    public void Clear()
    {
        _entries.Clear();
        TotalBytes = 0;
    }
}
