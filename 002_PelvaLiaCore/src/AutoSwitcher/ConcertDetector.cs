/*
 * Analyzes the audience microphone one buffer at a time to decide when the program camera should
 * cut. Each buffer passes through a vocal high-pass, a beat-smoothed loudness meter and a
 * BeatTracker. Each tracked beat advances a shot counter; near the drawn shot length, a cut is
 * scheduled on the next grid beat, minus a lead of a few frames. Pending cuts fire from
 * ProcessSamples or Poll once their time has passed. Manual taps and vocal onsets can also start a
 * shot. All state sits behind one lock, and events are raised only after it is released, so
 * handlers may call back in.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Music-aware camera switching for concerts: finds the *steady* beat under build-up and
/// drops, starts each new camera on a musically sensible (random) cut, and can punch in on a
/// vocal onset.
/// </summary>
public sealed class ConcertDetector
{
    /// <summary>
    /// Source of the two unit draws behind every shot length; a caller can inject a fixed source in
    /// place of the shared system one.
    /// </summary>
    private readonly IRandomSource _random;
    private readonly ConcertDetectorTimings _t;
    /// <summary>
    /// Every public member takes this lock. Callbacks are collected while it is held and invoked
    /// after it is released.
    /// </summary>
    private readonly object _gate = new();

    public ConcertDetector(IRandomSource? random = null, ConcertDetectorTimings? timings = null)
    {
        _random = random ?? SystemRandomSource.Instance;
        _t = timings ?? new ConcertDetectorTimings();
    }

    /// <summary>Beats without a steady grid after which the song counts as ended.</summary>
    private const double SongEndBeats = 8;

    /// <summary>
    /// Pacing and tracker sensitivity use copies taken in SyncCachedSettings, but Paired, OnBeat,
    /// Analyze, DetectSolo and MaxHoldSeconds read this object directly on each call.
    /// </summary>
    public ConcertDetectorSettings Settings { get; } = new();

    /// <summary>
    /// Per-instance copy of the tracker tuning, refreshed from <see cref="Settings"/> on the
    /// control thread via <see cref="SyncCachedSettings"/>.
    /// </summary>
    private BeatTracker.Tuning _trackerTuning = new();

    /// <summary>Manual taps kept for the tempo estimate.</summary>
    private const int TapsKept = 8;

    /// <summary>Timestamps of recent manual switches -- see <see cref="TapToSync"/>.</summary>
    private readonly List<double> _tapTimes = new();

    // ---- Switching cadence ----------------------------------------------------------------
    private bool _isActive;
    /// <summary>
    /// Set by taps and vocal onsets; cleared only by Start and Stop.
    /// </summary>
    private bool _isSolo;
    private bool _isPhaseLocked;
    private bool _holdingThroughBuild;
    private bool _isFollowingTap;
    /// <summary>
    /// True once a cut has been scheduled ahead of its boundary beat, so that beat restarts the
    /// shot count at zero instead of adding one.
    /// </summary>
    private bool _earlyCutPending;

    private double _detectedBpm, _beatPeriod, _lastSteadyBeatAt;
    /// <summary>
    /// Internal period used for energy smoothing and song-end timing; unlike _beatPeriod it is set
    /// by taps as well as beats.
    /// </summary>
    private double _cachedBeatPeriod, _lastBufferDuration;

    /// <summary>
    /// Beats the current shot should last, redrawn after every cut.
    /// </summary>
    private int _targetBeats = 8;
    private int _beatsSinceSwitch;

    /// <summary>Smoothed level (dB) at each recent beat.</summary>
    private readonly List<double> _songEnergyPerBeat = new();

    private double _energySmoothedDb;
    private bool _energyPrimed;
    private bool _energyTracked;
    /// <summary>
    /// 0 to 1 position of the smoothed level within the song's recent range; 0.5 until enough beats
    /// exist.
    /// </summary>
    private double _energyNormalized = 0.5;

    /// <summary>(timestamp, energy) of recent beats, for the we're-near-a-drop test.</summary>
    private readonly List<(double T, double Energy)> _energyTrail = new();

    private EnergyLevel? _energyLevel;
    private int _shotTargetBeats;

    /// <summary>
    /// Created on the first analyzed buffer and rebuilt when the sample rate changes, which
    /// discards its grid.
    /// </summary>
    private BeatTracker? _tracker;

    /// <summary>
    /// Time the steady grid first went missing, for the song-end test.
    /// </summary>
    private double? _beatLostAt;
    /// <summary>
    /// Absolute time at which a lead-in cut should fire; consumed by Poll or ProcessSamples,
    /// whichever sees it due first.
    /// </summary>
    private double? _scheduledCutAt;

    private MusicPacing _pacing = MusicPacing.Default;

    public event Action? OnBeatSwitch;
    public event Action? OnVocalSwitch;

    public bool IsActive { get { lock (_gate) return _isActive; } }
    public double DetectedBpm { get { lock (_gate) return _detectedBpm; } }
    public bool IsSolo { get { lock (_gate) return _isSolo; } }
    public bool IsPhaseLocked { get { lock (_gate) return _isPhaseLocked; } }
    public EnergyLevel? EnergyLevel { get { lock (_gate) return _energyLevel; } }
    public int ShotTargetBeats { get { lock (_gate) return _shotTargetBeats; } }
    public double BeatPeriod { get { lock (_gate) return _beatPeriod; } }

    public bool HoldingThroughBuild { get { lock (_gate) return _holdingThroughBuild; } }
    public bool IsFollowingTap { get { lock (_gate) return _isFollowingTap; } }
    public double LastSteadyBeatAt { get { lock (_gate) return _lastSteadyBeatAt; } }

    public double? MaxHoldSeconds
    {
        get
        {
            // With MaxShotBeats 16 and a 0.5 s period this gives 8 s; null until a period is
            // known, and at least one beat.
            lock (_gate)
                return _beatPeriod > 0 ? Math.Max(Settings.MaxShotBeats, 1) * _beatPeriod : null;
        }
    }

    public double? NextScheduledCutAt { get { lock (_gate) return _scheduledCutAt; } }

    /// <summary>Vocal transient detection state.</summary>
    private float _vocalLpfState; // one-pole low-pass kept between buffers
    /// <summary>
    /// The quiet spell must last VocalQuietSeconds of consecutive low-level buffers before an onset
    /// can fire.
    /// </summary>
    private bool _vocalArmed;     // armed once we've seen a quiet spell
    private double _vocalQuietSeconds;
    private double _lastVocalSwitchTime;
    private bool _hasLastVocalSwitch;
    private double _lastNow;

    /// <summary>
    /// Scratch buffers sized to the last buffer, reused to avoid per-buffer allocation.
    /// </summary>
    private float[] _vocalLpf = Array.Empty<float>();
    private float[] _vocalHpf = Array.Empty<float>();
    private float _alphaHpf, _betaHpf;
    private double _coefRate;

    public void Start()
    {
        lock (_gate)
        {
            _isActive = true;
            _isPhaseLocked = false;
            // Settings are synced before the reset so the fresh shot length is drawn with current
            // pacing.
            SyncCachedSettings();
            ResetAnalysisState();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _isActive = false;
            ResetAnalysisState();
            _detectedBpm = 0;
            _isSolo = false;
            _isPhaseLocked = false;
        }
    }

    /// <summary>
    /// Refresh every cached copy of <see cref="Settings"/> from the live source. Every trigger
    /// mode reads the detector's CACHED copies, not <see cref="Settings"/> live, so this must run
    /// on the control thread or a changed setting takes effect only after a stop/start.
    /// </summary>
    public void SyncCachedSettings()
    {
        lock (_gate)
        {
            var s = Settings;
            _pacing = new MusicPacing(
                s.BeatsPerSwitch, s.MinShotBeats, s.MaxShotBeats,
                s.VaryShotLength, s.EnergyPacingEnabled, s.MidEnergyScale, s.HighEnergyScale);
            // Only the steady-correlation threshold comes from Settings; other tuning fields keep
            // their values.
            _trackerTuning = _trackerTuning with
            {
                SteadyCorrelation = BeatTracker.Tuning.SteadyCorrelationFor(s.BeatSensitivity),
            };
            // A tracker created later in Analyze picks up _trackerTuning at construction.
            if (_tracker is not null) _tracker.Settings = _trackerTuning;
        }
    }

    /// <summary>Timestamps of recent manual switches -- intervals become the tempo.</summary>
    public void TapToSync(double? now = null)
    {
        // Captured inside the lock so OnBeatSwitch can be raised after it is released.
        bool switched;
        lock (_gate)
        {
            var stamp = now ?? _lastNow;
            var t = _trackerTuning;

            // A gap longer than the slowest allowed beat starts a new run of taps; with MinBpm 60
            // that is any gap over 1 s.
            if (_tapTimes.Count > 0 && stamp - _tapTimes[_tapTimes.Count - 1] > 60 / t.MinBpm)
                _tapTimes.Clear();

            _tapTimes.Add(stamp);
            if (_tapTimes.Count > TapsKept)
                _tapTimes.RemoveRange(0, _tapTimes.Count - TapsKept);

            // Only the first tap of a run cuts; later taps only refine the tempo.
            switched = _tapTimes.Count == 1;

            double? lockPeriod = null;
            if (_tapTimes.Count >= 2)
            {
                // Median of the gaps resists one sloppy tap: taps at 0, 0.5, 1.0, 1.6 give sorted
                // gaps 0.5, 0.5, 0.6 and median 0.5; an even count averages the two middle gaps.
                var intervals = _tapTimes.Zip(_tapTimes.Skip(1), (a, b) => b - a).OrderBy(x => x).ToList();
                int mid = intervals.Count / 2;
                double median = intervals.Count % 2 == 1 ? intervals[mid] : (intervals[mid - 1] + intervals[mid]) / 2;

                // A median outside the MinBpm to MaxBpm range leaves the grid alone.
                if (median >= 60 / t.MaxBpm && median <= 60 / t.MinBpm)
                    lockPeriod = median;
            }

            // A lone tap while the tracker is already following taps re-anchors the existing
            // period at this tap.
            if (lockPeriod is null && switched && _tracker is { IsFollowingTap: true, Grid: { } g })
                lockPeriod = g.Period;

            if (lockPeriod is double p && _tracker is not null)
            {
                _tracker.FollowTap(new BeatGrid(p, stamp, 1));
                _cachedBeatPeriod = p;
                _isFollowingTap = _tracker.IsFollowingTap;
                // Tempo is published only if the tracker accepted the tapped grid.
                if (_isFollowingTap)
                {
                    _detectedBpm = 60 / p;
                    _beatPeriod = p;
                }
            }

            _scheduledCutAt = null;
            _earlyCutPending = false;
            // Each tap in the run counts as one beat of the current shot, so the third tap leaves
            // the count at two.
            _beatsSinceSwitch = _tapTimes.Count - 1;
            if (switched) DrawNextShotLength();
            _isPhaseLocked = true;
        }

        if (switched) OnBeatSwitch?.Invoke();
    }

    public void ReleaseTap()
    {
        lock (_gate)
        {
            // Hands the grid back to the tracker's own detection.
            _tracker?.ReleaseTap();
            _tapTimes.Clear();
            _isFollowingTap = false;
        }
    }

    /// <summary>Reset everything that describes the song being played (beat grid, pacing, energy).</summary>
    private void ResetAnalysisState()
    {
        // Called under the lock from Start and Stop.
        _tracker?.Reset();
        _tapTimes.Clear();
        _isFollowingTap = false;

        _beatLostAt = null;
        _beatsSinceSwitch = 0;

        _vocalLpfState = 0;
        _vocalArmed = false;
        _vocalQuietSeconds = 0;
        _lastVocalSwitchTime = 0;
        _hasLastVocalSwitch = false;
        _scheduledCutAt = null;

        ResetPacingState();

        _energyLevel = null;
        _beatPeriod = 0;
        _holdingThroughBuild = false;
        // Publishes the length just drawn by ResetPacingState.
        _shotTargetBeats = _targetBeats;
    }

    /// <summary>Resets the pacing machinery without disturbing the live beat grid.</summary>
    private void ResetPacingState()
    {
        // Also run when a song ends, so energy history and period start over while the tracker
        // keeps its state.
        _earlyCutPending = false;
        _cachedBeatPeriod = 0;

        _energyPrimed = false;
        _energyTracked = false;
        _energyNormalized = 0.5;
        _energyTrail.Clear();
        _songEnergyPerBeat.Clear();

        var drawn = _random.NextUnit();
        var shape = _random.NextUnit();
        // No energy level is passed because the energy history was just cleared.
        _targetBeats = Paired(MusicCutPlanner.TargetBeats(_pacing, null, drawn, shape));
    }

    /// <summary>Bumps a paced odd length up (preferring down at the clamp).</summary>
    private int Paired(int beats)
    {
        // With PairBeats on, 7 becomes 8, but if MaxBeats is 7 it becomes 6; lengths under 2 and
        // even lengths pass through.
        if (!Settings.PairBeats || beats < 2 || beats % 2 == 0) return beats;
        if (beats + 1 > Math.Max(_pacing.MaxBeats, 2)) return beats - 1;
        return beats + 1;
    }

    private void DrawNextShotLength()
    {
        // Energy steers the length only after UpdateEnergyAtBeat has gathered 16 beats.
        EnergyLevel? level = _energyTracked
            ? MusicCutPlanner.EnergyLevelOf(_energyNormalized)
            : null;

        var drawn = _random.NextUnit();
        var shape = _random.NextUnit();
        _targetBeats = Paired(MusicCutPlanner.TargetBeats(_pacing, level, drawn, shape));
    }

    /// <summary>Fire a pending lead-in cut whose latency time has come due.</summary>
    public void Poll(double now)
    {
        // Lets a lead-in cut fire between audio buffers.
        bool fire = false;
        lock (_gate)
        {
            if (_scheduledCutAt is double at && now >= at)
            {
                _scheduledCutAt = null;
                // When inactive, a due cut is dropped without firing.
                fire = _isActive;
            }
        }
        if (fire) OnBeatSwitch?.Invoke();
    }

    /// <summary>
    /// Analyzes one buffer of the <b>audience</b> microphone (the concert track), according to
    /// <see cref="Settings"/>.
    /// </summary>
    public void ProcessSamples(ReadOnlySpan<float> mono, double sampleRate, float leftLevel, float rightLevel, double now)
    {
        List<Action>? toInvoke = null;

        lock (_gate)
        {
            if (_scheduledCutAt is double at && now >= at)
            {
                _scheduledCutAt = null;
                if (_isActive)
                    (toInvoke ??= new()).Add(() => OnBeatSwitch?.Invoke());
            }

            // Empty buffers skip analysis, which keeps Rms and UpdateEnergy from dividing by zero.
            if (_isActive && mono.Length > 0)
                Analyze(mono, sampleRate, leftLevel, rightLevel, now, ref toInvoke);
        }

        if (toInvoke is not null)
            foreach (var a in toInvoke) a();
    }

    private void Analyze(ReadOnlySpan<float> mono, double sampleRate, float leftLevel, float rightLevel, double now, ref List<Action>? callbacks)
    {
        int n = mono.Length;
        _lastNow = now;

        // Coefficient for a one-pole filter: a 300 Hz corner at 48000 Hz gives w about 1885 and
        // alpha about 0.038.
        if (_vocalLpf.Length != n || _coefRate != sampleRate)
        {
            _vocalLpf = new float[n];
            _vocalHpf = new float[n];
            double w = 2 * Math.PI * _t.VocalCornerHz;
            _alphaHpf = (float)(w / (w + sampleRate));
            _betaHpf = 1f - _alphaHpf;
            _coefRate = sampleRate;
        }

        if (_tracker is null || _tracker.SampleRate != sampleRate)
            _tracker = new BeatTracker(sampleRate, _trackerTuning);

        double bufferSeconds = n / sampleRate;

        float lp = _vocalLpfState;
        // The low-pass state carries across buffers so the filter has no seam at buffer edges.
        for (int i = 0; i < n; i++)
        {
            lp = _alphaHpf * mono[i] + _betaHpf * lp;
            _vocalLpf[i] = lp;
        }
        _vocalLpfState = lp;

        // Subtracting the low-passed signal leaves the high band whose RMS serves as the vocal
        // level.
        for (int i = 0; i < n; i++) _vocalHpf[i] = mono[i] - _vocalLpf[i];
        float vocalRms = Rms(_vocalHpf);

        // Must be set before UpdateEnergy, which uses it for its smoothing step.
        _lastBufferDuration = bufferSeconds;
        UpdateEnergy(mono);

        var beatsDetected = _tracker.Process(mono, now);

        // If the tracker dropped a tapped grid on its own, the tap run is discarded so the next
        // tap starts fresh.
        if (_isFollowingTap && !_tracker.IsFollowingTap)
        {
            _isFollowingTap = false;
            _tapTimes.Clear();
        }

        var grid = _tracker.Grid;
        // Every beat in this buffer sees the grid as it stands after the whole buffer.
        foreach (var beat in beatsDetected)
            OnBeat(beat, grid, now, ref callbacks);

        // Runs after the beats so a beat in this buffer counts before any song-end test.
        NoteSongEnd(grid is not null, now);

        if (Settings.VocalOnsetEnabled)
            DetectVocalOnset(vocalRms, bufferSeconds, now, ref callbacks);

        DetectSolo(leftLevel, rightLevel);
    }

    /// <summary>
    /// Callers pass non-empty arrays only, because Analyze skips empty buffers.
    /// </summary>
    private static float Rms(float[] data)
    {
        double sum = 0;
        foreach (var x in data) sum += (double)x * x;
        return (float)Math.Sqrt(sum / data.Length);
    }

    private void NoteSongEnd(bool steady, double now)
    {
        if (steady) { _beatLostAt = null; return; }
        // With no known period there is no beat count to measure the silence in.
        if (_cachedBeatPeriod <= 0) return;

        _beatLostAt ??= now;
        // At a 0.5 s period the grid must stay lost 4 s before the song is treated as over.
        if (now - _beatLostAt.Value < SongEndBeats * _cachedBeatPeriod) return;

        _beatLostAt = null;
        _beatsSinceSwitch = 0;
        // The tracker itself is not reset, so a steady grid that returns is used at once.
        ResetPacingState();
        _detectedBpm = 0;
        _beatPeriod = 0;
        _energyLevel = null;
        _holdingThroughBuild = false;
        _scheduledCutAt = null;
    }

    private void OnBeat(BeatTracker.Beat beat, BeatGrid? grid, double detectedAt, ref List<Action>? callbacks)
    {
        double t = beat.Time;
        double period = beat.Period;
        _cachedBeatPeriod = period;
        UpdateEnergyAtBeat(t);

        // The beat after an early-scheduled cut is the boundary the cut landed on, so it counts as
        // beat zero of the new shot.
        if (_earlyCutPending)
        {
            _earlyCutPending = false;
            _beatsSinceSwitch = 0;
        }
        else _beatsSinceSwitch += 1;

        // During a build or drop the shot is held, but never past MaxBeats.
        bool holding = Settings.HoldThroughBuilds
            && IsBuildingNow(t)
            && _beatsSinceSwitch < Math.Max(_pacing.MaxBeats, 1);

        bool fire = false;
        double? fireAt = null;

        if (!holding)
        {
            // With target 8, on beat 7 the cut is placed on the first grid beat after t plus half
            // a period, which is the next beat, moved earlier by CutLeadFrames.
            bool approachingTarget = _beatsSinceSwitch + 1 >= _targetBeats;
            double? target = approachingTarget && grid is { } g
                ? MusicCutPlanner.NextBeat(t + period / 2, g)
                : null;
            if (target is double boundary)
            {
                double frame = 1.0 / Math.Max(Settings.ProgramFrameRate, 1);
                fireAt = MusicCutPlanner.FireTime(
                    boundary, Settings.CutLeadFrames, Settings.ProgramFrameRate, frame);
                _earlyCutPending = true;
            }
            else if (_beatsSinceSwitch >= _targetBeats)
            {
                fire = true;
            }
        }

        if (fire || fireAt is not null)
        {
            // A scheduled cut leaves the count to the next beat through _earlyCutPending.
            if (fire) _beatsSinceSwitch = 0;
            DrawNextShotLength();
        }

        _detectedBpm = 60 / period;
        _lastSteadyBeatAt = detectedAt;
        _beatPeriod = period;
        _energyLevel = _energyTracked ? MusicCutPlanner.EnergyLevelOf(_energyNormalized) : null;
        _shotTargetBeats = _targetBeats;
        _holdingThroughBuild = holding;

        if (fire)
        {
            // An immediate cut cancels any lead-in still pending.
            _scheduledCutAt = null;
            (callbacks ??= new()).Add(() => OnBeatSwitch?.Invoke());
        }
        else if (fireAt is double at) _scheduledCutAt = at;
    }

    private void UpdateEnergy(ReadOnlySpan<float> samples)
    {
        double sumSq = 0;
        foreach (var x in samples) sumSq += (double)x * x;
        float rms = (float)Math.Sqrt(sumSq / samples.Length);
        // Silence is floored at -120 dB so the log stays finite.
        double db = 20 * Math.Log10(Math.Max(rms, 1e-6f));

        if (!_energyPrimed)
        {
            _energyPrimed = true;
            _energySmoothedDb = db;
            return;
        }

        double period = _cachedBeatPeriod;
        // Smoothing waits until a beat period is known, so the level holds the first buffer's
        // value until then.
        if (period <= 0 || _lastBufferDuration <= 0) return;

        // Time constant of eight beats: a 0.01 s buffer at a 0.5 s period gives alpha about
        // 0.0025.
        double alpha = 1 - Math.Exp(-_lastBufferDuration / (SongEndBeats * period));
        _energySmoothedDb += alpha * (db - _energySmoothedDb);
    }

    private void UpdateEnergyAtBeat(double timestamp)
    {
        // One sample per beat builds a level history that does not depend on buffer size.
        if (!_energyPrimed || _cachedBeatPeriod <= 0) return;

        _songEnergyPerBeat.Add(_energySmoothedDb);
        if (_songEnergyPerBeat.Count > _t.EnergyWindowBeats)
            _songEnergyPerBeat.RemoveRange(0, _songEnergyPerBeat.Count - _t.EnergyWindowBeats);

        // Fewer than 16 beats leaves the energy untracked and the level at 0.5.
        if (_songEnergyPerBeat.Count < 16) return;

        var sorted = _songEnergyPerBeat.OrderBy(x => x).ToList();
        // Percentiles by index: with 20 values the floor is element 0 and the peak element 18, so
        // single spikes are ignored.
        double floor = sorted[(int)((sorted.Count - 1) * 0.05)];
        double peak = sorted[(int)((sorted.Count - 1) * 0.95)];
        double range = peak - floor;

        // A range narrower than MinimumEnergyRangeDb counts as flat music and reads as mid energy.
        _energyNormalized = range >= _t.MinimumEnergyRangeDb
            ? Math.Min(1, Math.Max(0, (_energySmoothedDb - floor) / range))
            : 0.5;
        _energyTracked = true;

        _energyTrail.Add((timestamp, _energyNormalized));
        // The trail keeps eight beats, enough for the four-beat look-back in IsBuildingNow.
        double keep = SongEndBeats * _cachedBeatPeriod;
        while (_energyTrail.Count > 0 && timestamp - _energyTrail[0].T > keep)
            _energyTrail.RemoveAt(0);
    }

    private bool IsBuildingNow(double now)
    {
        double period = _cachedBeatPeriod;
        if (!_energyTracked || period <= 0) return false;
        // Compares current energy with the newest trail entry at least four beats old; if none is
        // that old there is no build.
        double lookBack = now - 4 * period;

        for (int i = _energyTrail.Count - 1; i >= 0; i--)
        {
            if (_energyTrail[i].T <= lookBack)
                return MusicCutPlanner.IsBuildOrDrop(_energyNormalized, _energyTrail[i].Energy);
        }
        return false;
    }

    private void DetectVocalOnset(float vocalRms, double bufferSeconds, double now, ref List<Action>? callbacks)
    {
        if (!_vocalArmed)
        {
            if (vocalRms < _t.VocalSilenceThreshold)
            {
                _vocalQuietSeconds += bufferSeconds;
                // The small tolerance lets summed buffer lengths reach the quiet time despite
                // rounding.
                if (_vocalQuietSeconds >= _t.VocalQuietSeconds - 1e-9) _vocalArmed = true;
            }
            else
            {
                // Any loud buffer restarts the quiet spell.
                _vocalQuietSeconds = 0;
            }
            return;
        }

        if (vocalRms > _t.VocalOnsetThreshold)
        {
            // A loud buffer inside the cooldown is ignored, but the detector stays armed for a
            // later one.
            if (_hasLastVocalSwitch && now - _lastVocalSwitchTime < _t.VocalOnsetCooldownSeconds) return;

            _lastVocalSwitchTime = now;
            _hasLastVocalSwitch = true;
            _vocalArmed = false;
            _vocalQuietSeconds = 0;

            // A vocal cut starts a new shot, so the beat count, early-cut flag and any pending
            // lead-in are cleared.
            _beatsSinceSwitch = 0;
            _earlyCutPending = false;
            DrawNextShotLength();
            _scheduledCutAt = null;
            _isPhaseLocked = true;

            (callbacks ??= new()).Add(() => OnVocalSwitch?.Invoke());
        }
    }

    private void DetectSolo(float left, float right)
    {
        float main, other;
        // Left or Right compares that channel against the other; any other setting puts the
        // average of both into main and other alike.
        switch (Settings.SoloMicChannel)
        {
            case ConcertMicChannel.Left: main = left; other = right; break;
            case ConcertMicChannel.Right: main = right; other = left; break;
            default: main = (left + right) / 2; other = main; break;
        }
        // Solo needs the main level above 0.05 and 1.4 times the other: left 0.2, right 0.1 passes
        // since 0.2 exceeds 0.14.
        _isSolo = main > Math.Max(other * 1.4f, 0.001f) && main > 0.05f;
    }
}

/// <summary>
/// Rolled-up camera health from a run of <see cref="CameraHealthSample"/>s, in plain words.
/// </summary>
public readonly record struct CameraHealthSummary(
    double CurrentFps,
    double AverageFps,
    double MinFps,
    int DropoutSeconds,
    double LastFrameAgo,
    HealthLevel Level)
{
    /// <summary>A short human word for the light.</summary>
    public string Label => Level switch
    {
        HealthLevel.Green => "Healthy",
        HealthLevel.Amber => "Degraded",
        _ => "Failing",
    };
}

/// <summary>One reading of a camera's feed.</summary>
public readonly record struct CameraHealthSample(double Timestamp, double Fps, bool HasFrames);
