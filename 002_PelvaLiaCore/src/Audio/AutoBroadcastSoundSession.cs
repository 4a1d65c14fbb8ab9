namespace PelvaLia.Core.Audio;

/// <summary>
/// The Auto Sound Check state machine. Pure: it doesn't know about audio devices or the
/// DSP host. The caller feeds it samples (it listens as an <see cref="IInputTap"/>) and
/// gives it profile-chain accessors when applying.
///
/// It listens BEFORE the chain rather than after: the recommendation wants to know what
/// the room sounds like raw, and analysing the post-chain signal would partly measure the
/// recommendation's own last write.
/// </summary>
public sealed class AutoBroadcastSoundSession : IInputTap
{
    // The tap fires on the audio thread, Finish() on the UI thread. The analysis itself
    // runs off the audio thread.
    private readonly List<float> _left = new List<float>();
    private readonly List<float> _right = new List<float>();
    private double _rate = 48000;

    private TimeSpan _startedAt;
    private double _seconds;
    private PelvaLia.Core.Settings.AudioContentType _contentType;
    private double _character = 0.5;
    private readonly object _lock = new object();

    public AutoSoundPhase Phase { get; private set; } = new AutoSoundPhase.Idle();

    /// <summary>What was there before Apply. Restorable.</summary>
    public DeviceAudioProfile? ProfileBeforeApply { get; private set; }

    /// <summary>The chain we wrote to. Revert and the comparison write back into it.</summary>
    private IAudioProfileChain? _applied;

    public bool DidApply { get; private set; }

    public bool IsRunning => Phase is AutoSoundPhase.Listening or AutoSoundPhase.Analysing;


    public void Start(
        PelvaLia.Core.Settings.AudioContentType type,
        double character,
        TimeSpan now,
        double seconds = 25)
    {
        // A Listening or Analysing run is never restarted. A Finished or Failed one is, and that
        // forgets the pre-apply profile, so Revert then does nothing.
        if (IsRunning)
        {
            return;
        }

        _contentType = type;
        _character = character;
        _seconds = seconds;
        _startedAt = now;

        lock (_lock)
        {
            _left.Clear();
            _right.Clear();
        }

        DidApply = false;
        ProfileBeforeApply = null;

        Phase = new AutoSoundPhase.Listening(seconds);
    }

    /// <summary>
    /// Stops listening without applying anything. Dispose/teardown: a cancelled run just
    /// returns to Idle rather than sitting at Listening against a session that's gone.
    /// </summary>
    public void Cancel()
    {
        lock (_lock)
        {
            _left.Clear();
            _right.Clear();
        }

        Phase = new AutoSoundPhase.Idle();
    }

    public void OnInput(ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
    {
        // Only Listening collects. Once Finish moves the phase on, later callbacks are dropped.
        if (Phase is not AutoSoundPhase.Listening)
        {
            return;
        }

        lock (_lock)
        {
            // Only the latest callback's rate is kept, and the whole buffer is analysed at it.
            _rate = sampleRate;
            foreach (float s in left) _left.Add(s);
            foreach (float s in right) _right.Add(s);
        }
    }

    /// <summary>Returns true once the window has elapsed.</summary>
    public bool Tick(TimeSpan now)
    {
        if (Phase is not AutoSoundPhase.Listening)
        {
            return false;
        }

        double remaining = _seconds - (now - _startedAt).TotalSeconds;
        if (remaining <= 0)
        {
            // The phase stays Listening here, so samples keep arriving past the window until
            // Finish is called.
            return true;
        }

        Phase = new AutoSoundPhase.Listening(remaining);
        return false;
    }

    public AutoSoundPhase Finish()
    {
        float[] left, right;
        double sampleRate;

        lock (_lock)
        {
            left = _left.ToArray();
            // If the channels fell out of step, the right channel is discarded and the analysis
            // runs on the left alone, passed as null rather than empty.
            right = _right.Count == _left.Count ? _right.ToArray() : Array.Empty<float>();
            sampleRate = _rate;
            _left.Clear();
            _right.Clear();
        }

        Phase = new AutoSoundPhase.Analysing();

        // This runs outside the lock, so the tap is never blocked by the analysis.
        AudioAnalysis analysis = BroadcastSoundAnalysis.Analyse(left, right.Length != 0 ? right : null, sampleRate);
        if (!analysis.IsUsable)
        {
            Phase = new AutoSoundPhase.Failed(
                "Only " + analysis.Duration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s of audio arrived. Check the input is live and try again.");
            return Phase;
        }

        var recommendation = BroadcastSoundRecommender.Recommend(analysis, _contentType, _character);
        Phase = new AutoSoundPhase.Finished(analysis, recommendation);
        return Phase;
    }

    /// <summary>
    /// Fires when Apply hands the profile to the main-mix chain, so the UI can reconcile
    /// with the settings.
    /// </summary>
    public Action<DeviceAudioProfile, AudioAnalysis>? OnMainMixApplied { get; set; }

    /// <summary>
    /// Fires when Revert puts back a main-mix profile. This is for anything shadowing the
    /// engine profile that the write doesn't update.
    /// </summary>
    public Action? OnMainMixReverted { get; set; }

    /// <summary>Is the realtime processing switched on. A setting, not the DSP.</summary>
    public Func<bool>? GetMixProcessing { get; set; }

    /// <summary>
    /// Main mix only: switches the realtime processing setting. Persisted, so Revert puts
    /// back what Apply found.
    /// </summary>
    public Action<bool>? SetMixProcessing { get; set; }

    /// <summary>
    /// Applies into whatever chain the caller supplies. On the main mix it also switches
    /// realtime processing on, so the applied profile is actually heard.
    /// </summary>
    public void Apply(IAudioProfileChain chain)
    {
        if (Phase is not AutoSoundPhase.Finished finished || DidApply)
        {
            return;
        }

        // Read before writing, so Revert and BeginCompare have the old profile to put back.
        ProfileBeforeApply = chain.Read();
        _applied = chain;
        chain.Write(finished.Recommendation.Profile);
        if (chain.IsMainMix)
        {
            // Captured before forcing processing on. If there is no getter it stays null and
            // Revert leaves the switch alone.
            _mixProcessingBeforeApply = GetMixProcessing?.Invoke();
            SetMixProcessing?.Invoke(true);
            OnMainMixApplied?.Invoke(finished.Recommendation.Profile, finished.Analysis);
        }
        DidApply = true;
    }

    /// <summary>Puts back what Apply found.</summary>
    public void Revert()
    {
        if (ProfileBeforeApply is null || _applied is null)
        {
            return;
        }

        // The reverted callback runs before the old profile is written back.
        if (_applied.IsMainMix)
        {
            OnMainMixReverted?.Invoke();
        }

        // ProfileBeforeApply and _applied stay set, so a second Revert writes the old profile
        // again.
        _applied.Write(ProfileBeforeApply);
        if (_mixProcessingBeforeApply is { } was)
        {
            SetMixProcessing?.Invoke(was);
        }
        _mixProcessingBeforeApply = null;
        DidApply = false;
    }

    /// <summary>
    /// What Apply found the realtime processing switch at, restored by Revert.
    /// </summary>
    private bool? _mixProcessingBeforeApply;

    // The comparison lets the user flip between the profile before and after applying.

    /// <summary>Hand the chain the BEFORE profile. Dry of the recommendation, not of the listener.</summary>
    public bool BeginCompare()
    {
        // After Revert (DidApply false) or a restart there is nothing to compare against.
        if (!DidApply || ProfileBeforeApply is null || _applied is null || Phase is not AutoSoundPhase.Finished)
        {
            return false;
        }

        _applied.Write(ProfileBeforeApply);
        return true;
    }

    public void EndCompare()
    {
        // After Revert this does nothing, so ending a comparison cannot re-apply a reverted
        // recommendation.
        if (!DidApply)
        {
            return;
        }

        if (_applied is not null && Phase is AutoSoundPhase.Finished { Recommendation: var r })
        {
            _applied.Write(r.Profile);
        }
    }
}
