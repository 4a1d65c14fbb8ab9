using PelvaLia.Core.Audio;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Puts whoever is talking on program and holds there while they do. When everyone has been
/// quiet for long enough, the hold is released.
/// </summary>
public sealed class TalkerFollow
{
    public TalkerFollow(TalkerFollowHost host)
    {
        _host = host;
    }

    private readonly Dictionary<Guid, SpeechActivityGate> _gates = [];
    /// <summary>
    /// Starts below any clamped sustain, so the first Update always builds gates with the
    /// configured value.
    /// </summary>
    private double _gateSustain = -1;
    private SpeakerSwitchEngine _switcher = new();

    /// <summary>When anyone was last talking, which is what the hold waits on.</summary>
    private double? _lastTalkAt;

    /// <summary>The shot for someone who is talking but not on program.</summary>
    private (Guid input, TalkerShot shot)? _pending;

    /// <summary>A follow sent to a zone, awaited until it lands.</summary>
    private Guid? _armedZone;

    /// <summary>Whether this already holds, so every Release after the first is nothing.</summary>
    private bool _engaged;

    /// <summary>The input that put the camera where it stands.</summary>
    public Guid? OnAirInputId { get; private set; }

    /// <summary>The camera the input holds.</summary>
    public Guid? OnAirCameraId { get; private set; }

    /// <summary>The on-air talker's name: the input's voice name, else its name.</summary>
    public string? OnAirName { get; private set; }

    /// <summary>Whoever the gate holds open right now, even through a pause.</summary>
    public IReadOnlySet<Guid> TalkingInputIds { get; private set; } = new HashSet<Guid>();

    /// <summary>Who to name on a camera's tally: the held talker, and only for that camera.</summary>
    public string? TalkerName(Guid camera)
    {
        // The talker is named only while the gate still holds the on-air input open. After that
        // the tally goes blank, even if the camera stays.
        if (OnAirCameraId == camera && OnAirInputId is Guid id && TalkingInputIds.Contains(id))
            return OnAirName;
        return null;
    }

    /// <summary>
    /// Who may be talking: unmuted inputs that reach the minimum level, are voiced enough, and
    /// lie within the bleed margin of the loudest unmuted input.
    /// </summary>
    public static IReadOnlySet<Guid> Candidates(
        IEnumerable<TalkerReading> readings,
        double minimumDb, double voiceRatio, double bleedMarginDb)
    {
        // Muted inputs are dropped before the loudest is taken, so a loud muted mic never sets the
        // bleed reference. With no usable readings this returns an empty set, so Max never sees an
        // empty list.
        var usable = readings.Where(r => !r.IsMuted).ToList();
        if (usable.Count == 0) return new HashSet<Guid>();
        var loudest = usable.Max(r => r.BandDb);
        return usable
            .Where(r => r.BandDb >= minimumDb
                        && r.VoiceRatio >= voiceRatio
                        && r.BandDb >= loudest - bleedMarginDb)
            .Select(r => r.Id)
            .ToHashSet();
    }

    private static string Who(NamedInput i)
    {
        var voice = i.VoiceName;
        if (string.IsNullOrEmpty(voice)) return i.Name;
        return voice;
    }

    public void Update(double now)
    {
        var settings = _host.Settings();
        var engine = _host.Engine();
        // This runs every tick while disabled, but Release calls the engine only once per
        // engagement.
        if (!settings.TalkerFollowEnabled || engine is null)
        {
            Release();
            return;
        }

        var inputs = _host.NamedInputs().Where(i => TalkerShot.Of(i) is not null
                                                    && TalkerShot.PriorityOf(i) != TalkerPriority.Off)
                                        .ToList();
        if (inputs.Count == 0)
        {
            Release();
            return;
        }

        var sustain = Math.Max(0, settings.TalkerSpeechSustainSeconds);
        // A changed sustain discards every gate, so all inputs start closed under the new value.
        if (sustain != _gateSustain) { _gateSustain = sustain; _gates.Clear(); }

        var levels = inputs
            .Select(i =>
            {
                var meter = _host.Voice(i.Id);
                // Gain is clamped to 0..1 before conversion, and silence maps to -160 dB. A meter
                // of 0.5 at gain 0.5 gives 0.25, about -12 dB.
                var level = (meter?.Item1 ?? 0f) * Math.Clamp(i.Gain, 0f, 1f);
                return new TalkerReading(i.Id, level > 0 ? 20 * Math.Log10(level) : -160,
                                         meter?.Item2 ?? 0, i.IsMuted);
            })
            .ToList();
        var speaking = Candidates(levels, settings.TalkerMinimumLevelDB, settings.TalkerVoiceRatio,
                                  Math.Max(0, settings.TalkerBleedMarginDB));

        var voices = new HashSet<Guid>();
        Guid? changed = null;
        foreach (var input in inputs)
        {
            if (!_gates.TryGetValue(input.Id, out var gate))
                _gates[input.Id] = gate = new SpeechActivityGate(sustain, 0.001);
            var open = gate.Update(speaking.Contains(input.Id), now);
            if (open) voices.Add(input.Id);
            // If several inputs change the switcher in one tick, the last one in input order wins.
            if (_switcher.SetSpeaking(open, input.Id) is Guid c) changed = c;
        }
        var live = inputs.Select(i => i.Id).ToHashSet();
        // Inputs gone from the list are told they stopped speaking, which can itself pick a new
        // talker.
        foreach (var id in _gates.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _gates.Remove(id);
            if (_switcher.SetSpeaking(false, id) is Guid c) changed = c;
        }
        // Replaced only on a real change, so readers see the same set instance between changes.
        if (!voices.SetEquals(TalkingInputIds)) TalkingInputIds = voices;

        // Quiet time is counted from the last tick in which anyone's gate was open.
        if (voices.Count > 0) _lastTalkAt = now;

        var wanted = changed;
        if (wanted is Guid who
            && inputs.FirstOrDefault(i => i.Id == who) is { } changedInput
            && TalkerShot.Of(changedInput) is { } shot)
        {
            OnAirInputId = who;
            OnAirCameraId = shot.CameraId;
            OnAirName = Who(changedInput);
            Take(engine, changedInput, shot, now, settings);
        }
        else if (_pending is { } p && voices.Contains(p.input)
                 && inputs.FirstOrDefault(i => i.Id == p.input) is { } input)
        {
            Take(engine, input, p.shot, now, settings);
        }

        // There is nothing to release when no one has talked since the last Release.
        if (voices.Count == 0 && _lastTalkAt is { } quietSince
            && now - quietSince >= Math.Max(0, settings.TalkerReturnAfterSeconds))
            Release();
    }

    private void Take(AutoSwitcherEngine engine, NamedInput input, TalkerShot shot,
                      double now, AppSettings settings)
    {
        // A recent manual skip blocks following unless a talker hold is already in place. The
        // pending shot is dropped, not queued.
        if (engine.LastUserSkipTime is { } skipped
            && now - skipped < Math.Max(0, settings.TalkerManualHoldSeconds)
            && engine.TalkerHoldSourceId is null)
        {
            _pending = null;
            return;
        }
        // Set before the priority check, so the next Release frees the engine's hold even when
        // nothing was sent.
        _engaged = true;

        var priority = TalkerShot.PriorityOf(input);
        switch (priority)
        {
            case TalkerPriority.Off:
                _pending = null;
                return;
            case TalkerPriority.Prefer:
                _pending = null;
                engine.TalkerPreferPercent = Math.Clamp(settings.TalkerPreferPercent, 0, 100);
                engine.TalkerPreferredSourceId = shot.CameraId;
                // The zone is moved only while the camera is off program, so the move never shows
                // on air.
                if (shot.ZoneId is Guid wanted && _host.ActiveZone(shot.CameraId) != wanted
                    && !_host.IsOnProgram(shot.CameraId))
                    _host.RecallZone(shot.CameraId, wanted);
                return;
            case TalkerPriority.Follow:
                break;
            default:
                return;
        }

        var reason = L10n.Get("%@ started talking", Who(input));
        if (shot.ZoneId is Guid zone && _host.ActiveZone(shot.CameraId) != zone)
        {
            // Arm per zone, not per input: a later input sent to the zone already armed
            // waits on that send instead of sending again.
            _pending = null;
            if (_armedZone == zone) { _pending = (input.Id, shot); return; }
            _armedZone = zone;
            var who = input.Id;
            _host.FollowToZone(shot.CameraId, zone,
                () =>
                {
                    _armedZone = null;
                    // If a different talker took over while the camera moved, this landing is
                    // ignored.
                    if (OnAirInputId != who) return;
                    // A follow that fails after the zone landed is retried without the zone, so
                    // the zone is not sent again.
                    if (_host.Engine()?.FollowTalker(shot.CameraId, reason) != true)
                        _pending = (who, new TalkerShot(shot.CameraId, null));
                },
                () => _armedZone = null);
            return;
        }

        // A refused follow is kept pending and retried by Update.
        _pending = engine.FollowTalker(shot.CameraId, reason) ? null : (input.Id, shot);
    }

    private void Release()
    {
        _pending = null;
        _armedZone = null;
        _lastTalkAt = null;
        OnAirInputId = null;
        OnAirCameraId = null;
        OnAirName = null;
        if (TalkingInputIds.Count > 0) TalkingInputIds = new HashSet<Guid>();
        _gates.Clear();
        // A fresh switcher forgets who was speaking, matching the cleared gates.
        _switcher = new SpeakerSwitchEngine();
        // ReleaseTalkerHold is sent once per engagement, however often Release runs.
        if (!_engaged) return;
        _engaged = false;
        _host.Engine()?.ReleaseTalkerHold();
    }

    private readonly TalkerFollowHost _host;
}
