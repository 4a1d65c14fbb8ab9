using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Attenuation is the factor already applied to the samples a tap receives; MasterVolume is the raw
/// control value it was derived from.
/// </summary>
public readonly record struct ProgramBlockInfo(int SampleRate, long FrameIndex, TimeSpan Timestamp, float Attenuation, float MasterVolume);

/// <summary>
/// One lock-free input into the mixer. The writer (decoder/capture thread)
/// owns the ring; the mixer's render thread owns everything from Delay down.
/// Volume/Muted/Role are plain fields written by the control thread and read
/// at most a block late — tearing-free and always consistent in practice.
/// </summary>
public sealed class MixerSource
{
    internal readonly AudioRingBuffer Ring;
    /// <summary>
    /// Gain applied at the end of the last block that reached a bus, and the start point of the
    /// next block's ramp. Render thread only.
    /// </summary>
    internal float PreviousGain;
    /// <summary>
    /// Consecutive time with empty ring reads; any read that returns frames resets it to zero.
    /// </summary>
    internal TimeSpan SilentFor;
    internal PeakHoldTracker Hold;

    public MixerSource(string key, SourceKind kind, MixerBus bus, int sampleRate,
        double ringSeconds, double maxDelaySeconds, double delayCrossfadeSeconds,
        DspTimings timings)
    {
        Key = key;
        Kind = kind;
        Bus = bus;
        Ring = new AudioRingBuffer(AudioRingBuffer.FramesFor(ringSeconds, sampleRate), 2);
        // Without a positive maximum, Delay stays null and the render path skips it.
        if (maxDelaySeconds > 0)
            Delay = new DelayLine(sampleRate, maxDelaySeconds, delayCrossfadeSeconds);
        Chain = new EffectChain(sampleRate, timings);
    }

    public string Key { get; }
    public SourceKind Kind { get; }
    public int BufferedFrames => Ring.FramesAvailable;
    public MixerBus Bus { get; }
    public EffectChain Chain { get; }
    public DelayLine? Delay { get; }
    public bool UseChain { get; set; }

    /// <summary>The per-source voice kernel; built for microphones and
    /// named inputs only. Null for other sources.</summary>
    public VoiceEffectKernel? Voice { get; internal set; }

    /// <summary>The voice-range meter; named inputs only.</summary>
    public VoiceBandMeter? Band { get; internal set; }

    // Linear multipliers, written lock-free from the control thread (a torn or
    // one-block-late read of a volatile float is tolerated by design).
    private volatile float _volume = 1f;
    private volatile bool _muted;
    private volatile float _duck = 1f;
    private volatile int _role = -1;           // AudioSourceRole as int, -1 = unset
    private volatile bool _carriesProgram = true;

    public float Volume { get => _volume; set => _volume = Math.Clamp(value, 0f, 3.9810717f); }
    public bool Muted { get => _muted; set => _muted = value; }

    /// <summary>Ducking multiplier applied to Crowd-role sources by the mixer.</summary>
    public float DuckGain { get => _duck; internal set => _duck = value; }

    /// <summary>
    /// Feed-time level emphasis (1 = none) applied before mixing. Lets a host
    /// clear feed audio up against an exciting program bed (a sting) without
    /// riding the user's own fader level. Not metered — meters stay
    /// source-calibrated for the VU cluster.
    /// </summary>
    public float StandbyGain { get; set; } = 1f;

    /// <summary>The source's role, when it has one. One writer (the
    /// host), so the atomic store/load is enough.</summary>
    public AudioSourceRole? Role
    {
        // A negative store means unset; any non-negative value is cast back to the enum.
        get { var r = _role; return r < 0 ? null : (AudioSourceRole)r; }
        set => _role = value is null ? -1 : (int)value.Value;
    }

    /// <summary>
    /// Whether this source's audio passes into the live program (mix bus or
    /// return to guests). Mute and role gating are applied downstream in the
    /// mixer and always win. Standby feed sources set false while standby so
    /// they cannot bleed into the program; their meters are unaffected.
    /// </summary>
    public bool CarriesProgram
    {
        get => _carriesProgram;
        set => _carriesProgram = value;
    }

    // Smoothed live meters, written on the render thread, read by the UI.
    private volatile float _level;
    private volatile float _peak;
    private volatile float _linearRms;
    public float Level => _level;
    public float Peak => _peak;
    /// <summary>Unsmoothed linear RMS of the last render block — the
    /// ducking/voice-activity signal.</summary>
    public float LinearRms => _linearRms;

    /// <summary>What the mixer will apply next block.</summary>
    public float EffectiveGain => _muted ? 0f : _volume * _duck * StandbyGain;

    /// <summary>
    /// Three separate volatile stores, so a reader may see level and peak from different blocks.
    /// </summary>
    internal void SetMeters(float level, float peak, float rms)
    {
        _level = level;
        _peak = peak;
        _linearRms = rms;
    }

    internal void ZeroMeters()
    {
        _level = _peak = _linearRms = 0f;
        Hold.Reset();
    }

    /// <summary>Writer-thread entry: push a block by value.</summary>
    public void Write(ReadOnlySpan<float> left, ReadOnlySpan<float> right) => Ring.Write(left, right);
    /// <summary>
    /// The mono span is written to both channels, so the source sums equally into left and right.
    /// </summary>
    public void WriteMono(ReadOnlySpan<float> mono) => Ring.Write(mono, mono);
}

/// <summary>
/// Real-time mixer for the program branch: sources → per-source chain/delay →
/// gain sum → crowd ducking → master chain → loudness → program tap →
/// independent monitor output.
///
/// The master volume is a gain stage immediately before both the program taps
/// and the monitor, so local monitoring never lies about broadcast level.
///
/// Render is pull-model and block-based; sources are read allocation-free and
/// lock-free. Graph mutation copies the array under a control lock.
/// </summary>
public sealed class AudioMixer
{
    private readonly int _rate;
    private readonly int _maxFrames;
    private readonly DspTimings _timings;
    private readonly AudioTimings _audioTimings;
    /// <summary>
    /// Scratch buffers sized to maxBlockFrames. Process clamps frames so no span exceeds them.
    /// _scaledL/_scaledR are reused by both the return taps and the program taps in the same block.
    /// </summary>
    private readonly float[] _mixL, _mixR, _srcL, _srcR, _scaledL, _scaledR, _returnL, _returnR;
    private readonly EffectChain _master;
    private readonly LoudnessMeter _loudness;
    private readonly FeedbackDetector _feedback;
    private PeakHoldTracker _peakL, _peakR;
    /// <summary>
    /// Index of the first frame of the block being rendered; advanced only after the taps run.
    /// </summary>
    private long _frameIndex;
    private long _feedbackFrames;
    private float _fbPeak, _fbSumSq;
    /// <summary>
    /// Render clock built from rendered frame counts, not wall time.
    /// </summary>
    private double _clockSeconds;
    public VoiceEffectTargets VoiceTargets { get; } = new();
    private volatile bool _monitorMuted;
    private volatile float _processedL, _processedR;     // modulated + gain + crowd duck (broadcast meter)
    private volatile float _masterPeakL, _masterPeakR;
    private volatile bool _feedbackDetected;
    private int _readingSeq;                             // SeqLock over the reading below
    private volatile bool _loudnessResetRequested;

    // Master fade state. Written by the control thread, read by the render
    // thread — the same accepted races as _masterVolume.
    private volatile bool _fadeRequested;
    /// <summary>
    /// Written before the volatile _fadeRequested store and read only after the render thread's
    /// volatile load of it.
    /// </summary>
    private float _fadeTarget, _fadeStep;
    /// <summary>
    /// Render-thread only; recomputed each time a new fade request is picked up.
    /// </summary>
    private int _fadeBlocksLeft;
    private double _fadeSeconds;

    private readonly object _graphLock = new();
    private MixerSource[] _sources = Array.Empty<MixerSource>();   // copy-on-write snapshot
    private IProgramTap[] _taps = Array.Empty<IProgramTap>();       // loudness / HLS / PreviewTap
    private IProgramTap[] _returnTaps = Array.Empty<IProgramTap>(); // guest ProgramFeed: post-modulation
    private readonly CrowdDucker _ducker = new();
    private volatile float _masterVolume = 1f;
    private volatile float _monitorVolume = 1f;
    private volatile SportsAudioSettings _sports = new();
    private DeviceAudioProfile _mixProfile = DeviceAudioProfile.Empty;
    private bool _mixChainOn = true;
    private LoudnessReading _reading = LoudnessReading.Silent;
    /// <summary>
    /// Hold in seconds, fall in dB per second; copied into every peak tracker each block.
    /// </summary>
    private double _peakHold = 1.5, _peakFall = 20;

    public AudioMixer(int sampleRate, int maxBlockFrames = 4096, DspTimings? dsp = null, AudioTimings? timings = null)
    {
        _rate = sampleRate;
        _maxFrames = maxBlockFrames;
        _timings = dsp ?? DspTimings.Default;
        _audioTimings = timings ?? AudioTimings.Default;
        _mixL = new float[maxBlockFrames];
        _mixR = new float[maxBlockFrames];
        _srcL = new float[maxBlockFrames];
        _srcR = new float[maxBlockFrames];
        _scaledL = new float[maxBlockFrames];
        _scaledR = new float[maxBlockFrames];
        _returnL = new float[maxBlockFrames];
        _returnR = new float[maxBlockFrames];
        _master = new EffectChain(sampleRate, _timings);
        _loudness = new LoudnessMeter(sampleRate);
        _feedback = new FeedbackDetector(_audioTimings.FeedbackWindow, _audioTimings.FeedbackHold);
        _peakL = default;
        _peakR = default;
    }

    public int SampleRate => _rate;

    public MixerSource AddSource(string key, SourceKind kind, MixerBus bus = MixerBus.Main,
        double ringSeconds = 0.25, double maxDelaySeconds = 0)
    {
        var source = new MixerSource(key, kind, bus, _rate, ringSeconds, maxDelaySeconds,
            _timings.DelayCrossfadeSeconds, _timings);
        if (kind is SourceKind.HardwareInput or SourceKind.NamedInput)
            source.Voice = new VoiceEffectKernel(_rate, VoiceTargets, 2);
        if (kind == SourceKind.NamedInput)
            source.Band = new VoiceBandMeter();
        // Copy-on-write: the render thread keeps whichever array it read, so a change takes effect
        // from the next block.
        lock (_graphLock)
        {
            var snapshot = _sources;
            var next = new MixerSource[snapshot.Length + 1];
            Array.Copy(snapshot, next, snapshot.Length);
            next[^1] = source;
            _sources = next;
        }
        return source;
    }

    public bool RemoveSource(string key)
    {
        lock (_graphLock)
        {
            // Removes every source with this key; AddSource does not enforce unique keys.
            var snapshot = _sources.Where(s => s.Key != key).ToArray();
            var changed = snapshot.Length != _sources.Length;
            _sources = snapshot;
            return changed;
        }
    }

    /// <summary>
    /// Lock-free read of the current snapshot; with duplicate keys the first match wins.
    /// </summary>
    public MixerSource? Source(string key) => Array.Find(_sources, s => s.Key == key);

    public IReadOnlyList<MixerSource> Sources => _sources;

    public void AddTap(IProgramTap tap)
    {
        lock (_graphLock)
        {
            var snapshot = _taps;
            var next = new IProgramTap[snapshot.Length + 1];
            Array.Copy(snapshot, next, snapshot.Length);
            next[^1] = tap;
            _taps = next;
        }
    }

    public void RemoveTap(IProgramTap tap)
    {
        // Removes every entry that is reference-equal to the tap.
        lock (_graphLock) _taps = _taps.Where(t => !ReferenceEquals(t, tap)).ToArray();
    }

    /// <summary>
    /// Register a post-modulation program feed — the guest ProgramFeed. It
    /// receives the master-attenuated program ahead of the loudness
    /// measurement, before the guest-bus return is added.
    /// </summary>
    public void AddReturnFeedTap(IProgramTap tap)
    {
        lock (_graphLock)
        {
            var snapshot = _returnTaps;
            var next = new IProgramTap[snapshot.Length + 1];
            Array.Copy(snapshot, next, snapshot.Length);
            next[^1] = tap;
            _returnTaps = next;
        }
    }

    public void RemoveReturnFeedTap(IProgramTap tap)
    {
        lock (_graphLock) _returnTaps = _returnTaps.Where(t => !ReferenceEquals(t, tap)).ToArray();
    }

    /// <summary>
    /// Clamps and re-applies the master chain at once. A running fade keeps stepping from this new
    /// value and still lands on its target.
    /// </summary>
    public float MasterVolume { get => _masterVolume; set { _masterVolume = Math.Clamp(value, 0f, 4f); ApplyMasterChain(); } }

    /// <summary>
    /// Self-terminating master-volume fade, advanced deterministically inside
    /// the render loop (no ramp timer). The target snaps exactly at the end;
    /// interruption by a direct <see cref="MasterVolume"/> assignment is
    /// tolerated (the fade simply resumes from the new value).
    /// </summary>
    public void FadeMasterTo(float target, double seconds)
    {
        // Only records the request; the render thread picks it up at the start of its next block.
        _fadeTarget = Math.Clamp(target, 0f, 4f);
        _fadeSeconds = Math.Max(0, seconds);
        _fadeRequested = true;
    }

    /// <summary>Advance an in-progress fade by one render block, in equal
    /// linear steps.</summary>
    private void AdvanceFade(int frames)
    {
        if (_fadeRequested)
        {
            _fadeRequested = false;
            // Blocks are rounded up and there is at least one. Example: 2 s at 48000 Hz in
            // 1024-frame blocks gives 96000 / 1024 = 93.75, so 94 blocks. A zero-second fade snaps
            // in one block.
            var blocks = Math.Max(1, (int)Math.Ceiling(_fadeSeconds * _rate / Math.Max(1, frames)));
            _fadeBlocksLeft = blocks;
            // The step is taken from the volume at pickup, not at the time of the request.
            _fadeStep = (_fadeTarget - _masterVolume) / blocks;
        }
        if (_fadeBlocksLeft <= 0) return;
        _fadeBlocksLeft--;
        // The last block assigns the target exactly, so accumulated float error never leaves the
        // fade short.
        var next = _fadeBlocksLeft == 0 ? _fadeTarget : _masterVolume + _fadeStep;
        _masterVolume = Math.Clamp(next, 0f, 4f);
        ApplyMasterChain();
    }

    public float MonitorVolume { get => _monitorVolume; set => _monitorVolume = Math.Clamp(value, 0f, 1f); }
    public bool MonitorMuted { get => _monitorMuted; set => _monitorMuted = value; }

    /// <summary>
    /// Full local-monitor attenuation: master × monitor fader × mute.
    /// Broadcast output (HLS, loudness, program taps) never includes the
    /// monitor fader or mute.
    /// </summary>
    public float MonitorGain => GainStaging.MonitorGain(_masterVolume, _monitorVolume, _monitorMuted);

    /// <summary>
    /// Select the device preset driving the master chain. The mixer owns the
    /// master EffectChain outright and re-applies it with the current master
    /// volume.
    /// </summary>
    public void SetMasterProfile(DeviceAudioProfile profile, bool chainOn)
    {
        _mixProfile = profile;
        _mixChainOn = chainOn;
        ApplyMasterChain();
    }

    private void ApplyMasterChain()
    {
        // Master stage split: only the fader part drives the master chain.
        GainStaging.Split(_masterVolume, out _, out var masterFader);
        _master.Apply(ChainParams.From(_mixProfile, _mixChainOn, masterFader));
    }

    /// <summary>Sports live-audio control surface (brief §15.8), control thread.</summary>
    public void SetSports(SportsAudioSettings s) => _sports = s;

    /// <summary>
    /// Takes effect from the next rendered block, for master and source meters alike.
    /// </summary>
    public void ConfigureMeters(double holdSeconds, double fallDbPerSecond)
    { _peakHold = holdSeconds; _peakFall = fallDbPerSecond; }

    public float ProcessedLeft => _processedL;
    public float ProcessedRight => _processedR;
    public float MasterPeakLeft => _masterPeakL;
    public float MasterPeakRight => _masterPeakR;
    public bool FeedbackDetected => _feedbackDetected;

    /// <summary>
    /// Latest loudness reading, SeqLock-consistent across all its values and
    /// lock-free for any number of readers. Raw <c>ref</c> field access on the
    /// 64-bit members would be a torn read on 32-bit ARM — the property
    /// removes that hazard.
    /// </summary>
    public LoudnessReading Loudness
    {
        get
        {
            while (true)
            {
                var seq1 = Volatile.Read(ref _readingSeq);
                // An odd count means a publish is in progress, so spin until it completes.
                if ((seq1 & 1) != 0) continue;                 // writer mid-update
                var snapshot = _reading;
                // The copy must finish before the count is re-read; a changed count means it may
                // be mixed and is retried.
                Thread.MemoryBarrier();
                if (Volatile.Read(ref _readingSeq) == seq1) return snapshot;
            }
        }
    }

    public void ResetLoudness()
    {
        // Only records the request; the render thread resets and publishes on its next block.
        _loudnessResetRequested = true;
    }

    /// <summary>The crowd ducker's current gain.</summary>
    public double CrowdDuckGain => _ducker.Gain;

    /// <summary>
    /// Render one block of program. Hands the master-attenuated program to the
    /// return taps, then to the program taps, and writes the monitor output.
    /// Taps run inline; route them to other threads without blocking.
    /// </summary>
    public void Process(int frames, Span<float> monL, Span<float> monR)
    {
        // Longer requests are truncated to the scratch-buffer size; the caller receives only that
        // many monitor frames.
        if (frames > _maxFrames) frames = _maxFrames;
        var blockSeconds = frames / (double)_rate;
        // The clock advances before now is taken, so now marks the end of this block while
        // _frameIndex marks its start.
        _clockSeconds += blockSeconds;
        var now = TimeSpan.FromSeconds(_clockSeconds);

        var mixL = _mixL.AsSpan(0, frames);
        var mixR = _mixR.AsSpan(0, frames);
        mixL.Clear();
        mixR.Clear();
        // The fade step runs before any read of _masterVolume, so the master chain and the
        // attenuation below see the same value this block.
        AdvanceFade(frames);

        var returnL = _returnL.AsSpan(0, frames);
        var returnR = _returnR.AsSpan(0, frames);
        returnL.Clear();
        returnR.Clear();

        // Read once, so every stage in this block sees the same source set even if the graph
        // changes meanwhile.
        var sources = _sources;
        foreach (var source in sources)
            PullSource(source, frames, blockSeconds, mixL, mixR, returnL, returnR);

        // Must follow the pulls because it uses this block's LinearRms. The resulting DuckGain
        // reaches EffectiveGain on the next block.
        UpdateDucking(sources, now);

        _master.Process(mixL, mixR);

        // Return taps (guest ProgramFeed): post-modulation, master-attenuated.
        // The scaled copy leaves the main mix untouched for what follows.
        var returnTaps = _returnTaps;
        // Read once so the return taps, meters, program taps and monitor all use one attenuation.
        var masterAttenuation = GainStaging.MasterAttenuation(_masterVolume);
        if (returnTaps.Length > 0)
        {
            var info = new ProgramBlockInfo(_rate, _frameIndex, now, masterAttenuation, _masterVolume);
            var sL = _scaledL.AsSpan(0, frames);
            var sR = _scaledR.AsSpan(0, frames);
            for (int i = 0; i < frames; i++)
            {
                sL[i] = mixL[i] * masterAttenuation;
                sR[i] = mixR[i] * masterAttenuation;
            }
            // The same scaled buffers are overwritten for the program taps below, so a return tap
            // must copy anything it keeps past this call.
            foreach (var tap in returnTaps) tap.OnProgram(sL, sR, in info);
        }

        // Feed-return joins after the point the guests receive, so a caller's
        // mix-minus return can never be re-sent to the caller in the ProgramFeed.
        for (int i = 0; i < frames; i++)
        {
            mixL[i] += returnL[i];
            mixR[i] += returnR[i];
        }

        // Loudness is measured after the guest return joins and before master attenuation.
        if (_loudnessResetRequested)
        {
            _loudnessResetRequested = false;
            _loudness.Reset();
        }
        _loudness.Process(mixL, mixR);
        Interlocked.Increment(ref _readingSeq);                // now odd: stale
        _reading = _loudness.Reading;
        Interlocked.Increment(ref _readingSeq);                // even: consistent snapshot

        // Broadcast-bus meters — crowd ducking included, fader/monitor not.
        _peakL.HoldSeconds = _peakR.HoldSeconds = _peakHold;
        _peakL.FallDbPerSecond = _peakR.FallDbPerSecond = _peakFall;
        // Master peaks are taken before master attenuation, unlike the processed RMS below.
        // The trackers hold the normalized meter value; the published peaks stay linear.
        _peakL.Update(DbfsScale.Normalized(LevelMath.SamplePeak(mixL)), blockSeconds);
        _peakR.Update(DbfsScale.Normalized(LevelMath.SamplePeak(mixR)), blockSeconds);
        _masterPeakL = _peakL.Peak > 0 ? DbfsScale.DbToLinear(DbfsScale.Dbfs(_peakL.Peak)) : 0f;
        _masterPeakR = _peakR.Peak > 0 ? DbfsScale.DbToLinear(DbfsScale.Dbfs(_peakR.Peak)) : 0f;
        _processedL = DbfsScale.Normalized(LevelMath.Rms(mixL)) * masterAttenuation;
        _processedR = DbfsScale.Normalized(LevelMath.Rms(mixR)) * masterAttenuation;

        // Only the left channel feeds the detector, before master attenuation.
        FeedFeedback(mixL, now);

        // Scaled copy: the shared program must never carry monitor settings,
        // and no receiving tap may write into the mixer's working buffers.
        var outL = _scaledL.AsSpan(0, frames);
        var outR = _scaledR.AsSpan(0, frames);
        for (int i = 0; i < frames; i++)
        {
            outL[i] = mixL[i] * masterAttenuation;
            outR[i] = mixR[i] * masterAttenuation;
        }

        var info2 = new ProgramBlockInfo(_rate, _frameIndex, now, masterAttenuation, _masterVolume);
        foreach (var tap in _taps) tap.OnProgram(outL, outR, in info2);

        // Monitor: master × monitor fader × mute, its own trim, never broadcast.
        var monitorGain = _monitorMuted ? 0f : Math.Clamp(_monitorVolume, 0f, 1f);
        // Bounded by the caller's span lengths; monR is checked separately, so a shorter right
        // span is filled only as far as it reaches.
        for (int i = 0; i < frames && i < monL.Length; i++)
        {
            monL[i] = outL[i] * monitorGain;
            if (i < monR.Length) monR[i] = outR[i] * monitorGain;
        }

        _frameIndex += frames;
    }

    private void PullSource(MixerSource s, int frames, double blockSeconds,
        Span<float> mixL, Span<float> mixR, Span<float> guestL, Span<float> guestR)
    {
        var l = _srcL.AsSpan(0, frames);
        var r = _srcR.AsSpan(0, frames);
        // Only an empty read counts as silence; a partial read resets the timeout.
        var got = s.Ring.Read(l, r);
        if (got == 0)
        {
            s.SilentFor += TimeSpan.FromSeconds(blockSeconds);
            if (s.SilentFor >= _audioTimings.SourceMeterSilenceTimeout) s.ZeroMeters();
        }
        else
        {
            s.SilentFor = TimeSpan.Zero;
        }

        s.Delay?.Process(l, r);
        // The band meter runs before voice processing and the chain, so it measures the
        // unprocessed input.
        s.Band?.Process(l, _rate);     // pre-effects, metering-only analysis
        s.Voice?.Process(l, r);        // eligibility enforced by the kernel
        if (s.UseChain) s.Chain.Process(l, r);

        // Unsmoothed level/peak for the ducking detector and the source meter.
        var rmsL = LevelMath.Rms(l);
        var rmsR = LevelMath.Rms(r);
        // The louder channel drives both the ducking signal and the meter.
        var block = MathF.Max(rmsL, rmsR);

        // The source meter follows the fader (clamped to unity), not mute or ducking.
        var gain = s.EffectiveGain;
        // Past the silence timeout the level is forced to zero every block, matching what
        // ZeroMeters set.
        var post = got == 0 && s.SilentFor >= _audioTimings.SourceMeterSilenceTimeout
            ? 0f : DbfsScale.Normalized(block) * Math.Clamp(s.Volume, 0f, 1f);
        var postPeak = DbfsScale.Normalized(MathF.Max(LevelMath.SamplePeak(l), LevelMath.SamplePeak(r)))
                       * Math.Clamp(s.Volume, 0f, 1f);
        s.Hold.HoldSeconds = _peakHold;
        s.Hold.FallDbPerSecond = _peakFall;
        s.Hold.Update(postPeak, blockSeconds);
        s.SetMeters(post, s.Hold.Peak, block);

        // PreviousGain is left untouched while standby, so a return to program ramps from the last
        // gain actually applied.
        if (!s.CarriesProgram) return;   // standby: metered, but no program audio

        // Smooth the gain change across the block to avoid zipper noise.
        var previous = s.PreviousGain;
        var target = gain;
        s.PreviousGain = target;
        var bus = s.Bus == MixerBus.Guest ? guestL : mixL;
        var busR = s.Bus == MixerBus.Guest ? guestR : mixR;

        // Constant gain avoids the ramp; a gain held at zero skips summing altogether.
        if (previous == target)
        {
            if (target == 0f) return;
            for (int i = 0; i < frames; i++)
            {
                bus[i] += l[i] * target;
                busR[i] += r[i] * target;
            }
            return;
        }

        // Linear ramp ending exactly on target. Example: previous 0, target 1, 4 frames gives
        // gains of 0.25, 0.5, 0.75 and 1.0.
        var step = (target - previous) / frames;
        var cursor = previous;
        for (int i = 0; i < frames; i++)
        {
            cursor += step;
            var g = cursor;
            bus[i] += l[i] * g;
            busR[i] += r[i] * g;
        }
    }

    /// <summary>
    /// Apply the ducker to crowd-role sources. Consults the atomic role, the
    /// atomic mute and the immutable settings snapshot, and never locks; it
    /// runs before the loudness accumulation.
    /// </summary>
    private void UpdateDucking(MixerSource[] sources, TimeSpan now)
    {
        var settings = _sports;
        bool announcerPresent = false;
        if (settings.DuckingEnabled)
        {
            // Any one unmuted announcer above the threshold, compared in dBFS, is enough.
            foreach (var s in sources)
                if (s.Role == AudioSourceRole.Announcer && !s.Muted && CrowdDucker.Dbfs(s.LinearRms) > settings.ThresholdDB)
                    announcerPresent = true;
        }
        // With ducking disabled, announcerPresent stays false, so the ducker is updated as if
        // nobody is speaking.
        var duck = (float)_ducker.Update(now.TotalSeconds, announcerPresent, settings);
        foreach (var s in sources)
            s.DuckGain = s.Role == AudioSourceRole.Crowd ? duck : 1f;
    }

    /// <summary>
    /// Continuous feedback analysis over the post-master program, accumulated
    /// into blocks of the configured sample-frame count; the peak-to-RMS ratio
    /// carries the evidence.
    /// </summary>
    private void FeedFeedback(ReadOnlySpan<float> mixL, TimeSpan now)
    {
        var peak = LevelMath.SamplePeak(mixL);
        // Peak and energy accumulate across blocks until the configured frame count is reached.
        if (peak > _fbPeak) _fbPeak = peak;
        foreach (var x in mixL) _fbSumSq += x * x;
        _feedbackFrames += mixL.Length;
        if (_feedbackFrames >= _audioTimings.FeedbackSampleFrames)
        {
            // RMS over every accumulated frame. Example: a 4096-frame window with 1024-frame
            // blocks is evaluated every fourth block.
            var rms = MathF.Sqrt(_fbSumSq / _feedbackFrames);
            _feedbackDetected = _feedback.Add(_fbPeak, rms, now);
            _feedbackFrames = 0;
            // _feedbackDetected keeps its last verdict until the next window completes.
            _fbPeak = _fbSumSq = 0;
        }
    }

    public void ResetMeters()
    {
        foreach (var s in _sources) s.ZeroMeters();
        _peakL.Reset();
        _peakR.Reset();
        _processedL = _processedR = _masterPeakL = _masterPeakR = 0f;
    }
}
