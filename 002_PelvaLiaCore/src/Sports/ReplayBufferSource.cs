using System.Linq;

namespace PelvaLia.Core.Sports;

/// <summary>Bounds of the replay buffer.</summary>
public readonly record struct ReplayBufferConfig(
    double KeepSeconds,
    double KeyframeSeconds,
    long MemoryBudgetBytes,
    IReadOnlySet<string> CrowdAudioKeys);

/// <summary>
/// A refused camera's row always carries zero span and zero bytes.
/// </summary>
public readonly record struct ReplayCameraStatus(double SpanSeconds, long Bytes, ReplayRefusal? Refusal);

/// <summary>
/// The testable core: no capture or timer anywhere, the host drives frames in
/// and asks for frames out. Program's feed joins the cameras here.
/// </summary>
public sealed class ReplayBufferCore<T> : IReplayBuffer
{
    private ReplayBufferConfig _config;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Channel> _cameras = new();
    private readonly Dictionary<Guid, ReplayRefusal> _refused = new();
    private readonly Dictionary<string, CrowdAudioChannel> _crowd = new();

    public ReplayBufferCore(ReplayBufferConfig config) => _config = config;

    /// <summary>
    /// The config is read under the gate, so a reader never sees one half written by Update.
    /// </summary>
    public ReplayBufferConfig Config { get { lock (_gate) return _config; } }

    /// <summary>
    /// Applies new bounds: a keyframe-interval change empties the rings;
    /// refusals are retried, crowd channels for unwatched sources leave.
    /// </summary>
    public void Update(ReplayBufferConfig config)
    {
        lock (_gate)
        {
            // Only a keyframe-interval change discards held frames. A new keep span takes effect
            // at the next Store, which passes it to the ring.
            if (config.KeyframeSeconds != _config.KeyframeSeconds)
                _cameras.Clear();
            _config = config;
            // Clearing refusals lets every refused source try Admit again against the new bounds.
            _refused.Clear();
            // The keys are copied first, because removing entries while enumerating them would
            // throw.
            foreach (var key in _crowd.Keys.Where(k => !config.CrowdAudioKeys.Contains(k)).ToList())
                _crowd.Remove(key);
        }
    }

    /// <summary>
    /// The orchestrator's teardown: every ring empties, refusals are retried
    /// next arm, crowd channels disappear.
    /// </summary>
    public void RemoveAll()
    {
        lock (_gate)
        {
            _cameras.Clear();
            _refused.Clear();
            _crowd.Clear();
        }
    }

    public void Remove(Guid cameraId)
    {
        lock (_gate)
        {
            // Crowd channels are keyed by string, not camera id, so removing a camera leaves them
            // in place.
            _cameras.Remove(cameraId);
            _refused.Remove(cameraId);
        }
    }

    /// <summary>
    /// Admission for one source: the byte gate against what every existing
    /// ring is projected to hold, then the encoder check. A refused source
    /// stays refused until the bounds change.
    /// </summary>
    public bool Admit(Guid cameraId, int width, int height, Func<bool>? canCreateEncoder = null)
    {
        lock (_gate)
        {
            // A refused id is turned away without re-checking, even after memory frees up, until
            // Update, Remove or RemoveAll clears it.
            if (_refused.ContainsKey(cameraId)) return false;
            if (_cameras.ContainsKey(cameraId)) return true;

            var projection = ReplayBufferMath.EstimatedBytes(width, height, _config.KeepSeconds);
            // With a 100 MB budget and a 30 s keep, four fresh 1080p rings project 93,312,000
            // bytes. A fifth would reach 116,640,000 and is refused.
            var existing = _cameras.Values.Sum(c => c.ProjectedBytes(_config.KeepSeconds));
            // Memory is checked before the encoder, so a source failing both is recorded as
            // Memory.
            if (existing + projection > _config.MemoryBudgetBytes)
            {
                _refused[cameraId] = ReplayRefusal.Memory;
                return false;
            }
            // A frame too small for any encoder is not admissible either way.
            var (encoderW, encoderH) = ReplayBufferMath.OutputSize(width, height);
            // The encoder probe runs only when the budget fits and the size is non-zero. A null
            // probe counts as success.
            if (encoderW <= 0 || encoderH <= 0 || (canCreateEncoder != null && !canCreateEncoder()))
            {
                _refused[cameraId] = ReplayRefusal.Encoder;
                return false;
            }

            // The source size is stored unclamped; EstimatedBytes clamps it again at each
            // projection.
            _cameras[cameraId] = new Channel(width, height);
            return true;
        }
    }

    /// <summary>
    /// The source's frame-drop probe: true while the channel is under the
    /// encoder bound (then one slot is taken). No channel (unknown or
    /// refused), no slot — those frames drop too.
    /// </summary>
    public bool ReserveEncoderSlot(Guid cameraId)
    {
        lock (_gate)
        {
            if (!_cameras.TryGetValue(cameraId, out var channel)
                || channel.FramesInEncoder >= ReplayBufferMath.MaxFramesInEncoder)
                return false;
            channel.FramesInEncoder++;
            return true;
        }
    }

    public void ReleaseEncoderSlot(Guid cameraId)
    {
        lock (_gate)
        {
            // The guard keeps a release without a matching reserve, or one after Remove, from
            // going negative.
            if (_cameras.TryGetValue(cameraId, out var channel) && channel.FramesInEncoder > 0)
                channel.FramesInEncoder--;
        }
    }

    /// <summary>
    /// A compressed frame crossing over; frames of cameras without a ring
    /// are dropped.
    /// </summary>
    public void Store(Guid cameraId, ReplayRingEntry<T> entry)
    {
        lock (_gate)
        {
            if (_cameras.TryGetValue(cameraId, out var channel))
                channel.Ring.Append(entry, _config.KeepSeconds);
        }
    }

    /// <summary>
    /// What the save reads: the camera's frames over the span.
    /// </summary>
    public IReadOnlyList<ReplayRingEntry<T>> Frames(Guid cameraId, double start, double end)
    {
        lock (_gate)
            return _cameras.TryGetValue(cameraId, out var channel)
                ? channel.Ring.Frames(start, end)
                : Array.Empty<ReplayRingEntry<T>>();
    }

    public void IngestAudio(string key, float[] mono48k, double hostTime)
    {
        CrowdAudioChannel channel;
        double keep;
        lock (_gate)
        {
            if (!_config.CrowdAudioKeys.Contains(key)) return;
            if (!_crowd.TryGetValue(key, out channel!)) _crowd[key] = channel = new CrowdAudioChannel();
            keep = _config.KeepSeconds;
        }
        // The append runs outside the gate, because the channel locks its own chunks. The keep
        // span was read together with the key check.
        channel.Append(mono48k, hostTime, keep);
    }

    /// <summary>
    /// The [start, end) span's sum across the watched crowd channels, silent
    /// where a source recorded nothing, clamped in case two contributors clip
    /// each other.
    /// </summary>
    public float[] CrowdAudio(double start, double end)
    {
        List<CrowdAudioChannel> channels;
        // The channels are copied so that sampling and summing run outside the gate.
        lock (_gate) channels = _crowd.Values.ToList();
        var sum = Array.Empty<float>();
        foreach (var channel in channels)
        {
            var samples = channel.Samples(start, end);
            // Every channel returns the same count for one span, so this only grows the empty
            // start. With no channels, the result is an empty array.
            if (sum.Length < samples.Length)
                Array.Resize(ref sum, samples.Length);
            for (var i = 0; i < samples.Length; i++)
                sum[i] += samples[i];
        }
        for (var i = 0; i < sum.Length; i++)
            sum[i] = Math.Max(-1, Math.Min(1, sum[i]));
        return sum;
    }

    public IReadOnlyDictionary<Guid, ReplayCameraStatus> Status()
    {
        lock (_gate)
        {
            var result = new Dictionary<Guid, ReplayCameraStatus>();
            // Program's own feed is not a camera and never gets a row.
            foreach (var (id, channel) in _cameras.Where(p => p.Key != IReplayBuffer.ProgramFeedId))
                result[id] = new ReplayCameraStatus(channel.Ring.SpanSeconds, channel.Ring.TotalBytes, null);
            foreach (var (id, refusal) in _refused.Where(p => p.Key != IReplayBuffer.ProgramFeedId))
                result[id] = new ReplayCameraStatus(0, 0, refusal);
            return result;
        }
    }

    public double? OldestTime(Guid cameraId)
    {
        lock (_gate)
            return _cameras.TryGetValue(cameraId, out var channel) ? channel.Ring.OldestTime : null;
    }

    public double? NewestTime(Guid cameraId)
    {
        lock (_gate)
            return _cameras.TryGetValue(cameraId, out var channel) ? channel.Ring.NewestTime : null;
    }

    public bool HasVideo(Guid cameraId, double start, double end)
        => Frames(cameraId, start, end).Count > 0;

    public long VideoBytes(Guid cameraId, double start, double end)
        => Frames(cameraId, start, end).Sum(f => f.ByteCount);

    private sealed class Channel
    {
        public readonly ReplayRing<T> Ring;
        public readonly int SourceWidth, SourceHeight;
        /// <summary>
        /// Read and written only under the core's gate.
        /// </summary>
        public int FramesInEncoder;

        public Channel(int sourceWidth, int sourceHeight)
        {
            Ring = new ReplayRing<T>();
            SourceWidth = sourceWidth;
            SourceHeight = sourceHeight;
        }

        /// <summary>
        /// Once more than a second is held, the measured rate is used: 12,000,000 bytes over 10 s
        /// projects 36,000,000 for 30 s. Before that, the 0.1 bpp estimate stands in, and no
        /// division by a near-zero span happens.
        /// </summary>
        public long ProjectedBytes(double seconds) => Ring.SpanSeconds > 1
            ? (long)(Ring.TotalBytes / Ring.SpanSeconds * seconds)
            : ReplayBufferMath.EstimatedBytes(SourceWidth, SourceHeight, seconds);
    }
}
