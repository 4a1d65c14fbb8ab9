/*
 * Turns parsed cue commands into actions on the studio: camera cuts, previews, holds and groups,
 * PTZ moves and presets, camera actions, scene changes, lyric overlay looks and audio mix changes.
 * Perform is the single entry point; it checks the matching Settings switch for each verb and
 * sends the command to a private handler, which returns a CueOutcome of done, instead, refused or
 * failed. Camera names go through Resolve, which tries a zone, then a role, then a camera, so
 * every handler reads names the same way. The executor keeps the current lyric block look, the
 * chosen lyric template and the active audio profile between cues, and raises LyricLookChanged and
 * AudioChanged for whatever presents them.
 */
using System.Globalization;
using System.Text.Json;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Suite;

/// <summary>
/// Performs worship cues: camera cuts and moves, lyric looks and audio
/// changes, each as far as the settings allow.
/// </summary>
public sealed class CueExecutor : ICueRunner
{
    /// <summary>
    /// Studio facade that every handler reads and changes: cameras, settings, hold sets, overlays,
    /// mixes and timers.
    /// </summary>
    private readonly ICueStudio _s;
    /// <summary>
    /// Log that FireTeleprompterCues writes outcomes to; LyricLook and ApplyAudio also set its
    /// LyricStyle and Audio fields directly.
    /// </summary>
    private readonly CueLog _log;

    public CueExecutor(ICueStudio studio, CueLog log)
    {
        _s = studio;
        _log = log;
        // The scheduler gets the same studio and log, so cuts it makes and settle times it tracks
        // act on the same cameras this executor resolves.
        Scheduler = new CueTakeScheduler(studio, log);
    }

    /// <summary>Carries out the cuts that cues ask for.</summary>
    public CueTakeScheduler Scheduler { get; }

    /// <summary>The look the current lyric block asks for.</summary>
    public LyricBlockCues LyricBlock { get; private set; }
        = new(null, false, null, null);

    /// <summary>The lower-third look the action asked for, by SnapPresenter's template name.</summary>
    public string? ActiveLyricTemplateName { get; private set; }

    /// <summary>The congregation mix the action named, so a checkpoint can put it back.</summary>
    public string? ActiveCueAudioProfile { get; set; }

    /// <summary>The congregation mix or voice changed, for whatever is performing the action.</summary>
    public event Action<string?, string>? AudioChanged;

    /// <summary>The lower-third look changed, for whatever is putting it on screen.</summary>
    public event Action<string?, LyricBlockCues>? LyricLookChanged;

    /// <summary>
    /// Passed straight through from the studio; the executor keeps no readiness state of its own.
    /// </summary>
    public bool IsReady => _s.IsReady;

    /// <summary>
    /// Starts a new lyric block: alignment comes from the block's formatting (null when there is
    /// none), and emphasis, role and color go back to empty until a cue sets them again.
    /// </summary>
    public void BeginBlock(CueFormattedText? formatting)
        => LyricBlock = new(formatting?.Alignment, false, null, null);

    /// <summary>
    /// Hand the look to whatever puts it on screen, with the template the
    /// message asked for when lyric cues are accepted and the template exists.
    /// </summary>
    public void EndMessage()
    {
        // The template name goes out only when lyric cues are on and LyricTemplateNamed still
        // finds it; otherwise null is sent and the lower third keeps its own look, while the
        // block's alignment, emphasis, role and color are passed either way.
        var look = _s.Settings.CuesAcceptLyricCommands
            && ActiveLyricTemplateName is { } name
            && LyricTemplateNamed(name) is not null
                ? name : null;
        // Fires once per message, after the message's cues have updated LyricBlock and
        // ActiveLyricTemplateName.
        LyricLookChanged?.Invoke(look, LyricBlock);
    }

    /// <summary>
    /// Cues that came on a teleprompter region, performed now.
    /// </summary>
    public void FireTeleprompterCues(IEnumerable<CueCommand> commands)
    {
        // Cues are performed and logged one at a time, in the order given, so a later cue sees the
        // state an earlier one left behind.
        foreach (var cue in commands)
            _log.Record(cue, Perform(cue));
    }

    /// <summary>
    /// Shared refusal for a cue family that is switched off, e.g. Off("PTZ") gives "PTZ cues are
    /// switched off in Settings."
    /// </summary>
    private static CueOutcome Off(string what)
        => CueOutcome.Refused($"{what} cues are switched off in Settings.");

    public CueOutcome Perform(CueCommand command)
    {
        // A pre-rolled cue still runs immediately; this note is added by Annotate only to accepted
        // outcomes. PreRoll 2.6 reads as "Asked for 2s early", because the cast truncates.
        var earliness = command.PreRoll is { } pr
            ? $"Asked for {(int)pr}s early; no earlier chance, done now." : "";
        var s = _s.Settings;

        // Each verb checks its own Settings switch before anything else, so a switched-off family
        // is refused without resolving names. Only Take, Preview, Shot, Ptz, the PTZ moves, Track
        // and Move get the earliness note.
        var result = command.Verb switch
        {
            CueVerb.Cam or CueVerb.Take => s.CuesAcceptCameraCommands ? Annotate(Take(command), earliness) : Off("Camera"),
            CueVerb.Preview => s.CuesAcceptCameraCommands ? Annotate(Preview(command), earliness) : Off("Camera"),
            CueVerb.LockCam =>
                !s.CuesAcceptCameraCommands ? Off("Camera") :
                command.First is { } cam && Resolve(cam) is { SourceId: Guid id } ? SetLock(id) :
                CueOutcome.Failed($"No camera matches {command.First}."),
            CueVerb.UnlockCam => !s.CuesAcceptCameraCommands ? Off("Camera") : ReleaseLock(),
            CueVerb.NoAuto or CueVerb.AllowAuto =>
                !s.CuesAcceptCameraCommands ? Off("Camera") :
                command.First is { } cam && Resolve(cam) is { SourceId: Guid id }
                    ? command.Verb == CueVerb.NoAuto ? Hold(id) : Allow(id)
                    : CueOutcome.Failed($"No camera matches {command.First}."),

            CueVerb.Auto => !s.CuesAcceptCameraCommands ? Off("Camera") : Automatic(command.First),
            CueVerb.Safe =>
                !s.CuesAcceptCameraCommands ? Off("Camera") :
                command.First == "ON" ? Pause() : Resume(),
            CueVerb.Hold => s.CuesAcceptCameraCommands ? Hold(command) : Off("Camera"),
            CueVerb.Shot => s.CuesAcceptCameraCommands ? Annotate(Shot(command), earliness) : Off("Camera"),
            CueVerb.CamGroup => s.CuesAcceptCameraCommands ? CameraGroup(command) : Off("Camera"),
            CueVerb.Transition => s.CuesAcceptCameraCommands ? Transition(command) : Off("Camera"),
            CueVerb.Scene =>
                !s.CuesAcceptSceneCommands ? Off("Scene") :
                command.First is not { } name ? CueOutcome.Failed("No scene named.") :
                _s.Scenes().FirstOrDefault(x => x.Name.ToUpperInvariant() == name.ToUpperInvariant())
                    is var (id, realName) && realName is not null
                    ? (_s.ActivateScene(id) ? CueOutcome.Done($"Scene {realName}.") : CueOutcome.Failed($"Scene {realName} could not be activated."))
                    : CueOutcome.Failed($"No scene called {name}."),

            CueVerb.Ptz => s.CuesAcceptPTZCommands ? Annotate(Ptz(command), earliness) : Off("PTZ"),
            CueVerb.PtzPan or CueVerb.PtzTilt or CueVerb.PtzZoom or CueVerb.PtzFocus
                => s.CuesAcceptPTZCommands ? Annotate(PtzMove(command), earliness) : Off("PTZ"),
            CueVerb.Track => s.CuesAcceptPTZCommands ? Annotate(AutoTracking(command), earliness) : Off("PTZ"),
            CueVerb.Move => s.CuesAcceptPTZCommands ? Annotate(CameraAction(command), earliness) : Off("PTZ"),

            CueVerb.Lyric => s.CuesAcceptLyricCommands ? LyricVisibility(command) : Off("Lyric"),
            CueVerb.Style or CueVerb.Align or CueVerb.Emphasis or CueVerb.Role or CueVerb.Color
                => s.CuesAcceptLyricCommands ? LyricLook(command) : Off("Lyric"),
            CueVerb.Audio =>
                !s.FollowSnapPresenterAudio ? CueOutcome.Refused("Follow SnapPresenter Audio is off.") :
                command.AudioProcessor is { } processor
                    ? s.CuesAcceptAudioProcessors ? AudioProcessor(processor, command) : Off("Audio processor")
                    : !s.CuesAcceptAudioProfiles ? Off("Audio profile") :
                      command.First is not { } profile ? CueOutcome.Failed("No profile named.") :
                      ApplyAudio(profile, null),
            CueVerb.Voice =>
                !s.FollowSnapPresenterAudio ? CueOutcome.Refused("Follow SnapPresenter Audio is off.") :
                !s.CuesAcceptAudioProfiles && !s.CuesPersonTargetsAdjustAudio ? CueOutcome.Refused("Voice adjustments are switched off in Settings.") :
                command.First is not { } voice ? CueOutcome.Failed("No voice named.") :
                Voice(voice) is null ? CueOutcome.Failed($"No voice adjustment saved for {voice}.") :
                ApplyAudio(null, voice),

            _ => CueOutcome.Failed("Not a cue this PelvaLia understands."),
        };
        // Perform does not log; callers such as FireTeleprompterCues record the outcome
        // themselves.
        return result;
    }

    /// <summary>
    /// Sets the command override to this camera; ReleaseLock, and the ON or unknown modes of
    /// Automatic, clear it again.
    /// </summary>
    private CueOutcome SetLock(Guid id)
    {
        _s.CommandOverride = id;
        return CueOutcome.Done($"Locked to {_s.Label(id)}.");
    }

    private CueOutcome ReleaseLock()
    {
        // Clearing the override hands camera choice back to whatever the studio does without one;
        // automatic switching is not resumed here.
        _s.CommandOverride = null;
        return CueOutcome.Done("Camera released.");
    }

    /// <summary>
    /// Adds the camera to the hand-held set; it stays out until an ALLOWAUTO cue for that camera
    /// removes it.
    /// </summary>
    private CueOutcome Hold(Guid id)
    {
        _s.CueHeld.Add(id);
        return CueOutcome.Done($"{_s.Label(id)} held out of automatic selection.");
    }

    private CueOutcome Allow(Guid id)
    {
        // Removing the camera from the group set as well keeps a later ReleaseCameraGroup from
        // touching a camera that was already let back in by hand.
        _s.CueHeld.Remove(id);
        _s.CueGroupHeld.Remove(id);
        return CueOutcome.Done($"{_s.Label(id)} back in automatic selection.");
    }

    /// <summary>
    /// Returns to automatic switching, first dropping any pending scheduled cut and any active
    /// target so neither can override the switcher afterwards.
    /// </summary>
    private CueOutcome Automatic(string? mode)
    {
        Scheduler.CancelPending();
        _s.Targets?.Clear("Returned to automatic switching.");
        switch (mode)
        {
            // OFF pauses switching but leaves any command override in place.
            case "OFF":
                _s.PauseAutoSwitching();
                return CueOutcome.Done("Automatic switching paused.");
            // A bare AUTO cue has a null mode and is treated like AUTO ON.
            case "ON" or null:
                _s.CommandOverride = null;
                _s.ResumeAutoSwitching();
                return CueOutcome.Done("Automatic switching resumed.");
            // An unrecognised mode word still resumes switching, but the outcome is Instead so the
            // log shows the requested mode was not found.
            default:
                _s.CommandOverride = null;
                _s.ResumeAutoSwitching();
                return CueOutcome.Instead($"No {mode} switching profile; automatic switching resumed.");
        }
    }

    /// <summary>
    /// Safety mode ON: pauses automatic switching without touching the override, holds, or pending
    /// takes.
    /// </summary>
    private CueOutcome Pause()
    {
        _s.PauseAutoSwitching();
        return CueOutcome.Done("Safety mode: automatic switching paused.");
    }

    private CueOutcome Resume()
    {
        // Any SAFE argument other than ON ends up here, including a missing one.
        _s.ResumeAutoSwitching();
        return CueOutcome.Done("Safety mode off.");
    }

    /// <summary>What a target name turned out to be, for the log.</summary>
    public sealed record Resolution(Guid? SourceId, string Kind, IReadOnlyList<Guid>? Alternatives = null);

    /// <summary>A target by zone first, then by role, then by camera.</summary>
    public Resolution Resolve(string target)
    {
        // Upper-cased once so the zone and role lookups compare the same text; ResolveCamera
        // lowercases it again for its own matches.
        var wanted = target.ToUpperInvariant();
        // A zone match wins even when a role or camera has the same name. A zone with cameras but
        // nobody in it also stops the search here, with a null SourceId.
        if (ResolveZone(wanted) is { } zone) return zone;

        // Roles are tried only when no camera is pointed at a zone by this name.
        if (RoleMembers(wanted) is { Count: > 0 } members)
        {
            var present = _s.Cameras().Select(c => c.Id).ToHashSet();
            // Picks the first role member that is among the current cameras, else the first member
            // as configured. For members [A, B] with only B connected, B is chosen; with neither
            // connected, A is returned anyway.
            return new(members.FirstOrDefault(present.Contains, members[0]), "role " + wanted);
        }

        if (ResolveCamera(wanted) is { } id) return new(id, "camera");
        // An empty kind with a null id means nothing matched; callers check SourceId, not Kind.
        return new(null, "");
    }

    /// <summary>The cameras configured for a role, when there is one by that name.</summary>
    private List<Guid>? RoleMembers(string role)
        => _s.Settings.CameraRoleMembers
            .FirstOrDefault(p => string.Equals(p.Key, role, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// The occupied cameras whose active zone is the one named. A zone that
    /// cameras point at but nobody is in resolves to no camera, and a zone no
    /// camera points at resolves to nothing.
    /// </summary>
    public Resolution? ResolveZone(string wanted)
    {
        // Occupied cameras aimed at the zone, in the order CameraFacts lists them.
        var matches = new List<Guid>();
        // Becomes true when at least one camera aims at the zone but sees nobody, which changes
        // the result from null to an explicit empty match.
        var empty = false;

        foreach (CueCameraFacts f in _s.CameraFacts())
        {
            // Comparison assumes the caller passed an upper-case name, as Resolve and Take do.
            if (f.ActiveZoneName?.ToUpperInvariant() != wanted) continue;
            if (f.Occupied) matches.Add(f.SourceId);
            else empty = true;
        }

        // Null here lets Resolve go on to roles and cameras; the "nobody there" result stops it
        // with no camera.
        if (matches.Count == 0)
            return empty ? new(null, $"zone {wanted} (nobody there)") : null;

        // With two occupied cameras on "PULPIT", the first is cut to and the second is reported in
        // Alternatives, which Take counts in its message.
        return new(matches[0], $"zone {wanted}", matches.Skip(1).ToList());
    }

    /// <summary>What a cue name calls a camera — an id, a label, a name, or a number.</summary>
    public Guid? ResolveCamera(string wanted)
    {
        // A name that parses as a Guid is returned as is, without checking that such a camera
        // exists.
        if (Guid.TryParse(wanted, out var asId)) return asId;

        var cameras = _s.Cameras();
        var needle = wanted.ToLowerInvariant();
        // Strips "camera" before "cam", so "Camera 3" becomes "3" and "cam2" becomes "2". Numbers
        // are 1-based into Cameras(), so 2 picks the second listed camera; 0 or past the end falls
        // through to the label match.
        if (int.TryParse(needle.Replace("camera", "").Replace("cam", "").Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && n >= 1 && n <= cameras.Count)
            return cameras[n - 1].Id;

        // Last resort: an exact match on label or name, ignoring case; null when neither matches.
        return cameras.FirstOrDefault(c => c.Label.ToLowerInvariant() == needle
                                        || c.Name.ToLowerInvariant() == needle)?.Id;
    }

    private CueOutcome Take(CueCommand command)
    {
        // Copied into a list so the optional ZONE, ROLE or CAM prefix can be removed without
        // changing the command.
        var args = command.Arguments.ToList();
        string? prefix = null;
        // The prefix forces how the next word is read; without one, the word goes through the
        // tracker check and then through Resolve's zone, role, camera order.
        if (args.Count > 0 && args[0] is "ZONE" or "ROLE" or "CAM")
        {
            prefix = args[0];
            args.RemoveAt(0);
        }
        if (args.Count == 0)
            return CueOutcome.Failed("No camera named.");

        // Only this word names the target; anything after it is passed to the tracker, or ignored
        // on a direct cut.
        var first = args[0];

        // An explicit ZONE, or a bare name the target tracker can find, is
        // handed to the tracker; the rest of the words go with it, and a
        // person's voice follows the cut.
        if (prefix == "ZONE" || (prefix is null && CueTargetTracker.BuildCandidates(first, _s.CameraFacts()).Count > 0))
        {
            // The tracker gets the name plus the remaining words; a null id from Begin is returned
            // as a refusal with the tracker's own reason. If the studio has no tracker, the cue
            // falls through to a direct cut below.
            var target = new CueTarget(first, args.Skip(1).ToList());
            if (_s.Targets is { } tracker)
            {
                var (targetId, detail) = tracker.Begin(target);
                if (targetId is null) return CueOutcome.Refused(detail);
                return CueOutcome.Done(detail + PersonAudio(first));
            }
        }

        // Any tracking target is cleared before a direct cut, so the tracker cannot switch away
        // from the camera chosen here.
        _s.Targets?.Clear("Replaced by " + first + ".");
        // The ROLE form takes the first configured member without the presence check that Resolve
        // applies; ZONE with no match still produces a Resolution, so the refusal below names the
        // target.
        var res = prefix switch
        {
            "ZONE" => ResolveZone(first.ToUpperInvariant())
                    ?? new CueExecutor.Resolution(null, "zone " + first),
            "ROLE" => new CueExecutor.Resolution(
                    RoleMembers(first) is { } members ? members.FirstOrDefault() : null, "role " + first),
            "CAM" => new CueExecutor.Resolution(ResolveCamera(first), "camera"),
            _ => Resolve(first),
        };

        // A miss is a refusal, not a failure, and the program camera is left as it is.
        if (res.SourceId is not { } id)
        return CueOutcome.Refused($"Nothing matches {first} right now — holding the current camera.");

    // The scheduler makes the cut and builds its message from the camera it actually took, passed
    // in as x.
    var result = Scheduler.Take(id, x => $"Took {_s.Label(x)} ({res.Kind}).");

    // Naming a person follows their voice in as well.
    result += PersonAudio(first);

    // Alternatives come only from a zone match; roles and cameras never set them.
    if (res.Alternatives is { Count: > 0 })
        result += $" {res.Alternatives.Count} other camera(s) also had the shot.";

return CueOutcome.Done(result);
    }

    /// <summary>
    /// A person target's voice, when the settings allow it and there is one.
    /// </summary>
    private string PersonAudio(string target)
    {
        // Returns text to append to another outcome, never an outcome of its own; an empty string
        // means no voice change was made.
        var s = _s.Settings;
        if (!s.FollowSnapPresenterAudio || !s.CuesPersonTargetsAdjustAudio) return "";
        if (Voice(target) is null) return "";
        // Only the Detail is used; if ApplyAudio fails here, its failure message is appended to
        // the caller's Done outcome.
        return " " + ApplyAudio(null, target).Detail;
    }

    /// <summary>A shot type asked for, and the nearest one there is.</summary>
    private CueOutcome Shot(CueCommand command)
    {
        // FromRaw returns null for an unknown word, including a missing argument.
        if (CameraShotTypeInfo.FromRaw(command.First) is not { } kind)
            return CueOutcome.Failed($"{command.First} is not a kind of shot.");

        // Map from camera id to the shot type it has been labelled with; cameras with no entry are
        // never picked by a shot cue.
        var labelled = _s.Settings.CameraShotTypes;
        if (labelled.Count == 0)
            return CueOutcome.Refused($"No camera has been labeled with a shot type yet.");

        // Walks cameras in their listed order and returns the first one labelled with the kind
        // that is not held out of selection.
        Guid? Pick(CameraShotType k) => _s.Cameras().Select(c => (Guid?)c.Id).FirstOrDefault(id =>
            id is { } gid && labelled.TryGetValue(gid, out var t) && t == k && !_s.IsHeldOut(gid));

        // An exact match is Done; a match found through NextBest is reported as Instead so the log
        // shows the substitution.
        if (Pick(kind) is { } id)
        {
            _s.Targets?.Clear("Replaced by a shot cue.");
            _s.SetProgramCamera(id);
            return CueOutcome.Done($"{CameraShotTypeInfo.DisplayName(kind)} shot: {_s.Label(id)}.");
        }

        // Fallback kinds are tried in the order NextBest gives, and the first available camera
        // wins.
        foreach (var fallback in CameraShotTypeInfo.NextBest(kind))
        {
            if (Pick(fallback) is { } alt)
            {
                _s.Targets?.Clear("Replaced by a shot cue.");
                _s.SetProgramCamera(alt);
                return CueOutcome.Instead(
                    $"No {CameraShotTypeInfo.DisplayName(kind)} camera; used the " +
                    $"{CameraShotTypeInfo.DisplayName(fallback)} on {_s.Label(alt)}.");
            }
        }
        // Refused rather than failed: the shot type is valid, but no camera can supply it now.
        return CueOutcome.Refused($"No camera gives a {CameraShotTypeInfo.DisplayName(kind)} shot right now.");
    }

    // A camera group limits automatic selection to one role's cameras by
    // holding every other camera out of it.
    private CueOutcome CameraGroup(CueCommand command)
    {
        // A group is named by a camera role; the members are the cameras that stay in automatic
        // selection.
        if (command.First is not { } group)
            return CueOutcome.Failed("No camera group named.");

        if (RoleMembers(group) is not { Count: > 0 } members)
            return CueOutcome.Failed("No camera role called " + group + ".");

        // The previous group's holds are released first, so moving from one group to another does
        // not leave the first group's outsiders held.
        ReleaseCameraGroup();
        // Only cameras outside the group that are not already held are held
        // and remembered, so releasing the group leaves someone's own hold in place.
        var held = _s.Cameras().Select(c => c.Id)
            .Where(id => !members.Contains(id) && !_s.CueHeld.Contains(id) && !_s.IsHeldOut(id))
            .ToList();
        // Each camera goes into both sets: CueHeld keeps it out of automatic selection, and
        // CueGroupHeld marks the hold as belonging to the group.
        foreach (var id in held)
        {
            _s.CueHeld.Add(id);
            _s.CueGroupHeld.Add(id);
        }
        // The count is the configured members, including any that are not currently connected.
        return CueOutcome.Done($"Automatic selection limited to {group} — {members.Count} camera(s).");
    }

    /// <summary>
    /// Release what a camera group held out of automatic selection, and only
    /// that — a camera someone held by hand comes back still out.
    /// </summary>
    public int ReleaseCameraGroup()
    {
        // Only cameras still held are released. One that ALLOWAUTO already let back in is skipped
        // and not counted.
        var held = _s.CueGroupHeld.Where(_s.CueHeld.Contains).ToList();
        foreach (var id in held) _s.CueHeld.Remove(id);
        // The group record is emptied even for ids not found in CueHeld, so nothing from an old
        // group carries over.
        _s.CueGroupHeld.Clear();
        // Returns how many cameras were actually let back into selection.
        return held.Count;
    }

    private CueOutcome Preview(CueCommand command)
    {
        // Preview reads a name only; unlike Take it takes no ZONE, ROLE or CAM prefix and does not
        // use the tracker.
        if (command.First is not { } name) return CueOutcome.Failed("No camera named.");

        var res = Resolve(name);
        if (res.SourceId is not { } id)
            return CueOutcome.Failed($"Nothing matches {name}.");

        // Marks the camera as the cue's preview; nothing is cut to program.
        _s.CuePreview = id;
        var detail = $"{_s.Label(id)} ready ({res.Kind}).";

        // A previewed name that is also a position moves the camera there. A bare number only
        // picks the camera.
        var named = int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            ? null : SendToPosition(name, id);
        if (named is not null) detail += $" Moved to {named}.";

        return CueOutcome.Done(detail);
    }

    /// <summary>Hold automatic switching until the next cue or for a number of seconds.</summary>
    private CueOutcome Hold(CueCommand command)
    {
        // HOLD UNTIL NEXT pauses with no timer; switching comes back only through a later cue that
        // resumes it, such as AUTO or SAFE OFF.
        if (command.Arguments.SequenceEqual(["UNTIL", "NEXT"]))
        {
            _s.PauseAutoSwitching();
            return CueOutcome.Done("Holding until the next cue.");
        }

        // Zero, negative or non-numeric durations are rejected before automatic switching is
        // paused.
        if (!double.TryParse(command.First, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0)
            return CueOutcome.Failed($"{command.First} is not a number of seconds.");

        _s.PauseAutoSwitching();
        // The resume is scheduled on the studio's timer. If another hold or pause comes first,
        // this resume still fires when its time is up.
        _s.After(TimeSpan.FromSeconds(seconds), _s.ResumeAutoSwitching);
        // The message truncates, so 2.7 seconds reads "Holding for 2s" while the timer uses 2.7.
        return CueOutcome.Done($"Holding for {(int)seconds}s.");
    }

    private CueOutcome Transition(CueCommand command)
    {
        if (command.First is not { } name) return CueOutcome.Failed("No transition named.");

        // The duration comes from the second argument in milliseconds, e.g. "TRANSITION DISSOLVE
        // 800"; a missing or non-numeric value leaves it null.
        double? ms = command.Arguments.Count > 1
            && double.TryParse(command.Arguments[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;

        var s = _s.Settings;
        switch (name)
        {
            case "CUT":
                // CUT sets the crossfade to zero and ignores any duration given.
                s.CrossfadeDuration = 0;
                s.DefaultTransitionType = ProgramTransitionType.Cut;
                break;
            case "DISSOLVE" or "FADE":
                // FADE maps to a dip to black and DISSOLVE to a crossfade; both default to 500 ms,
                // stored as 0.5 seconds, and 800 becomes 0.8.
                s.DefaultTransitionType = name is "FADE"
                    ? ProgramTransitionType.DipToBlack
                    : ProgramTransitionType.Crossfade;
                s.CrossfadeDuration = (ms ?? 500) / 1000.0;
                break;
            default:
                return CueOutcome.Failed($"No transition called {name}.");
        }
        // Transition changes are written to saved settings, so they last beyond this service,
        // unlike most other cue effects.
        _s.SaveSettings();
        return CueOutcome.Done("Transition set to " + name.ToLowerInvariant() + ".");
    }

    private CueOutcome Ptz(CueCommand command)
    {
        // Needs both a camera word and a position word; any later arguments are ignored.
        if (command.Arguments.Count < 2)
            return CueOutcome.Failed("A PTZ cue needs a camera and a position.");

        var camera = command.Arguments[0];
        var position = command.Arguments[1];

        // The camera is resolved the same way as for cuts, so a zone or role name can pick the
        // camera to move.
        if (Resolve(camera).SourceId is not { } id)
            return CueOutcome.Failed($"No camera matches {camera}.");

        // A null result means the camera has no zone, preset or preset number matching the
        // position.
        var named = SendToPosition(position, id);
        return named is null
            ? CueOutcome.Failed($"{_s.Label(id)} has no position called {position}.")
            : CueOutcome.Done($"{_s.Label(id)} to {named}.");
    }

    /// <summary>
    /// Send a camera to a named position, returning what it is called.
    /// A positioned zone by that name wins, then a preset by that name,
    /// then a preset number.
    /// </summary>
    private string? SendToPosition(string position, Guid id)
    {
        // Upper-cased once for the zone and preset name matches and for removing a "PRESET"
        // prefix.
        var wanted = position.ToUpperInvariant();

        // The camera is not cuttable until it has had time to settle.
        string? Remember(string destination)
        {
            // Tells the scheduler the camera is moving, so cuts to it wait the configured settle
            // time; every successful branch calls this and a miss does not.
            Scheduler.NoteMoveStarted(id, _s.Settings.CuePTZSettleSeconds);
            return destination;
        }

        // A positioned zone on this camera with the same name is tried first, ahead of presets
        // with that name.
        if (_s.PositionedZones(id).FirstOrDefault(z => z.Name?.ToUpperInvariant() == wanted) is { } zone)
        {
            _s.RecallZone(id, zone.Id);
            return Remember(zone.Name ?? "zone");
        }
        if (_s.Presets(id).FirstOrDefault(p => p.Name.ToUpperInvariant() == wanted) is { } preset)
        {
            // A named preset is recalled at the speed saved with it.
            _s.RecallPreset(id, preset.PresetIndex, preset.RecallSpeed);
            return Remember(preset.Name);
        }
        // "PRESET3" and "3" both give index 3, which CameraMovement.PresetIndex converts before
        // recall at a fixed speed of 0.5.
        if (int.TryParse(wanted.Replace("PRESET", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
        {
            _s.RecallPreset(id, CameraMovement.PresetIndex(index), 0.5f);
            return Remember($"preset {index}");
        }
        // Null tells Ptz to fail and Preview to add no move to its message.
        return null;
    }

    private CueOutcome PtzMove(CueCommand command)
    {
        if (command.First is not { } camera) return CueOutcome.Failed("No camera named.");
        if (Resolve(camera).SourceId is not { } id) return CueOutcome.Failed($"No camera matches {camera}.");
        // Moves are refused for cameras without PTZ controls before any speed is sent.
        if (!_s.HasPtzControls(id))
            return CueOutcome.Failed($"{_s.Label(id)} is not a PTZ camera.");

        // The direction or zoom word is the second argument; an empty string when missing makes
        // pan and tilt go positive at the default speed.
        var move = command.Arguments.Count > 1 ? command.Arguments[1] : "";
        // Every nudge runs at a constant speed and then stops after this many seconds from
        // settings.
        var seconds = _s.Settings.CuePTZNudgeSeconds;     // how long the camera is left to carry on
        var who = _s.Label(id);

        // Speed is a percentage read without its sign and clamped to 0.05 to 1: "+30" gives 0.3,
        // "-50" gives 0.5, "2" gives 0.05, "500" gives 1, and unreadable text counts as 10, giving
        // 0.1.
        float Speed(string text) => Math.Clamp(
            Math.Abs(float.TryParse(text.Replace("+", ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value) ? value : 10f) / 100f, 0.05f, 1f);

        switch (command.Verb)
        {
            case CueVerb.PtzPan:
                // Only a leading minus reverses the direction; the size still comes from Speed,
                // which drops the sign.
                var pan = move.StartsWith('-') ? -1f : 1f;
                _s.PanTiltSpeed(id, pan * Speed(move), 0f);
                // The stop is scheduled rather than waited for, so Perform returns while the
                // camera is still moving.
                _s.After(TimeSpan.FromSeconds(seconds), () => _s.StopPtz(id));
                return CueOutcome.Done($"{who} panned {(pan < 0 ? "left" : "right")}.");

            case CueVerb.PtzTilt:
                var tilt = move.StartsWith('-') ? -1f : 1f;
                _s.PanTiltSpeed(id, 0f, tilt * Speed(move));
                _s.After(TimeSpan.FromSeconds(seconds), () => _s.StopPtz(id));
                return CueOutcome.Done($"{who} tilted {(tilt < 0 ? "down" : "up")}.");

            case CueVerb.PtzZoom:
                // For zoom, the second argument is the direction and the speed comes from the
                // third, defaulting to 10 percent.
                var speed = command.Arguments.Count > 2 ? command.Arguments[2] : "10";
                // Anything other than OUT zooms in.
                var zoom = move == "OUT" ? -1f : 1f;
                _s.ZoomSpeed(id, zoom * Speed(speed));
                _s.After(TimeSpan.FromSeconds(seconds), () => _s.StopPtz(id));
                return CueOutcome.Done($"{who} zoomed {(zoom < 0 ? "out" : "in")}.");

            case CueVerb.PtzFocus:
                // Only AUTO is acted on; any other focus word is refused without moving the
                // camera.
                if (move != "AUTO")
                    return CueOutcome.Refused("Manual focus from a song file is not enabled.");
                _s.AutoFocus(id);
                return CueOutcome.Done($"{who} focusing automatically.");
        }
        // Reached only when Perform sends a verb other than the four move verbs.
        return CueOutcome.Failed("Not a movement command.");
    }

    /// <summary>
    /// Matches the word against each mode's raw value; the nullable cast makes an unmatched word
    /// return null instead of the enum's first value.
    /// </summary>
    private static ObsbotTrackMode? TrackMode(string raw)
        => Enum.GetValues<ObsbotTrackMode>().Cast<ObsbotTrackMode?>().FirstOrDefault(
            m => ObsbotInfo.RawValue(m!.Value) == raw);

    /// <summary>
    /// Speed words are fixed and must already be upper case; AutoTracking upper-cases the word
    /// before this lookup.
    /// </summary>
    private static ObsbotTrackSpeed? TrackSpeed(string raw) => raw switch
    {
        "SUPERLAZY" => ObsbotTrackSpeed.SuperLazy,
        "LAZY" => ObsbotTrackSpeed.Lazy,
        "SLOW" => ObsbotTrackSpeed.Slow,
        "STANDARD" => ObsbotTrackSpeed.Standard,
        "FAST" => ObsbotTrackSpeed.Fast,
        "CRAZY" => ObsbotTrackSpeed.Crazy,
        _ => null,
    };

    private CueOutcome AutoTracking(CueCommand command)
    {
        // `TRACK CAM1 OFF|ON`, `TRACK MODE CAM1 HEADFRAME`, `TRACK SPEED CAM1 SLOW`
        var args = command.Arguments.ToList();
        string? knob = null;
        // An optional MODE or SPEED word comes first and decides which setting the last word
        // changes.
        if (args.Count > 0 && args[0].ToUpperInvariant() is "MODE" or "SPEED")
        {
            knob = args[0].ToUpperInvariant();
            args.RemoveAt(0);
        }
        if (args.Count == 0) return CueOutcome.Failed("No camera named.");
        if (Resolve(args[0]).SourceId is not { } id) return CueOutcome.Failed($"No camera matches {args[0]}.");
        var who = _s.Label(id);

        // Cameras without their own tracking are refused here, before the word after the camera is
        // checked.
        var model = _s.Obsbot(id);
        if (model is not { } m)
            return CueOutcome.Refused(who + " is not an OBSBOT, so it has no tracking of its own.");

        var word = args.Count > 1 ? args[1].ToUpperInvariant() : "";

        switch (knob)
        {
            case "MODE":
                // An empty word is reported as "Nothing" so the message never starts with a blank.
                if (TrackMode(word) is not { } mode) return CueOutcome.Failed($"{(word.Length == 0 ? "Nothing" : word)} is not a tracking mode.");
                // A false result means this camera model lacks the mode, which is reported as a
                // refusal.
                if (!_s.SetAiTrackingMode(id, mode))
                    return CueOutcome.Refused($"A {ObsbotInfo.DisplayName(m)} has no {ObsbotInfo.DisplayName(mode)} mode.");
                return CueOutcome.Done($"{who} tracking {ObsbotInfo.DisplayName(mode)}.");

            case "SPEED":
                if (TrackSpeed(word) is not { } speed) return CueOutcome.Failed($"{(word.Length == 0 ? "Nothing" : word)} is not a tracking speed.");
                if (!_s.SetAiTrackingSpeed(id, speed))
                    return CueOutcome.Refused($"A {ObsbotInfo.DisplayName(m)} has no {speed} speed.");
                return CueOutcome.Done($"{who} tracking speed {speed}.");
        }

        // With no MODE or SPEED word, a missing word means ON, so "TRACK CAM1" turns tracking on.
        var enable = word switch { "ON" or "" => true, "OFF" => false, _ => (bool?)null };
        if (enable is null) return CueOutcome.Failed($"{word} is not ON or OFF.");
        if (!_s.SetAiTracking(id, enable.Value))
            return CueOutcome.Refused(who + " would not take a tracking command.");
        return CueOutcome.Done(enable.Value ? who + " is tracking." : who + " has stopped tracking.");
    }

    /// <summary>The token a cue file writes for a timing.</summary>
    public static string CueToken(MovementTiming t) => t switch
    {
        MovementTiming.Now => "NOW",
        MovementTiming.Armed => "ARM",
        _ => "CUE",
    };

    /// <summary>The timing a cue file's token names, in any case.</summary>
    public static MovementTiming? TimingFromCueToken(string token) => token.ToUpperInvariant() switch
    {
        "NOW" => MovementTiming.Now,
        "ARM" => MovementTiming.Armed,
        "CUE" => MovementTiming.OnCue,
        _ => null,
    };

    private CueOutcome CameraAction(CueCommand command)
    {
        // Needs a camera and an action name; the optional third word is the timing.
        if (command.Arguments.Count < 2)
            return CueOutcome.Failed("A camera action cue needs a camera and an action.");

        var camera = command.Arguments[0];
        var actionName = command.Arguments[1];
        if (Resolve(camera).SourceId is not { } id)
            return CueOutcome.Failed($"No camera matches {camera}.");

        var movements = _s.Movements();
        // The action is found by display name first and then by id, both ignoring case, so a name
        // that matches one action's name wins over another action's id.
        var movement = movements.FirstOrDefault(m => m.Name.ToUpperInvariant() == actionName.ToUpperInvariant())
            ?? movements.FirstOrDefault(m => m.Id.ToUpperInvariant() == actionName.ToUpperInvariant());
        if (movement is null)
            return CueOutcome.Failed($"There is no camera action called {actionName}.");

        // Without a timing word the action runs now; the token must also be one the action lists
        // in SupportedTimings.
        var timeWord = command.Arguments.Count > 2 ? command.Arguments[2] : "NOW";
        if (TimingFromCueToken(timeWord) is not { } timing)
            return CueOutcome.Failed($"{timeWord} is not NOW, ARM or CUE.");
        if (!movement.SupportedTimings.Contains(timing))
            return CueOutcome.Refused($"{movement.Name} cannot be asked for {timeWord}.");

        var who = _s.Label(id);
        // The checks run from cheapest to the camera's live state: PTZ support, an action already
        // running, then whether this camera can produce the movement.
        if (!_s.HasPtzControls(id))
            return CueOutcome.Refused($"{who} does not report PTZ control, so it cannot run a camera action.");
        if (_s.IsRunningMovement(id))
            return CueOutcome.Refused($"A camera action is already running on {who}.");

        // Degraded still runs, but the outcome becomes Instead and carries the reason; only
        // Unavailable stops the action.
        var (availability, reason) = _s.Availability(movement, id);
        if (availability == MovementAvailability.Unavailable)
            return CueOutcome.Refused($"{who} cannot produce {movement.Name}. {reason}");
        // Rounded estimate shown in the message, e.g. 7.6 seconds reads "about 8s"; it does not
        // affect timing.
        var seconds = (int)Math.Round(_s.MovementSeconds(movement, id));

        if (timing == MovementTiming.Now)
        {
            // NOW starts the movement at once, even while the camera is on air.
            _s.RunMovement(movement, id);
            var note = $"{movement.Name} running on {who} — about {seconds}s.";
            return availability == MovementAvailability.Degraded
                ? CueOutcome.Instead(note + " " + reason)
                : CueOutcome.Done(note);
        }

        // Arming a move that has to go to its start first is refused while
        // the camera is on air, where the congregation would see it.
        if (movement.NeedsOffAirPreparation && _s.IsOnAir(id))
            return CueOutcome.Refused($"{who} is on air. {movement.Name} has to move to its start first, which the congregation would see — cue this while the camera is off air.");

        // ARM runs the movement when the camera is cut to; CUE stages it for the operator. The two
        // differ only in the message here.
        _s.ArmMovement(movement, id, timing);
        var staged = timing == MovementTiming.Armed
            ? $"{movement.Name} arming on {who} — it runs when you cut to it."
            : $"{movement.Name} staged on {who} — it waits for the operator.";
        return availability == MovementAvailability.Degraded
            ? CueOutcome.Instead(staged + " " + reason)
            : CueOutcome.Done(staged);
    }

    private CueOutcome LyricVisibility(CueCommand command)
    {
        // Null until a lyric surface has been received; every branch reports Instead in that case
        // instead of failing.
        var overlay = _s.LyricsOverlay;
        switch (command.First)
        {
            case "OFF":
                if (overlay is null) return CueOutcome.Instead("No lyric surface is showing.");
                _s.SetOverlayVisible(overlay, false);
                return CueOutcome.Done("Lyrics hidden.");
            case "ON":
                if (overlay is null)
                    return CueOutcome.Instead("No lyric surface to show — SnapPresenter has not sent one.");
                _s.SetOverlayVisible(overlay, true);
                return CueOutcome.Done("Lyrics shown.");
            case "CLEAR":
                if (overlay is null) return CueOutcome.Instead("No lyric surface is showing.");
                // CLEAR empties both text lines and hides the surface, so a later ON shows nothing
                // until new text arrives.
                overlay.PrimaryText = "";
                overlay.SecondaryText = "";
                _s.SetOverlayVisible(overlay, false);
                return CueOutcome.Done("Lyrics cleared.");
            default:
                // Any other word, or none, fails without changing the overlay.
                return CueOutcome.Failed($"{command.First} is not ON, OFF or CLEAR.");
        }
    }

    /// <summary>The lyric template saved under a name, if there is one.</summary>
    public JsonElement? LyricTemplateNamed(string name)
        => LyricTemplates.Named(_s.Settings, name);

    /// <summary>
    /// Arguments are joined with colons, so ["GOLD", "LIGHT"] becomes "GOLD:LIGHT" for every look
    /// verb.
    /// </summary>
    private CueOutcome LyricLook(CueCommand command)
    {
        var value = string.Join(":", command.Arguments);
        switch (command.Verb)
        {
            case CueVerb.Style:
                // The requested style is logged even when no template by that name exists.
                _log.LyricStyle = value;
                if (LyricTemplateNamed(value) is null)
                {
                    // An unknown style clears the previous template, so EndMessage sends null and
                    // the lower third falls back to its own look.
                    ActiveLyricTemplateName = null;
                    return CueOutcome.Instead($"No lyric template named {value}; the lower third keeps its own look.");
                }
                ActiveLyricTemplateName = value;
                return CueOutcome.Done($"Lyric template {value.ToUpperInvariant()}.");
            case CueVerb.Align:
                var word = value.ToLowerInvariant();
                // Alignment is checked without regard to case but stored exactly as written in the
                // cue.
                if (word is not ("left" or "center" or "right"))
                    return CueOutcome.Failed($"{value} is not LEFT, CENTER or RIGHT.");
                // Look changes replace the block record, which lasts until BeginBlock starts the
                // next block; EndMessage passes it on.
                LyricBlock = LyricBlock with { Alignment = value };
                return CueOutcome.Done($"Lyrics aligned {value.ToLowerInvariant()}.");
            case CueVerb.Emphasis:
                // Only ON, in any case, turns emphasis on; any other word turns it off.
                LyricBlock = LyricBlock with { Emphasis = value.ToUpperInvariant() == "ON" };
                return CueOutcome.Done(LyricBlock.Emphasis ? "Emphasis on." : "Emphasis off.");
            case CueVerb.Role:
                LyricBlock = LyricBlock with { Role = value };
                return CueOutcome.Done($"Sung by {value.ToLowerInvariant()}.");
            default:
                // Color, the only other verb Perform sends here, stores the value as given without
                // checking it.
                LyricBlock = LyricBlock with { ColorName = value };
                return CueOutcome.Done($"Lyric color {value.ToUpperInvariant()}.");
        }
    }

    private VoiceAdjustment? Voice(string name)
        => VoiceAdjustment.ReadAll(_s.Settings).GetValueOrDefault(name.ToUpperInvariant());

    /// <summary>
    /// Change the congregation mix and/or the performer's voice.
    ///
    /// Either named thing replaces what was active; a _missing_ name means
    /// "whatever is active now", not "turn it off", so a voice cue after a
    /// profile cue keeps the profile.
    /// </summary>
    public CueOutcome ApplyAudio(string? profileName, string? voiceName)
    {
        // Profile and voice are each resolved in three ways, named, kept from before, or read from
        // the studio, before anything is changed, so a bad name fails with the mix untouched.
        var s = _s.Settings;

        DeviceAudioProfile main;
        string? profileLabel;
        if (profileName is not null)
        {
            // The profile is looked up by the name as given, while the label kept for checkpoints
            // and messages is upper-cased.
            if (CueAudioLibrary.Profile(profileName, s) is not { } profile)
                return CueOutcome.Failed($"No audio profile called {profileName}.");
            main = profile; profileLabel = profileName.ToUpperInvariant();

            // A profile that names a kind of content also sets the broadcast content type.
            if (AudioContentTypeInfo.Named(profileName) is { } kind)
                s.BroadcastContentType = kind;
        }
        else if (ActiveCueAudioProfile is { } current
            && CueAudioLibrary.Profile(current, s) is { } were)
        { main = were; profileLabel = current; }
        else
        {
            // If the active profile cannot be found, the current main mix is used and the stored
            // label is kept.
            main = _s.MainMix;
            profileLabel = ActiveCueAudioProfile;
        }

        string? voice;
        if (voiceName is not null)
        {
            if (Voice(voiceName) is not { } adjustment)
                return CueOutcome.Failed($"No voice adjustment saved for {voiceName}.");
            // The adjustment's own saved name is used, which may differ in case from what the cue
            // wrote.
            voice = adjustment.Name;
        }
        else
        {
            voice = _s.MainInputVoice;
        }

        // Written before the mix is applied, so a checkpoint taken after this call records the
        // profile just chosen.
        ActiveCueAudioProfile = profileLabel;

        // Only a named profile replaces the mix.
        if (profileName is not null) _s.ApplyMainMix(main);
        // The voice is assigned only when it differs from the current one.
        if (voice != _s.MainInputVoice) _s.MainInputVoice = voice;

        // Saved even when nothing changed, which also stores any content type set above.
        _s.SaveSettings();

        // Example: profile "sermon" with voice adjustment "Pastor" gives "Audio: SERMON with
        // Pastor's adjustment."; with neither, "Audio unchanged."
        var heard = profileLabel != null && voice != null ? $"Audio: {profileLabel} with {voice}'s adjustment."
            : profileLabel != null ? $"Audio: {profileLabel}."
            : voice != null ? $"Audio: {voice}'s adjustment."
            : "Audio unchanged.";
        _log.Audio = heard;
        // Listeners get the profile label, which may be null, and the same text given to the log
        // and the outcome.
        AudioChanged?.Invoke(profileLabel, heard);
        return CueOutcome.Done(heard);
    }

    /// <summary>
    /// Display names for processor keywords; any unlisted keyword is shown as noise reduction.
    /// </summary>
    private static string ProcessorName(string p) => p switch
    {
        "HPF" => "Low cut",
        "EQ" => "EQ",
        "EXPANDER" => "Expander",
        "GATE" => "Gate",
        "COMP" => "Compressor",
        "MULTIBAND" => "Multiband",
        "DEESSER" => "De-esser",
        "LIMITER" => "Limiter",
        "MAKEUP" => "Makeup gain",
        _ => "Noise reduction",
    };

    private CueOutcome AudioProcessor(string processor, CueCommand command)
    {
        // The value is the second argument and defaults to ON; only OFF turns the processor off,
        // so AUTO and anything unknown turn it on.
        var setting = command.Arguments.Count > 1 ? command.Arguments[1] : "ON";
        var on = setting != "OFF";
        var auto = setting == "AUTO";

        // Read once; each case changes a copy and the copy is applied once after the switch.
        var main = _s.MainMix;
        switch (processor)
        {
            case "HPF":
                // A number, with or without HZ, sets the frequency and turns the low cut on even
                // when the word was not ON, e.g. "120HZ" gives 120 Hz and "10" is clamped to 20
                // Hz.
                if (float.TryParse(setting.Replace("HZ", ""), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var hz))
                {
                    var freq = Math.Clamp(hz, 20f, 300f);
                    // This branch applies the mix and returns at once, so it never adds the
                    // automatic-analysis note.
                    _s.ApplyMainMix(main with { LowCutEnabled = true, LowCutFrequency = freq });
                    return CueOutcome.Done($"Low cut at {(int)freq} Hz.");
                }
                main = main with { LowCutEnabled = on };
                break;
            case "EQ":
                main = main with { PresenceEnabled = on };
                break;
            // Both expander and gate toggle the same noise gate setting.
            case "EXPANDER" or "GATE":
                main = main with { NoiseGateEnabled = on };
                break;
            case "COMP":
                main = main with { CompressorEnabled = on };
                break;
            case "DEESSER":
                main = main with { DeEsserEnabled = on };
                break;
            case "LIMITER":
                main = main with { LimiterEnabled = on };
                break;
            default:
                // Keywords without a case here, such as MULTIBAND, MAKEUP or anything unknown, are
                // refused and the mix is not touched.
                return CueOutcome.Refused($"{ProcessorName(processor)} is not built yet.");
        }

        _s.ApplyMainMix(main);
        var word = on ? "on" : "off";
        // AUTO still applies the processor as on, but the outcome is Instead to show that
        // automatic analysis did not happen.
        return auto
            ? CueOutcome.Instead($"{ProcessorName(processor)} {word}; automatic analysis is not built yet.")
            : CueOutcome.Done($"{ProcessorName(processor)} {word}.");
    }

    private static CueOutcome Annotate(CueOutcome o, string earliness)
    {
        // Only accepted outcomes get the note; refusals and failures are returned unchanged, and
        // with no pre-roll the outcome is passed through.
        if (earliness.Length == 0 || o.Status != CueStatus.Accepted) return o;
        // An accepted cue that was asked for early is downgraded to Instead, with the note after
        // any existing detail, e.g. "Took Camera 2 (camera). Asked for 3s early; no earlier
        // chance, done now."
        return CueOutcome.Instead(string.Join(" ", new[] { o.Detail, earliness }.Where(x => x.Length > 0)));
    }
}
