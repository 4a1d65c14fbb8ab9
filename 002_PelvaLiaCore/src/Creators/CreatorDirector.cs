using System.Linq;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Creators;

/// <summary>Service for the Auto-Direct section. Owns timing and
/// policy only: what the person at the podium is doing becomes a scene cut and,
/// while away, a camera steer. <see cref="AutoDirectEngine"/> decides; this class
/// supplies signals and permission and applies the answer.</summary>
public sealed class CreatorDirector
{
    public const string OwnProcess = "PelvaLia";

    private readonly AutoDirectEngine _engine = new();
    private readonly CreatorDirectorHost _host;
    private (double X, double Y)? _lastPoint;
    private double _lastCaptionAt = double.NegativeInfinity;
    private readonly Dictionary<string, int> _cueCounts = [];
    private int _lastCaptionLength;
    private AutoDirectState? _pendingCue;

    // The camera this director started steering for Away, so leaving restores
    // exactly what it found.
    private Guid? _heldCamera;

    public bool IsRunning { get; private set; }
    public AutoDirectState State { get; private set; }

    /// <summary>Why the director is not currently applying anything despite being
    /// enabled: no scenes chosen, or an operator scene is live. Null when it is.</summary>
    public string? PausedReason { get; private set; }

    /// <summary>
    /// One tick every quarter of the demo-enter time, floored at 0.01 s so a zero setting cannot
    /// give a zero interval. For example, 2 s gives 0.5 s.
    /// </summary>
    public double IntervalSeconds => Math.Max(
        _host.Settings().DemoEnterSeconds / 4, 0.01);

    public CreatorDirector(CreatorDirectorHost host) => _host = host;

    public void Refresh()
    {
        var settings = _host.Settings();
        bool should = settings.Enabled && _host.Unlocked();

        if (should && !IsRunning)
        {
            // Starts the engine in Demo when the demo scene is already live, so its state agrees
            // with what is on air.
            var start = settings.DemoSceneId is { } demoScene && _host.ActiveSceneId() == demoScene
                ? AutoDirectState.Demo
                : AutoDirectState.Talking;
            _engine.Reset(start);
            State = start;
            // Clears the stored pointer, so the first tick after starting reports zero travel
            // instead of a jump from an old position.
            _lastPoint = null;
            IsRunning = true;
        }
        else if (!should && IsRunning)
        {
            IsRunning = false;
            PausedReason = null;
            // Stopping lets go of any Away camera hold this director took.
            ReleaseCamera();
        }
    }

    /// <summary>
    /// PelvaLia in front never counts as activity. An empty DemoApps list lets every other app
    /// count.
    /// </summary>
    private bool ActivityCounts(string? front, AutoDirectSettings s)
        => front is not null
           && !string.Equals(front, OwnProcess, StringComparison.OrdinalIgnoreCase)
           && (s.DemoApps.Count == 0
               || s.DemoApps.Any(a => string.Equals(a, front, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Someone is saying this. Notes the time of speech and keeps any
    /// voice cue found in the text for the next tick.</summary>
    public void HeardCaption(string text)
    {
        if (!IsRunning) return;
        _lastCaptionAt = _host.Now();
        if (AutoDirectEngine.CueIn(text, _host.Settings().VoiceCues,
                _cueCounts, ref _lastCaptionLength) is { } cue)
            _pendingCue = cue;
    }

    public void Tick()
    {
        if (!IsRunning) return;
        var s = _host.Settings();
        double now = _host.Now();
        string? front = _host.ForegroundApp();
        var pointer = _host.Pointer();
        bool activity = ActivityCounts(front, s);

        double travel = 0;
        // Straight-line distance between this tick's pointer and the last one. For example, (0,0)
        // to (3,4) gives 5. Travel is zero when either sample is missing or activity does not
        // count.
        if (_lastPoint is { } last && pointer is { } p && activity)
            travel = Math.Sqrt((p.X - last.X) * (p.X - last.X) + (p.Y - last.Y) * (p.Y - last.Y));
        // Stored even when activity does not count, so travel never spans an ignored stretch.
        _lastPoint = pointer;

        // TakeKeyOrClick runs on every tick, because it is evaluated before the activity check.
        bool keyOrClick = _host.TakeKeyOrClick() && activity;

        var signals = new AutoDirectSignals
        {
            Travel = travel,
            KeyOrClick = keyOrClick,
            SlidesFront = front is not null
                          && s.SlidesApps.Any(a => string.Equals(a, front, StringComparison.OrdinalIgnoreCase)),
            Speaking = now - _lastCaptionAt <= s.ReadingEnterSeconds
                       || _host.SpeechLevel() >= s.SpeechLevel,
            VoiceCue = _pendingCue,
        };
        // A voice cue is offered to exactly one tick, even if that tick then pauses.
        _pendingCue = null;

        // The scenes are read here, before any early return.
        var scenes = _host.SceneIds();
        string? pause = null;
        if (s.TalkingSceneId is not { } talking || s.DemoSceneId is not { } demo
            || !scenes.Contains(talking) || !scenes.Contains(demo))
        {
            pause = L10n.Get("Choose a Talking scene and a Demo scene");
        }
        else
        {
            // Any scene mapped to some state belongs to the director. Any other live scene pauses
            // it.
            var chosen = Enum.GetValues<AutoDirectState>()
                .Select(s.SceneFor).OfType<Guid>().ToHashSet();
            if (_host.ActiveSceneId() is { } active && !chosen.Contains(active))
                pause = L10n.Get("Paused while another scene is live");
        }

        // The host is told only when the reason changes, not on every paused tick.
        if (pause != PausedReason)
        {
            PausedReason = pause;
            _host.Changed();
        }
        // While paused, the engine does not step and the camera is not steered.
        if (pause is not null) return;

        var next = _engine.Step(now, signals, s);
        if (next is { } to)
        {
            State = to;
            // Activates only a scene that still exists and is not already live.
            if (s.SceneFor(to) is { } sceneId && _host.ActiveSceneId() != sceneId
                && scenes.Contains(sceneId))
                _host.ActivateScene(sceneId);
            _host.Changed();
        }

        SteerCamera(s);
    }

    /// <summary>While away, put the room on its away camera through the talker
    /// hold; otherwise release the hold this director took. Does nothing while
    /// the switcher engine is not running.</summary>
    private void SteerCamera(AutoDirectSettings s)
    {
        var engine = _host.Engine();
        if (engine is not { IsRunning: true }) return;

        Guid? wanted = State == AutoDirectState.Away ? s.AwayCameraId : null;
        if (wanted is not { } camera)
        {
            ReleaseCamera();
            return;
        }

        // Skips when the camera is already on program under this director's own hold, so
        // FollowTalker is not reissued every tick.
        if (engine.CurrentSourceId == camera && _heldCamera == camera) return;

        // Refused is a normal outcome of a guard saying no, not an error.
        if (engine.FollowTalker(camera, L10n.Get("Auto-Direct: %@", AutoDirectStateInfo.Title(State))))
            _heldCamera = camera;
    }

    private void ReleaseCamera()
    {
        // Releases only a hold this director took. A talker hold set by someone else is left in
        // place.
        if (_heldCamera is null) return;
        _heldCamera = null;
        _host.Engine()?.ReleaseTalkerHold();
    }
}
