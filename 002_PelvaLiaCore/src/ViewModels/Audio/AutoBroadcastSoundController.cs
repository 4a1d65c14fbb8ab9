using System.Runtime.CompilerServices;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// The brain behind "Analyze the audio and set this chain for me". It listens,
/// works out what this microphone and room need and what sort of speech this
/// is, and sets the chain below — applying that to the chain of the page it
/// was shown on. The timing is the model's (<see cref="AutoBroadcastSoundSession"/>);
/// this class owns the wall clock, the live-audio tap, the view state, the
/// remember-the-chain behaviour, and the after-the-fact Adaptive runner.
///
/// `Changed` fires on the main thread everywhere except after the slow
/// `Finish()`, which runs through `Task.Run`.
/// </summary>
public sealed class AutoBroadcastSoundController : IDisposable
{
    /// <summary>
    /// Share of each adaptive interval spent capturing; an interval that works out to 10 s gives a
    /// 1.5 s sample.
    /// </summary>
    public const double SampleShare = 0.15;

    // One controller per studio, so what was just applied can still be
    // reverted after the panel rebuilds its page items.
    private static readonly ConditionalWeakTable<Studio, AutoBroadcastSoundController> Instances = [];

    private readonly Studio _studio;
    private readonly IAppTimer _countdown;
    private readonly IAppTimer _adjust;
    private readonly IAppTimer _sampleEnd;
    private readonly IAppTimer _compare;

    private AdaptiveAudio.Baseline? _baseline;
    private CollectTap? _sampling;
    private IAudioProfileChain? _chain;

    public AutoBroadcastSoundController(Studio studio)
    {
        _studio = studio;
        // Turning mix processing on or off writes the setting first, then reapplies the engine's
        // mix profile, then notifies listeners.
        Session = new AutoBroadcastSoundSession
        {
            GetMixProcessing = () => studio.Settings.MainMixProcessingEnabled,
            SetMixProcessing = on =>
            {
                studio.Settings.MainMixProcessingEnabled = on;
                studio.AudioEngine?.ApplyMixProfile();
                studio.SettingsChanged();
            },
        };
        // Only an apply to the main mix sets the baseline that the adaptive runner measures
        // against; the old note is cleared and the runner starts over.
        Session.OnMainMixApplied = (profile, analysis) =>
        {
            _baseline = new AdaptiveAudio.Baseline(
                profile, AdaptiveAudio.Measurement.From(analysis));
            LastNote = null;
            RestartRunner();
        };
        // Without a baseline RestartRunner returns early, so adaptive nudges stay off until the
        // main mix is applied again.
        Session.OnMainMixReverted = () =>
        {
            _baseline = null;
            StopRunner();
        };
        _countdown = studio.Timers.Create(OnCountdown);
        _adjust    = studio.Timers.Create(BeginSample);
        _sampleEnd = studio.Timers.Create(EndSample);
        _compare   = studio.Timers.Create(() =>
        {
            Session.EndCompare();
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Creates at most one controller per studio; the weak table does not keep the studio alive.
    /// </summary>
    public static AutoBroadcastSoundController For(Studio studio) =>
        Instances.GetValue(studio, s => new AutoBroadcastSoundController(s));

    public event Action? Changed;

    /// <summary>The model, so the pages and the override prompt can read the same phase and state the panel reads.</summary>
    public AutoBroadcastSoundSession Session { get; }

    /// <summary>Why the last adjustment moved what it moved, or nil if the last pass changed nothing.</summary>
    public string? LastNote { get; private set; }

    private AppSettings Settings => _studio.Settings;

    // --- The enabled switch and the two announced choices ---

    /// <summary>Whether it has been asked to keep the sound good as things change.</summary>
    public bool Enabled => Settings.AutoBroadcastSoundEnabled;

    public AudioContentType ContentType
    {
        get => Settings.BroadcastContentType;
        set
        {
            Settings.BroadcastContentType = value;
            Save();
        }
    }

    public double Character
    {
        get => Settings.SoundCharacter;
        set
        {
            // Stored within 0..1, so 1.4 is saved as 1.
            Settings.SoundCharacter = Math.Clamp(value, 0, 1);
            Save();
        }
    }

    public AdaptiveAudioMode Mode
    {
        get => Settings.AdaptiveAudioMode;
        set
        {
            Settings.AdaptiveAudioMode = value;
            Save();
            // Restarting picks up the new mode at once; Off leaves the runner stopped.
            RestartRunner();
        }
    }

    /// <summary>
    /// Never under 5 s, so a stored 2 becomes 5.
    /// </summary>
    public double AnalysisSeconds => Math.Max(5, Settings.BroadcastAnalysisSeconds);

    private void Save()
    {
        _studio.SettingsChanged();
        Changed?.Invoke();
    }

    public string ContentTypeName => AudioContentTypeInfo.DisplayName(ContentType);
    public string ContentTypeDetail => AudioContentTypeInfo.Explanation(ContentType);
    public string CharacterName => SoundCharacter.DisplayName(Character);

    public static IReadOnlyList<AudioContentType> ContentTypes { get; } = Enum.GetValues<AudioContentType>();

    public string IntroText => L10n.Get("PelvaLia listens for a few seconds, works out what this microphone and room need, and sets The chain below for you.");
    public string SetItForMeTooltip => L10n.Get("Listens for about %lld seconds, works out what this microphone and this room need, and sets the chain below. Play something representative while it listens.", (int)AnalysisSeconds);
    public string TurnOffTooltip => L10n.Get("Stop setting this chain automatically. Whatever it has already applied stays.");
    public string AnalyzeTooltip => L10n.Get("Listens for about %lld seconds. Play something representative — quiet passages as well as loud ones.", (int)AnalysisSeconds);

    public string StatusSummary =>
        Session.Phase switch
        {
            AutoSoundPhase.Listening l  => L10n.Get("Listening — %llds left", (int)Math.Ceiling(l.SecondsRemaining)),
            AutoSoundPhase.Analysing    => L10n.Get("Working it out…"),
            AutoSoundPhase.Finished     => L10n.Get(Session.DidApply ? "Applied" : "Ready — not applied yet"),
            AutoSoundPhase.Failed       => L10n.Get("Could not analyze"),
            _ => Enabled ? ContentTypeName : L10n.Get("Off"),
        };

    public string ModeDetail
    {
        get
        {
            var text = L10n.Get("Keeps re-tuning the levels in small steps while you're live, so a quieter speaker or a fuller room is caught.")
                + " " + L10n.Get(Mode switch
                {
                    AdaptiveAudioMode.Off => "Off: settings stay where Analyze Audio left them.",
                    AdaptiveAudioMode.Conservative => "Gentle: tiny nudges, never far from where it started.",
                    AdaptiveAudioMode.Normal => "Standard: small nudges, enough for most services.",
                    _ => "Strong: bigger moves, for a service whose level is all over the place.",
                });
            // The latest note is appended only when it is non-empty.
            return LastNote is { Length: > 0 } note
                ? $"{text}\n{L10n.Get("Latest: %@", note)}"
                : text;
        }
    }

    public static string ModeName(AdaptiveAudioMode m) => L10n.Get(m switch
    {
        AdaptiveAudioMode.Off => "Off",
        AdaptiveAudioMode.Conservative => "Gentle",
        AdaptiveAudioMode.Normal => "Standard",
        _ => "Strong",
    });

    // --- Listening and setting the chain ---

    /// <summary>
    /// Turn the feature on, pick the Standard adaptive mode if none was
    /// chosen, and listen for a sample. An existing choice of mode is never
    /// overwritten.
    /// </summary>
    public void SetItForMe()
    {
        Settings.AutoBroadcastSoundEnabled = true;
        // Only Off is replaced, so a mode the user already chose is kept.
        if (Settings.AdaptiveAudioMode == AdaptiveAudioMode.Off)
            Settings.AdaptiveAudioMode = AdaptiveAudioMode.Normal;
        // Analyze raises Changed on every path, so only the settings save is needed here.
        _studio.SettingsChanged();
        Analyze();
    }

    /// <summary>Listens for a sample; the session's phase tells what came of it.</summary>
    public void Analyze()
    {
        // Already listening, or no engine: nothing starts, but the panel still refreshes.
        if (Session.IsRunning || _studio.AudioEngine is not { } engine)
        {
            Changed?.Invoke();
            return;
        }
        engine.Pipeline.AddTap(Session);
        // With 10 s of listening, the countdown below ticks every 0.1 s.
        var seconds = AnalysisSeconds;
        Session.Start(ContentType, Character, _studio.Clock.Monotonic, seconds);
        // A hundred ticks over the listening time.
        _countdown.Start(TimeSpan.FromSeconds(seconds / 100), TimeSpan.FromSeconds(seconds / 100));
        Changed?.Invoke();
    }

    private void OnCountdown()
    {
        // Until Tick reports the listening time is over, each tick only refreshes the panel.
        if (!Session.Tick(_studio.Clock.Monotonic))
        {
            Changed?.Invoke();
            return;
        }
        // The timer and the tap are removed before Finish runs, so no further ticks or audio reach
        // the session while it works.
        _countdown.Stop();
        _studio.AudioEngine?.Pipeline.RemoveTap(Session);
        Changed?.Invoke();
        // Finish is too slow for the main thread.
        Task.Run(() =>
        {
            Session.Finish();
            // This Changed fires on a pool thread; handlers must marshal to the UI themselves.
            Changed?.Invoke();
        });
    }

    public void Stop()
    {
        _countdown.Stop();
        if (_studio.AudioEngine is { } engine)
            engine.Pipeline.RemoveTap(Session);
        Session.Cancel();
        Changed?.Invoke();
    }

    /// <summary>Turn the feature off and stop following the change. What it has already set stays until changed again.</summary>
    public void TurnOff()
    {
        // Stop is called only while listening, so a finished analysis and its result are kept.
        if (Session.IsRunning) Stop();
        Settings.AutoBroadcastSoundEnabled = false;
        StopRunner();
        Save();
    }

    /// <summary>
    /// Apply the analysis to the chain of the given page.
    /// </summary>
    public void UseSettings(IChainTarget target)
    {
        // Remembers the chain applied to, replacing any earlier target.
        _chain = new TargetChain(target);
        Session.Apply(_chain);
        Changed?.Invoke();
    }

    /// <summary>Undo what was applied.</summary>
    public void Revert()
    {
        Session.Revert();
        Changed?.Invoke();
    }

    /// <summary>
    /// Listen unprocessed for a few seconds, if the session allows a compare.
    /// </summary>
    public void CompareOriginal()
    {
        if (!Session.BeginCompare()) return;
        // One-shot timer that ends the compare; never shorter than 0.1 s.
        _compare.Start(TimeSpan.FromSeconds(Math.Max(0.1, Settings.CueAudioCompareSeconds)));
        Changed?.Invoke();
    }

    /// <summary>What the last analysis changed, else empty.</summary>
    public IReadOnlyList<ChangeLine> ChangeLines(
        IChainTarget target,
        double? inputGainDb = null,
        bool gainAtMaximum = false,
        LoudnessAim? aim = null)
    {
        // Empty unless an analysis has finished.
        if (Session.Phase is not AutoSoundPhase.Finished finished) return [];
        // After an apply, the target already holds the recommendation, so the profile from before
        // the apply is the one to compare against.
        var before = Session.DidApply ? Session.ProfileBeforeApply : null;
        return BroadcastSoundChangeLog.Lines(finished.Analysis, before ?? target.Profile, finished.Recommendation.Profile, ContentType, aim, gainAtMaximum);
    }

    private sealed class TargetChain : IAudioProfileChain
    {
        private readonly IChainTarget _chain;
        public TargetChain(IChainTarget chain) { _chain = chain; }

        public bool IsMainMix => _chain.IsMainMix;
        public DeviceAudioProfile Read() => _chain.Profile;
        /// <summary>
        /// Keeps the target's current on/off state for the chain and writes only the profile.
        /// </summary>
        public void Write(DeviceAudioProfile profile) => _chain.Save(profile, _chain.ChainOn);
    }

    // --- The after-the-change runner ---

    public bool RunnerIsRunning => _adjust.IsRunning;

    /// <summary>Starts the runner again from scratch, when there is a baseline, a mode, the feature on and an engine.</summary>
    private void RestartRunner()
    {
        StopRunner();
        // Needs all four together: a baseline, a mode other than Off, the feature enabled and a
        // running engine.
        if (_baseline is null || Mode == AdaptiveAudioMode.Off || !Enabled || _studio.AudioEngine is null)
            return;
        var intervalSeconds = AdaptiveAudio.IntervalSeconds(Settings.AdaptiveAudioIntervalSeconds);
        // The same period is used for the first tick and for each tick after it.
        _adjust.Start(TimeSpan.FromSeconds(intervalSeconds), TimeSpan.FromSeconds(intervalSeconds));
    }

    private void StopRunner()
    {
        _adjust.Stop();
        _sampleEnd.Stop();
        if (_sampling is { } sampling)
            _studio.AudioEngine?.Pipeline.RemoveTap(sampling);
        _sampling = null;
    }

    /// <summary>
    /// Never under 0.6 s; a 2 s interval would give 0.3 s and is raised to 0.6.
    /// </summary>
    private double SampleSeconds =>
        Math.Max(0.6, AdaptiveAudio.IntervalSeconds(Settings.AdaptiveAudioIntervalSeconds) * SampleShare);

    private void BeginSample()
    {
        // A tick that arrives while a sample is still being captured is skipped, so taps never
        // overlap.
        if (_sampling is not null || _studio.AudioEngine is not { } engine)
            return;
        _sampling = new CollectTap();
        engine.Pipeline.AddTap(_sampling);
        _sampleEnd.Start(TimeSpan.FromSeconds(SampleSeconds));
    }

    private void EndSample()
    {
        var sampling = _sampling;
        if (sampling is null) return;
        _studio.AudioEngine?.Pipeline.RemoveTap(sampling);
        _sampling = null;
        // Taken after the tap is removed, so nothing more is appended to the buffer being read.
        var (samples, sampleRate) = sampling.Take();
        // The sample is discarded if the baseline was cleared while it was being captured.
        if (_baseline is not { } baseline) return;
        var measured = BroadcastSoundAnalysis.Analyse(samples, null, sampleRate);
        // Samples of 0.5 s of audio or less are ignored.
        if (measured.Duration <= 0.5) return;
        var adjustment = AdaptiveAudio.Adjust(
            baseline,
            _studio.MainMixProfile,
            AdaptiveAudio.Measurement.From(measured),
            Mode);
        // The profile, the note and Changed are touched only when the adjustment moved something.
        if (!adjustment.DidChange) return;
        _studio.ApplyMainMixProfile(adjustment.Profile);
        LastNote = adjustment.Note;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Stopped before the timers are disposed, so any sampling tap is taken out of the
        // pipeline.
        StopRunner();
        _countdown.Dispose();
        _adjust.Dispose();
        _sampleEnd.Dispose();
        _compare.Dispose();
    }

    /// <summary>
    /// A capture window of the left channel of what the main mix carries.
    /// </summary>
    private sealed class CollectTap : IInputTap
    {
        private readonly List<float> _left = [];
        private readonly object _gate = new();
        /// <summary>
        /// Reported if Take runs before any input arrives.
        /// </summary>
        private int _rate = 48000;

        public void OnInput(ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
        {
            lock (_gate)
            {
                _rate = sampleRate;
                // Only the left channel is kept; the right is ignored.
                foreach (var s in left) _left.Add(s);
            }
        }

        public (float[] samples, double sampleRate) Take()
        {
            // The buffer is copied but never cleared; each sample window uses a fresh CollectTap.
            lock (_gate) return ([.. _left], _rate);
        }
    }
}
