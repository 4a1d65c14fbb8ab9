namespace PelvaLia.Core.Recording;

/// <summary>
/// Filling gaps in the recorded sound with measured silence.
///
/// The capture side delivers audio it has to drop when it falls behind, and the drop
/// is printed nowhere. Writing what arrived back to back then pulls every later
/// sample earlier than it was captured, and the sound drifts out of sync with the
/// picture. The gap is written as recorded silence instead, so every later sample
/// stays at the time it was captured.
/// </summary>
public static class RecordingAudioGap
{
    /// <summary>
    /// A gap smaller than this is jitter between what the capture reports and what the
    /// file has actually been promised, not a dropped buffer. A buffer is many
    /// milliseconds, so filling these would only replace the jitter the mixer already
    /// absorbs with fabricated silence of the same size.
    /// </summary>
    public const double MinimumGapSeconds = 0.2;

    /// <summary>
    /// The frames of silence a buffer needs before it is written, or none when it
    /// continues the sound already promised. For the first buffer of a recording
    /// <paramref name="expected"/> is null — nothing arrived before it that could have
    /// been lost.
    /// </summary>
    public static long SilenceFrames(
        double? expected, double bufferStart, double bufferDuration, int sampleRate)
    {
        // The first buffer, or one with no duration or rate, never gets silence.
        if (expected is not { } at || bufferDuration <= 0 || sampleRate <= 0) return 0;
        var gap = bufferStart - at;
        // The bar is twice the buffer length or 0.2 s, whichever is larger. For example, a 10 ms
        // buffer needs a gap over 0.2 s, and a 0.5 s buffer needs a gap over 1 s. A gap exactly at
        // the bar is not filled.
        if (gap <= Math.Max(bufferDuration * 2, MinimumGapSeconds)) return 0;
        // For example, a 0.5 s gap at 48000 Hz gives 24000 frames.
        return (long)Math.Round(gap * sampleRate);
    }

    /// <summary>
    /// How to split a gap into buffers the rest of the pipeline will accept. A
    /// source absent for a minute must not be handed to the shared audio mix as one
    /// allocation of that length.
    /// </summary>
    public static IReadOnlyList<long> Chunks(long frames, long maxFrames)
    {
        var result = new List<long>();
        if (frames <= 0 || maxFrames <= 0) return result;
        // For example, 130000 frames with a limit of 48000 split as 48000, 48000 and 34000.
        for (var remaining = frames; remaining > 0; remaining -= Math.Min(remaining, maxFrames))
            result.Add(Math.Min(remaining, maxFrames));
        return result;
    }

    /// <summary>
    /// The timeline's promise for a capture source: where the next buffer was expected
    /// to start, and the silence to fill when one arrives after a gap. One instance per
    /// source, reset when that source's session closes.
    /// </summary>
    public sealed class Tracker
    {
        /// <summary>
        /// Null until the first buffer arrives, and again after Reset.
        /// </summary>
        private double? _expected;

        public void Reset() => _expected = null;

        /// <summary>
        /// The silence to write before <paramref name="buffer"/>, arrived at
        /// <paramref name="arrival"/> against the session clock. Empty when the buffer
        /// continues what was promised. Advances the promise either way — including
        /// across a late buffer, which arrives later on the clock than it was promised
        /// without having been lost at all.
        /// </summary>
        public IReadOnlyList<AudioBuffer> SilenceBefore(AudioBuffer buffer, double arrival)
        {
            // A buffer with no usable format gets no silence and leaves the promise where it was.
            if (buffer.SampleRate <= 0 || buffer.Channels <= 0) return [];
            var duration = (double)buffer.FrameCount / buffer.SampleRate;
            // Arrival is taken as the moment the buffer finished filling.
            var start = arrival - duration; // when this buffer was filled, on the clock
            var at = _expected;
            // The promise never moves backwards, so a buffer arriving early does not
            // pull it back beneath audio already promised.
            _expected = Math.Max(start, at ?? start) + duration;

            // The gap is judged against the promise as it stood before this buffer advanced it.
            var frames = SilenceFrames(at, start, duration, buffer.SampleRate);
            if (frames <= 0) return [];

            var chunks = new List<AudioBuffer>();
            var offset = 0.0;
            // Each silence chunk is capped at one second of frames.
            foreach (var chunk in Chunks(frames, buffer.SampleRate))
            {
                // Zero-filled, with the source's channel count. Chunks start at the old promise
                // and follow one another, so they end where this buffer's gap began. `at` is
                // non-null here because frames are only found when a promise existed.
                chunks.Add(new AudioBuffer(
                    new float[chunk * buffer.Channels], buffer.SampleRate, buffer.Channels,
                    at!.Value + offset));
                offset += (double)chunk / buffer.SampleRate;
            }
            return chunks;
        }
    }
}
