using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Audio;

// =====================================================================================
// THE EFFECT CHAIN — the same page whether it is editing a CAMERA, the MAIN MIX, the MAIN
// INPUT or a NAMED INPUT.
//
// This class IS that chain. It decides which effects exist, what their controls say, whether
// the row's node reads active, bypassed or empty, and how many stages are set up. "Level"
// decides only HOW much of it is shown: Basic shows the chips and the Chain switch; Full
// adds each stage's own parameters.
//
// The things that genuinely differ between surfaces live behind IChainTarget (what to read,
// how to save, whether this is a primary one). Everything else is one code path.
// =====================================================================================

public sealed class EffectChainViewModel
{
    public IChainTarget Target => _target;

    /// <summary>The Studio this chain is editing, or null when none is wired.</summary>
    public Studio? Studio { get; private init; }

    /// <summary>
    /// A function rather than a value, so a level change shows up on the next read without
    /// rebuilding the view model.
    /// </summary>
    private readonly Func<ControlLevel> _level;
    /// <summary>
    /// The target is the only state this class holds. Profile, ChainOn and every count and text are
    /// re-read from it on each access, so there is nothing to refresh after a Save.
    /// </summary>
    private readonly IChainTarget _target;

    /// <summary>The effect whose parameters are expanded right now. Only one chip opens at a time. Null means collapsed.</summary>
    public ChainEffect? OpenEffect { get; private set; }

    /// <summary>
    /// Tapping the open chip collapses it; tapping another moves the single open slot to that one.
    /// </summary>
    public void ToggleOpen(ChainEffect e) => OpenEffect = OpenEffect == e ? null : e;

    /// <summary>
    /// Built directly, Studio stays null; only the For… factories set it.
    /// </summary>
    public EffectChainViewModel(IChainTarget target, Func<ControlLevel>? level = null)
    {
        _target = target;
        // With no level supplied, everything shows, including each effect's parameters.
        _level = level ?? (() => ControlLevel.Full);
    }

    /// <summary>Whether the chain's section is expanded. Starts expanded.</summary>
    public bool ChainSectionOpen { get; set; } = true;

    /// <summary>MAIN MIX: the output destination's chain.</summary>
    public static EffectChainViewModel ForMainMix(Studio studio, Func<ControlLevel>? level = null)
        => new EffectChainViewModel(new MainMixTarget(studio), level) { Studio = studio };

    /// <summary>MAIN INPUT: the selected microphone's capture chain.</summary>
    public static EffectChainViewModel ForMainInput(Studio studio, Func<ControlLevel>? level = null)
        => new EffectChainViewModel(new MainInputTarget(studio), level) { Studio = studio };

    /// <summary>
    /// A NAMED INPUT's own chain — e.g. a lapel mic next to the main microphone. It gets the same chain
    /// MAIN INPUT gets, with its own copy of the settings stored on the named input.
    /// </summary>
    public static EffectChainViewModel ForNamedInput(Studio studio, Guid inputId, Func<ControlLevel>? level = null)
        => new EffectChainViewModel(new NamedTarget(studio, inputId), level) { Studio = studio };

    /// <summary>A CAMERA's own chain, kept apart from the mixer and the Main Input.</summary>
    public static EffectChainViewModel ForCamera(Studio studio, Guid camera, string name, Func<ControlLevel>? level = null)
        => new EffectChainViewModel(new CameraTarget(studio, camera, name), level) { Studio = studio };

    // ---- The chain itself ------------------------------------------------------

    /// <summary>The chain being edited. For CAMERA this is the selected camera's own chain — never the shared mixer's.</summary>
    public DeviceAudioProfile Profile => _target.Profile;

    /// <summary>Whether the whole chain is active on this surface. Nothing is deleted either way.</summary>
    public bool ChainOn => _target.ChainOn;

    /// <summary>
    /// A flag that was never set (null) counts as off. The default arm catches EchoCancel and any
    /// enum member not listed, so a new effect needs its own arm here and in SetOn.
    /// </summary>
    public bool IsOn(ChainEffect e) => e switch
    {
        ChainEffect.LowCut => Profile.LowCutEnabled ?? false,
        ChainEffect.NoiseGate => Profile.NoiseGateEnabled ?? false,
        ChainEffect.Compressor => Profile.CompressorEnabled ?? false,
        ChainEffect.DeEsser => Profile.DeEsserEnabled ?? false,
        ChainEffect.Presence => Profile.PresenceEnabled ?? false,
        ChainEffect.Limiter => Profile.LimiterEnabled ?? false,
        ChainEffect.Reverb => Profile.ReverbEnabled ?? false,
        _ => Profile.EchoCancellationEnabled ?? false,
    };

    public void SetOn(ChainEffect e, bool on)
    {
        var p = Profile;
        // DeviceAudioProfile is immutable. The change exists only in the copy handed to Save.
        p = e switch
        {
            ChainEffect.LowCut => p with { LowCutEnabled = on },
            ChainEffect.NoiseGate => p with { NoiseGateEnabled = on },
            ChainEffect.Compressor => p with { CompressorEnabled = on },
            ChainEffect.DeEsser => p with { DeEsserEnabled = on },
            ChainEffect.Presence => p with { PresenceEnabled = on },
            ChainEffect.Limiter => p with { LimiterEnabled = on },
            ChainEffect.Reverb => p with { ReverbEnabled = on },
            _ => p with { EchoCancellationEnabled = on },
        };
        _target.Save(p, ChainOn);
    }

    /// <summary>
    /// Only the switch changes; the profile is saved back as it is, so no effect setting is lost by
    /// bypassing.
    /// </summary>
    public void SetChainOn(bool on) => _target.Save(Profile, on);

    /// <summary>How many effects are enabled in this chain, counted whether or not the chain itself is on.</summary>
    public int ConfiguredCount => Profile.EnabledEffectCount;

    /// <summary>
    /// The row node's state: empty when no effect is enabled, active when effects are enabled and the chain is on,
    /// bypassed when effects are enabled but the chain is off.
    /// </summary>
    public FxNodeState NodeState => ConfiguredCount == 0
        ? FxNodeState.Empty
        : (ChainOn ? FxNodeState.Active : FxNodeState.Bypassed);

    // ---- One parameter ---------------------------------------------------------

    public double GetValue(EffectParameter param) => param.Read(Profile) ?? param.Default;

    /// <summary>ONE code path for every parameter on the chain: snapped to its step and clamped to its range unless it is a choice.</summary>
    public double SetValue(EffectParameter param, double value)
    {
        // Choices pass through untouched, because their values are ids rather than points on a
        // scale. Everything else is snapped to the nearest step and then clamped. For example,
        // with step 0.5 and range 1–20, the value 3.3 becomes round(6.6) × 0.5 = 3.5, and 25
        // becomes 20.
        var clamped = param.IsChoice ? value : Math.Clamp(Math.Round(value / param.Step) * param.Step, param.Min, param.Max);
        // The profile is replaced, never edited in place. The current ChainOn is passed back so
        // that changing a value never flips the chain switch.
        _target.Save(param.Write(Profile, clamped), ChainOn);
        // The caller gets the value that was actually stored, which can differ from the one it
        // passed in.
        return clamped;
    }

    // ---- Level and gating ------------------------------------------------------

    /// <summary>Full shows each enabled effect's own values. Basic shows only the chips.</summary>
    public bool ShowsParameters(ChainEffect e) => _level() >= ControlLevel.Full && IsOn(e);

    /// <summary>Whether the FX column appears at all. Basic and Full both show it.</summary>
    public bool ShowsFxColumn => _level() >= ControlLevel.Basic;

    /// <summary>"Set it for me" is offered only on primary surfaces.</summary>
    public bool ShowsSetItForMe => _target.IsPrimary;

    // ---- Captions and state strings --------------------------------------------

    public string DeEsserCaption => L10n.Get("Reduces harsh S sounds by %lld dB.", (int)Math.Round(GetValue(Info(ChainEffect.DeEsser).Parameters[0])));

    public string ChainSwitchText => L10n.Get(ChainOn ? "Chain On" : "Chain Off");
    public string ChainSwitchTooltip => ChainOn
        ? L10n.Get("Chain On: every effect switched on below is running. Turn it off to bypass the whole chain without losing any of its settings.")
        : L10n.Get("Chain Off: the whole chain is bypassed and none of its effects reach the mix. Its settings are kept. Turn it on to hear them.");

    /// <summary>True when the chain holds enabled effects but the whole chain is bypassed.</summary>
    public bool BypassedWithEffects => !ChainOn && ConfiguredCount > 0;
    public string BypassTitle => L10n.Get("The chain is off — none of these effects reach the mix");
    /// <summary>
    /// A count of 1 has its own literal so the sentence agrees with it; every other count uses the
    /// plural text.
    /// </summary>
    public string BypassDetail => ConfiguredCount == 1
        ? L10n.Get("1 effect is set up and waiting. Its settings are kept.")
        : L10n.Get("%lld effects are set up and waiting. Their settings are kept.", ConfiguredCount);
    public string StatusLine
    {
        get
        {
            // Effects set up and the chain on gives, say, "On · 3 of 8 effects". Effects set up
            // with the chain off returns an empty string, because that case is the one
            // BypassedWithEffects covers.
            if (ConfiguredCount > 0 && ChainOn) return L10n.Get("On · %lld of %lld effects", ConfiguredCount, Effects.Count);
            // With nothing set up, the text depends only on the chain switch.
            return ConfiguredCount == 0 ? L10n.Get(ChainOn ? "On · no effects set up yet" : "Off · no effects set up yet") : string.Empty;
        }
    }

    /// <summary>The expander's header. "On" vs "Off" lives in the Chain switch right beneath it — say the number here, say the state there.</summary>
    public string SectionStatus => ChainOn
        ? L10n.Get("%lld of %lld on", ConfiguredCount, Effects.Count)
        : L10n.Get("%lld of %lld set up · bypassed", ConfiguredCount, Effects.Count);

    /// <summary>One caption for the whole chip row, empty while the chain is on.</summary>
    public string ChipRowTooltip => ChainOn ? string.Empty
        : L10n.Get("The chain is off, so none of these reach the mix. Turn Chain On at the top to hear them.");

    /// <summary>One literal per FxNodeState branch (the chain node).</summary>
    public string FxNodeTooltip
    {
        get
        {
            // Read once so the number and its plural suffix come from the same count.
            var n = ConfiguredCount;
            // Completes "effect%@": 1 gives "1 effect is", 3 gives "3 effects are".
            var plural = n == 1 ? " is" : "s are";
            // Mirrors NodeState exactly. Empty always uses the no-effects text, whatever the chain
            // switch says.
            return NodeState switch
            {
                FxNodeState.Active => L10n.Get("Chain ON. %lld effect%@ running on this input. Click for more options. These are the baseline — the microphone and the room — so every person who speaks on this input gets them.", n, plural),
                FxNodeState.Bypassed => L10n.Get("Chain OFF. %lld effect%@ set up here, but Chain On is switched off, so the chain is bypassed and none of them reach the mix. Click to open the chain and turn it on.", n, plural),
                _ => L10n.Get("No effects configured on this input. Click for more options: a low cut for rumble, a gate for air conditioning, a limiter so a shout never clips — or press Set it for me and let PelvaLia listen and choose them for you."),
            };
        }
    }

    // ---- The effects -----------------------------------------------------------

    private static EffectParameter P(string label, double min, double max, double step, string unit, double def,
        Func<DeviceAudioProfile, double?> read, Func<DeviceAudioProfile, double, DeviceAudioProfile> write)
        => new EffectParameter(L10n.Get(label), min, max, step, unit, def, read, write, null);

    /// <summary>The effect's description, indexed by its position in the chain.</summary>
    public static EffectInfo Info(ChainEffect e) => Effects[(int)e];

    /// <summary>
    /// The number is what gets written to ReverbPreset, not the item's position. Reordering the
    /// list only changes the display order; changing a number changes which stored preset an entry
    /// means.
    /// </summary>
    public static readonly IReadOnlyList<(string, int)> ReverbSpaces =
    [
        ("Small Room", 0),
        ("Medium Room", 1),
        ("Large Room", 8),
        ("Hall", 3),
        ("Cathedral", 7),
        ("Plate", 4),
    ];

    /// <summary>
    /// Info looks effects up by (int)e, so this list must stay in ChainEffect's order, one entry
    /// per member. Its Count is also the "of N" in the status texts; with these eight entries that
    /// reads "3 of 8". De-Esser's "Reduce by" is shown as a positive 0–12 but stored negated, so a
    /// shown 4 is saved as -4. Echo Cancel has no parameters, so nothing may index its Parameters.
    /// </summary>
    public static readonly IReadOnlyList<EffectInfo> Effects =
    [
        new EffectInfo(ChainEffect.LowCut,
            L10n.Get("Low Cut"),
            L10n.Get("Low Cut"),
            L10n.Get("removes stage rumble and HVAC"),
            L10n.Get("Filters out deep rumble a voice never needs: air conditioning, a truck going by, footsteps on a hollow stage, a bump on the mic stand. For example, the low hum under the pastor's voice between sentences disappears, and the voice itself sounds the same, just cleaner."),
            L10n.Get("Throws away the very lowest sounds before anything else happens — air conditioning, traffic outside, footsteps on a hollow stage, the thump of someone bumping a mic stand. You cannot really hear those on a phone speaker, but they eat up room in the mix and make everything else sound muddy. Almost every spoken-word microphone wants this on. Set it too high and voices start to sound thin."),
            [
                P("Cutoff", 20, 300, 10, "Hz", 80, p => p.LowCutFrequency, (p, v) => p with { LowCutFrequency = (float)v }),
            ]),
        new EffectInfo(ChainEffect.NoiseGate,
            L10n.Get("Noise Gate"),
            L10n.Get("Gate"),
            L10n.Get("closes between sentences"),
            L10n.Get("Mutes the microphone in the gaps when nobody is speaking into it, and opens it the instant someone does. For example, between a reader's verses the fan noise and page rustles drop away, then “In the beginning…” comes through at full level."),
            L10n.Get("Closes the microphone when nobody is talking into it, so the hum of the room does not sit under the whole service. It opens again the moment someone speaks. Useful on a lectern mic in a noisy room. Set too aggressively it clips the start of quiet words, which sounds like the speaker is being cut off."),
            [
                P("Opens at", -60, -20, 2, "dB", -50, p => p.NoiseGateThreshold, (p, v) => p with { NoiseGateThreshold = (float)v }),
            ]),
        new EffectInfo(ChainEffect.Compressor,
            L10n.Get("Compressor"),
            L10n.Get("Comp"),
            L10n.Get("evens out loud and quiet parts"),
            L10n.Get("Turns loud moments down and quiet ones up, so the viewer never has to reach for their volume. For example, a speaker who drops to a whisper for “and He wept”, then shouts “He is risen!”, arrives at home at two comfortable, similar levels."),
            L10n.Get("Evens out the difference between a whisper and a shout, so the person at home does not have to keep reaching for their volume. It turns loud parts down automatically and lets the quiet parts through. Most speech benefits from a little. Too much and everything arrives at exactly the same level, which sounds flat and pushes room noise up between words."),
            [
                P("Starts at", -40, 0, 1, "dB", -24, p => p.CompressorThreshold, (p, v) => p with { CompressorThreshold = (float)v }),
                P("Strength", 1, 20, 0.5, ":1", 4, p => p.CompressorRatio, (p, v) => p with { CompressorRatio = (float)v }),
            ]),
        new EffectInfo(ChainEffect.DeEsser,
            L10n.Get("De-Esser"),
            L10n.Get("De-Ess"),
            L10n.Get("softens harsh S and T sounds"),
            L10n.Get("Tames the sharp hiss of S, T and SH sounds, and only those moments. For example, “Christ's sacrifice, so simple” stops spitting through viewers' earbuds, while the rest of the voice is untouched."),
            L10n.Get("Softens harsh S, T and SH sounds. Some voices, and some microphones, make those sounds spit — it is more obvious on a stream than it is in the room. This takes the edge off just those moments and leaves the rest of the voice alone. Too much and the speaker starts to lisp."),
            [
                P("Reduce by", 0, 12, 1, "dB", 4,
                    p => p.DeEsserReduction is float reduction ? Math.Abs(reduction) : null,
                    (p, v) => p with { DeEsserReduction = (float)-Math.Abs(v) }),
            ]),
        new EffectInfo(ChainEffect.Presence,
            L10n.Get("Presence"),
            L10n.Get("Presence"),
            L10n.Get("vocal clarity and warmth"),
            L10n.Get("Lifts the frequencies that make words easy to understand, and adds a little warmth underneath. For example, a voice that sounds muffled on a phone speaker, as if from down a hallway, comes forward and sounds like the person is in the room."),
            L10n.Get("Lifts the part of a voice that carries words — the frequencies that make speech easy to follow on a small speaker — and adds a little warmth underneath. This is the one that makes someone sound like they are in the room with the viewer rather than down a corridor. Too much and it gets brittle and tiring to listen to."),
            [
                P("Lift", -12, 12, 0.5, "dB", 0, p => p.PresenceGain, (p, v) => p with { PresenceGain = (float)v }),
            ]),
        new EffectInfo(ChainEffect.Limiter,
            L10n.Get("Limiter"),
            L10n.Get("Limiter"),
            L10n.Get("stops it ever clipping"),
            L10n.Get("A ceiling nothing gets through, so the stream never distorts. For example, when someone drops a microphone or the band hits the big final chord, the peak is held just under the limit instead of crackling. It does nothing at all until it is needed."),
            L10n.Get("The safety net at the end of the chain. It refuses to let anything get loud enough to distort, no matter what happens upstream — a dropped microphone, a sudden shout, feedback starting. It does nothing at all until it is needed. Leave this on."),
            [
                P("Trim", -12, 0, 0.5, "dB", -1, p => p.LimiterPreGain, (p, v) => p with { LimiterPreGain = (float)v }),
            ]),
        new EffectInfo(ChainEffect.Reverb,
            L10n.Get("Reverb"),
            L10n.Get("Reverb"),
            L10n.Get("room ambience"),
            L10n.Get("Adds the sound of a larger room around the voice. For example, a lapel mic that sounds dry and boxed-in, like a voice in a closet, gets a gentle tail that sounds like a sanctuary. Most rooms already have plenty of their own, so this often stays off."),
            L10n.Get("Adds a sense of space, as if the voice were in a slightly bigger room. A stream from a close microphone can sound dry and airless; a touch of this helps. Most churches already have plenty of natural reverb in the room, so this often stays off."),
            [
                new EffectParameter(L10n.Get("Space"), 0, 8, 1, "", 1,
                    p => p.ReverbPreset,
                    (p, v) => p with { ReverbPreset = (int)v },
                    ReverbSpaces.Select(s => (L10n.Get(s.Item1), s.Item2)).ToList()),
            ]),
        new EffectInfo(ChainEffect.EchoCancel,
            L10n.Get("Echo Cancel"),
            L10n.Get("Echo"),
            L10n.Get("stops the room feeding back"),
            L10n.Get("Stops sound from this PC's own speakers getting back into its microphone. For example, a remote guest played through the speakers no longer hears their own voice come back a second later, and the room cannot build into a howl."),
            L10n.Get("Stops the sound coming out of this PC's speakers from getting back into its microphone and howling. It matters when you are using the built-in microphone with the speakers on — for a proper desk feed it is not needed, and it costs a little quality, so it usually stays off."),
            []),
    ];

    // ---- Targets ---------------------------------------------------------------

    private sealed class MainMixTarget(Studio s) : IChainTarget
    {
        public string Title => L10n.Get("Main Mix");
        public string Description => L10n.Get("The whole mix, after every input is added together — everything that goes out gets this.");
        public DeviceAudioProfile Profile => s.MainMixProfile;
        public bool ChainOn => s.Settings.MainMixProcessingEnabled;
        public bool IsPrimary => true;
        public bool IsMainMix => true;

        /// <summary>
        /// The chain switch and the profile are saved in one call so they never go out of step.
        /// </summary>
        public void Save(DeviceAudioProfile profile, bool chainOn)
        {
            s.Settings.MainMixProcessingEnabled = chainOn;
            s.ApplyMainMixProfile(profile);
        }
    }

    private sealed class MainInputTarget(Studio s) : IChainTarget
    {
        private string Device => s.AudioEngine?.SelectedName ?? "";

        public string Title => L10n.Get("Main Input");
        public string Description => L10n.Get("The mic and the room — everyone on this input gets this.");
        public DeviceAudioProfile Profile => DeviceAudioProfile.Get(s.Settings, Device) ?? DeviceAudioProfile.Empty;
        public bool ChainOn => s.Settings.MainInputProcessingEnabled;
        public bool IsPrimary => true;

        public void Save(DeviceAudioProfile profile, bool chainOn)
        {
            s.Settings.MainInputProcessingEnabled = chainOn;
            // With no selected device only the chain switch is stored; the profile has no key to
            // live under.
            if (Device.Length > 0)
                DeviceAudioProfile.Set(s.Settings, Device, profile);
            s.AudioEngine?.RefreshInputChain();
            s.SettingsChanged();
        }
    }

    private sealed class NamedTarget(Studio s, Guid id) : IChainTarget
    {
        private string Device => s.AudioEngine?.SelectedName ?? "";

        /// <summary>
        /// The input is found by id among the currently selected device's named inputs only. If the
        /// device changes or the input is removed, this is null: Title reads empty, Profile reads
        /// Empty, and Save stores only the chain switch.
        /// </summary>
        private NamedInput? Input => s.NamedInputs(Device)?.Inputs.FirstOrDefault(i => i.Id == id);

        public string Title => Input?.Name ?? "";
        public string Description => L10n.Get("The mic and the room — everyone on this input gets this.");
        public DeviceAudioProfile Profile => Input?.ProfileValue ?? DeviceAudioProfile.Empty;
        /// <summary>
        /// A named input shares Main Input's chain switch. Turning the chain off here also turns it
        /// off for the Main Input and every other named input.
        /// </summary>
        public bool ChainOn => s.Settings.MainInputProcessingEnabled;
        public bool IsPrimary => true;

        public void Save(DeviceAudioProfile profile, bool chainOn)
        {
            s.Settings.MainInputProcessingEnabled = chainOn;
            var input = Input;
            if (input != null)
            {
                // Named inputs keep their profile as JSON on the input itself, not in the
                // per-device profiles the Main Input uses.
                input.Profile = profile.ToJson();
                s.ApplyNamedInput(Device, input);
            }
        }
    }

    private sealed class CameraTarget(Studio s, Guid camera, string name) : IChainTarget
    {
        public string Title => name;
        public string Description => L10n.Get("This camera's own chain, before it reaches the mix.");

        /// <summary>
        /// A camera with no stored profile reads as Empty, which has no effect enabled.
        /// </summary>
        public DeviceAudioProfile Profile => s.Settings.AudioProfilesByCamera.TryGetValue(camera, out JsonElement json)
            ? DeviceAudioProfile.FromJson(json)
            : DeviceAudioProfile.Empty;

        /// <summary>
        /// A camera with no entry reads false, so a camera seen for the first time starts with its
        /// chain bypassed.
        /// </summary>
        public bool ChainOn => s.Settings.CameraFiltersEnabled.GetValueOrDefault(camera);
        public bool IsPrimary => false;

        /// <summary>
        /// The camera's switch and profile go to the studio together in one call.
        /// </summary>
        public void Save(DeviceAudioProfile profile, bool chainOn) => s.SetCameraFilters(camera, chainOn, profile);
    }
}
