using System.Linq;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Bounds and gauges as plain numbers. The ring's bytes are bitstream at
/// ~0.1 bits per pixel of the output — never the 4 bytes/px of raw BGRA.
/// </summary>
public static class ReplayBufferMath
{
    /// <summary>
    /// No camera is encoded above 1080p, and the estimates are made at
    /// exactly this.
    /// </summary>
    public const int MaxWidth = 1920;
    public const int MaxHeight = 1080;
    public const double BitsPerPixel = 0.1;

    public const double NominalFrameRate = 30;

    /// <summary>
    /// Frames sitting in the encoder at once. Beyond this the source drops.
    /// </summary>
    public const int MaxFramesInEncoder = 2;

    /// <summary>
    /// Default memory bound: a quarter of physical memory.
    /// </summary>
    public static long DefaultMemoryBudget(long physicalMemory) => physicalMemory / 4;

    /// <summary>
    /// Source size clamped into 1080p, even dimensions.
    /// </summary>
    public static (int Width, int Height) OutputSize(int width, int height)
    {
        // The scale is capped at 1, so smaller sources are never enlarged. For example, 3840x2160
        // gives 0.5 and becomes 1920x1080. A zero width gives an infinite ratio, the scale stays
        // 1, and the width comes out 0.
        double scale = Math.Min(1, Math.Min((double)MaxWidth / width, (double)MaxHeight / height));
        // Clearing the low bit rounds each side down to even, so 1281x721 becomes 1280x720.
        return ((int)(width * scale) & ~1, (int)(height * scale) & ~1);
    }

    public static long BitRate(int width, int height)
    {
        var (w, h) = OutputSize(width, height);
        // At 1080p this is 1920 * 1080 * 30 * 0.1 = 6,220,800 bits per second.
        return (long)((double)w * h * NominalFrameRate * BitsPerPixel);
    }

    /// <summary>
    /// Dividing by 8 gives bytes. At 1080p that is 777,600 bytes per second, so 30 seconds is
    /// 23,328,000 bytes.
    /// </summary>
    public static long EstimatedBytes(int width, int height, double seconds)
        => (long)(BitRate(width, height) / 8.0 * seconds);
}

/// <summary>
/// One source's crowd audio as mono 48 kHz chunks stamped in host seconds,
/// kept for the given span.
/// </summary>
public sealed class CrowdAudioChannel
{
    public const double SampleRate = 48000;

    private readonly List<(double Start, float[] Samples)> _chunks = new();

    public void Append(float[] mono48k, double hostTime, double keepSeconds)
    {
        // The host time marks the chunk's end. A 4800-sample chunk stamped at 10.0 therefore
        // starts at 9.9.
        double start = hostTime - mono48k.Length / SampleRate;
        lock (_chunks)
        {
            _chunks.Add((start, mono48k));
            // Only leading chunks are pruned, so this assumes chunks arrive in time order. The
            // newest chunk always stays, even when it is older than the keep span.
            while (_chunks.Count > 1 && _chunks[0].Start < hostTime - keepSeconds)
                _chunks.RemoveAt(0);
        }
    }

    /// <summary>
    /// Left and right float samples to mono 48 kHz.
    /// </summary>
    public static float[] ToMono48k(ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
        => ToMono(left, right, sampleRate, SampleRate);

    /// <summary>
    /// Left and right float samples at any input rate to mono at the target
    /// one — linear interpolation between neighbouring samples.
    /// </summary>
    public static float[] ToMono(ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate, double targetRate)
    {
        // An empty right channel means the input is already mono. A stereo pair is cut to its
        // shorter side.
        int frames = right.IsEmpty ? left.Length : Math.Min(left.Length, right.Length);
        if (frames == 0 || sampleRate <= 0 || targetRate <= 0)
            return Array.Empty<float>();
        var mono = new float[frames];
        for (int i = 0; i < frames; i++)
            mono[i] = right.IsEmpty ? left[i] : (left[i] + right[i]) * 0.5f;
        // Rates within half a hertz of each other are taken as equal and returned without
        // resampling.
        if (Math.Abs(sampleRate - targetRate) < 0.5)
            return mono;
        // For example, 441 frames at 44.1 kHz give 480 samples at 48 kHz. There is always at least
        // one output sample.
        int outCount = Math.Max(1, (int)Math.Round(frames * targetRate / sampleRate));
        var resampled = new float[outCount];
        // The step counts input samples per output sample, 0.91875 for 44.1 kHz to 48 kHz.
        double step = sampleRate / targetRate;
        for (int i = 0; i < outCount; i++)
        {
            double p = i * step;
            int q = (int)p;
            float t = (float)(p - q);
            // Indexes are clamped to the last frame, so output past the end repeats the final
            // sample.
            float a = mono[Math.Min(q, frames - 1)];
            float b = mono[Math.Min(q + 1, frames - 1)];
            resampled[i] = a + (b - a) * t;
        }
        return resampled;
    }

    /// <summary>
    /// The [start, end) span as one 48 kHz float array — where chunks
    /// overlap, the later one wins; silent where nothing was recorded.
    /// </summary>
    public float[] Samples(double start, double end)
    {
        // Half a second gives 24000 samples. When end is not after start, the result is empty.
        int count = Math.Max(0, (int)Math.Round((end - start) * SampleRate));
        var result = new float[count];
        if (count == 0) return result;
        // Chunks are walked in append order, so later chunks overwrite the samples they share with
        // earlier ones.
        lock (_chunks)
            foreach (var (chunkStart, samples) in _chunks)
            {
                // The offset may be negative or past the span; the bounds check keeps only the
                // overlap.
                int offset = (int)Math.Round((chunkStart - start) * SampleRate);
                for (int i = 0; i < samples.Length; i++)
                {
                    int j = offset + i;
                    if (j >= 0 && j < count) result[j] = samples[i];
                }
            }
        return result;
    }
}

/// <summary>
/// The replay buffer as the orchestrator and the save see it: the frames of
/// every camera with ring storage (the Program feed included) on the one
/// host clock.
/// </summary>
public interface IReplayBuffer
{
    /// <summary>
    /// The Program feed's ring-source id.
    /// </summary>
    static readonly Guid ProgramFeedId = Guid.Parse("5A9E7C1D-0B3F-4E6A-9C2D-7F1E8B4A6D30");

    IReadOnlyDictionary<Guid, ReplayCameraStatus> Status();

    /// <summary>
    /// Host-second bounds of one camera's held frames — null while the
    /// camera is unknown.
    /// </summary>
    double? OldestTime(Guid cameraId);
    double? NewestTime(Guid cameraId);

    /// <summary>
    /// Whether one camera holds frames over the [start, end) host-time span.
    /// </summary>
    bool HasVideo(Guid cameraId, double start, double end);

    /// <summary>
    /// Bitstream bytes held for this camera over the span.
    /// </summary>
    long VideoBytes(Guid cameraId, double start, double end);

    /// <summary>Applies the already-computed bounds (platform hosts own the budget math).</summary>
    void Update(ReplayBufferConfig config);

    /// <summary>The orchestrator's teardown: every ring empties, refusals retried next arm.</summary>
    void RemoveAll();
}
