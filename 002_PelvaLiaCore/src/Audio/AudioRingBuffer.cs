namespace PelvaLia.Core.Audio;

/// <summary>
/// Bounded single-producer/single-consumer ring buffer used at every boundary between a real-time
/// audio callback and the rest of the app. The producer never allocates, never takes a lock and
/// never blocks; when it cannot fit the whole block it keeps the newest frames (the consumer is
/// behind, so stale audio is the thing worth discarding) and counts the loss.
/// <para>
/// Reads are defensive: a late or concurrent producer can never corrupt the buffer — a torn frame
/// is detected and replaced with silence, and an overrun skips forward to the producer's current
/// position.
/// </para>
/// Port of SwiftSpeak's AudioRingBuffer with C# value-type counters instead of Swift Atomic&lt;Int&gt;.
/// </summary>
public sealed class AudioRingBuffer
{
    private readonly float[][] _storage;
    private readonly int _capacity;
    private readonly int _mask;

    // Frame counters are monotonic and masked to an index. 64-bit so they never wrap in practice.
    private long _writeStarted;
    /// <summary>
    /// _write trails _writeStarted while a block is being copied in; the gap between them is the
    /// block in flight.
    /// </summary>
    private long _write;
    private long _read;
    private long _framesWritten;
    private long _framesRead;
    private long _dropped;
    private long _silence;

    public AudioRingBuffer(int capacityFrames, int channelCount)
    {
        if (capacityFrames <= 0) throw new ArgumentOutOfRangeException(nameof(capacityFrames));
        if (channelCount <= 0) throw new ArgumentOutOfRangeException(nameof(channelCount));
        // Rounded up so indices can be masked instead of taken modulo: 1000 requested becomes 1024
        // with mask 1023. Only Capacity - 1 frames are ever usable.
        _capacity = NextPowerOfTwo(capacityFrames);
        _mask = _capacity - 1;
        ChannelCount = channelCount;
        _storage = new float[channelCount][];
        for (var c = 0; c < channelCount; c++) _storage[c] = new float[_capacity];
    }

    public int ChannelCount { get; }
    public int Capacity => _capacity;
    /// <summary>
    /// Clamped because the producer may have lapped the reader; the excess is only accounted for on
    /// the next read.
    /// </summary>
    public int FramesAvailable => (int)Math.Clamp(Volatile.Read(ref _write) - Volatile.Read(ref _read), 0, _capacity - 1);
    public long FramesWritten => Volatile.Read(ref _framesWritten);
    public long FramesRead => Volatile.Read(ref _framesRead);
    public long DropCount => Volatile.Read(ref _dropped);
    public long SilenceCount => Volatile.Read(ref _silence);

    /// <summary>Frames needed to hold at least <paramref name="seconds"/> at <paramref name="sampleRate"/> (never less than one).</summary>
    public static int FramesFor(double seconds, double sampleRate) =>
        Math.Max(1, (int)Math.Ceiling(seconds * sampleRate));

    private static int NextPowerOfTwo(int n)
    {
        var p = 1;
        while (p < n) p <<= 1;
        return p;
    }

    // ---- Producer (audio callback) ----

    public int Write(ReadOnlySpan<float> ch0)
    {
        if (ChannelCount != 1) throw new InvalidOperationException("channel count mismatch");
        var keep = Begin(ch0.Length, out var w, out var count, out var skip);
        if (keep == 0) return 0;
        CopyIn(0, ch0, w, count, skip);
        End(w, count);
        return keep;
    }

    public int Write(ReadOnlySpan<float> ch0, ReadOnlySpan<float> ch1)
    {
        if (ChannelCount != 2 || ch0.Length != ch1.Length) throw new InvalidOperationException("channel count mismatch");
        var keep = Begin(ch0.Length, out var w, out var count, out var skip);
        if (keep == 0) return 0;
        CopyIn(0, ch0, w, count, skip);
        CopyIn(1, ch1, w, count, skip);
        End(w, count);
        return keep;
    }

    /// <summary>Planar write, used by the mixer bus. <paramref name="source"/> holds <see cref="ChannelCount"/> planes.</summary>
    public int Write(float[][] source, int offset, int frames)
    {
        if (source.Length != ChannelCount) throw new InvalidOperationException("channel count mismatch");
        var keep = Begin(frames, out var w, out var count, out var skip);
        if (keep == 0) return 0;
        for (var c = 0; c < ChannelCount; c++)
            CopyIn(c, source[c].AsSpan(offset, frames), w, count, skip);
        End(w, count);
        return keep;
    }

    private int Begin(int frames, out long w, out int count, out int skip)
    {
        w = 0; count = 0; skip = 0;
        if (frames <= 0) return 0;
        count = Math.Min(frames, _capacity - 1); // keep at least one slot free
        // The oldest frames of an oversized block are the ones dropped. With capacity 1024, a
        // 1500-frame block keeps its last 1023 frames and adds 477 to the drop count.
        skip = frames - count;
        if (skip > 0) Interlocked.Add(ref _dropped, skip);
        // A plain read is enough because only the producer advances _write.
        w = _write;
        Volatile.Write(ref _writeStarted, w + count); // announce intent before filling — lets the reader detect a tear
        return frames;
    }

    private void CopyIn(int channel, ReadOnlySpan<float> src, long w, int count, int skip)
    {
        // Skipping from the front is what keeps the newest frames.
        src = src.Slice(skip, count);
        var index = (int)(w & _mask);
        var destination = _storage[channel];
        // The copy is split when the block wraps past the end of storage.
        var first = Math.Min(count, _capacity - index);
        src.Slice(0, first).CopyTo(destination.AsSpan(index));
        if (first < count) src.Slice(first).CopyTo(destination.AsSpan(0));
    }

    private void End(long w, int count)
    {
        // Published only after every channel is copied, so a reader never sees frames whose data
        // is not yet in place.
        Volatile.Write(ref _write, w + count);
        Interlocked.Add(ref _framesWritten, count);
    }

    // ---- Named reads (output callback, UI tick, diagnostics) ----

    public int Read(Span<float> dst) => ReadCore(dst, default, null, dst.Length, 0);
    public int Read(Span<float> dst0, Span<float> dst1) => ReadCore(dst0, dst1, null, dst0.Length, 0);

    public int Read(float[][] dst, int offset, int frames)
    {
        if (dst.Length != ChannelCount) throw new InvalidOperationException("channel count mismatch");
        return ReadCore(default, default, dst, frames, offset);
    }

    /// <summary>
    /// Read under any channel count via a single code path: the named Read(dst, dst) overloads fan
    /// out to planes 0 and 1, which folds a mono read into the same tear-detection and jump-ahead
    /// logic instead of shipping a second copy of it.
    /// </summary>
    private int ReadCore(Span<float> dst0, Span<float> dst1, float[][]? many, int frames, int offset)
    {
        // Only the consumer moves _read, so it needs no barrier. _write is read with one so the
        // copied data is visible.
        var r = _read;
        var w = Volatile.Read(ref _write);
        var available = w - r;

        // With capacity 1024, if write is 1500 ahead of read then 477 frames were overwritten, and
        // reading resumes 1023 behind the producer.
        if (available > _capacity - 1)
        {
            // The producer lapped the consumer; frames being overwritten would be copied now. Skip ahead.
            var lost = available - (_capacity - 1);
            r += lost;
            available = _capacity - 1;
            Interlocked.Add(ref _dropped, lost);
        }

        var count = (int)Math.Min(frames, available);
        var index = (int)(r & _mask);
        for (var ch = 0; ch < ChannelCount; ch++)
        {
            // Mono reads through Read(dst0, dst1) leave dst1 empty, and the IsEmpty check skips
            // it.
            var d = many is not null ? many[ch].AsSpan(offset, frames) : ch == 0 ? dst0 : dst1;
            if (d.IsEmpty) continue;
            var s = _storage[ch];
            var first = Math.Min(count, _capacity - index);
            s.AsSpan(index, first).CopyTo(d);
            if (first < count) s.AsSpan(0, count - first).CopyTo(d.Slice(first));
            // Any shortfall is zero-filled, so each plane always gets frames samples.
            if (count < frames) d.Slice(count, frames - count).Clear();
        }

        // If the producer wrote past the end of what we just copied, those frames were overwritten
        // mid-copy. Detect it, hand back silence, and jump past the producer's current position.
        var wStarted = Volatile.Read(ref _writeStarted);
        // Slot r is reused by frame r + Capacity. Once the producer has announced writing that
        // far, the oldest frame just copied may be torn.
        if (count > 0 && wStarted - _capacity > r)
        {
            for (var ch = 0; ch < ChannelCount; ch++)
            {
                var d = many is not null ? many[ch].AsSpan(offset, frames) : ch == 0 ? dst0 : dst1;
                if (!d.IsEmpty) d.Slice(0, count).Clear();
            }
            Interlocked.Add(ref _dropped, count);
            // Lands no further back than Capacity - 1 behind the announced end of the in-flight
            // block.
            _read = Math.Max(r + count, wStarted - (_capacity - 1));
            Interlocked.Add(ref _silence, frames);
            // Returns 0 even though frames samples of silence were written to each destination.
            return 0;
        }

        _read = r + count;
        Interlocked.Add(ref _framesRead, count);
        if (count < frames) Interlocked.Add(ref _silence, frames - count);
        return count;
    }

    public void Reset()
    {
        _writeStarted = _write = _read = 0;
        _framesWritten = _framesRead = _dropped = _silence = 0;
    }
}
