namespace PelvaLia.Core.Creators;

using PelvaLia.Core.Localization;

/// <summary>What the engine can observe.</summary>
public sealed record AutoDirectSignals
{
    public double Travel { get; init; }
    public bool KeyOrClick { get; init; }
    public double? ScreenChange { get; init; }
    public bool SlidesFront { get; init; }
    public bool? FacingCamera { get; init; }
    public bool? FaceVisible { get; init; }
    public bool Speaking { get; init; }
    public bool HandRaised { get; init; }
    /// <summary>What the speaker is describing, heard from their own voice.</summary>
    public AutoDirectState? VoiceCue { get; init; }
}

public sealed class AutoDirectEngine
{
    public AutoDirectState State { get; private set; }

    // Recent travel, pruned to the Demo window.
    private readonly List<(double t, double distance)> _samples = new();
    // Last demo activity — so Demo survives short pauses inside an action.
    private double _lastActivity = double.NegativeInfinity;
    private double _lastChange = double.NegativeInfinity;

    // Continuous-hold clocks: state → the time its condition became true.
    private readonly Dictionary<AutoDirectState, double> _since = new();

    // Video lingers: it takes sustained quiet to leave it.
    private double? _videoQuietSince;
    private bool _videoOn;

    // A voice cue, held until the speaker is done with the idea: the state
    // and when it lapses. Between cues, the quiet-reading test decides.
    private (AutoDirectState State, double Until)? _cue;

    /// <summary>
    /// Only an unbroken run counts: one false tick drops the clock, and the first true tick starts
    /// it, so a hold of zero seconds passes at once.
    /// </summary>
    private bool Held(AutoDirectState state, bool condition, double seconds, double now)
    {
        if (!condition) { _since.Remove(state); return false; }
        var start = _since.TryGetValue(state, out var t0) ? t0 : now;
        _since[state] = start;
        return now - start >= seconds;
    }

    public AutoDirectState? Step(double now, AutoDirectSignals g, AutoDirectSettings s)
    {
        if (g.Travel > 0)
        {
            _samples.Add((now, g.Travel));
            _lastActivity = now;
        }
        if (g.KeyOrClick && s.TypingCounts) _lastActivity = now;

        // Travel is summed over the last DemoEnterSeconds only. With a 2-second window at now 3, a
        // sample from 0.5 is dropped and one from 1.5 is kept.
        _samples.RemoveAll(x => now - x.t > s.DemoEnterSeconds);
        var travel = _samples.Sum(x => x.distance);

        // Inside a demo, staying depends on recent activity, not travel.
        bool demoActive = State == AutoDirectState.Demo
            ? now - _lastActivity < s.ReturnToTalkingSeconds
            : travel >= s.DemoTravelPoints || (g.KeyOrClick && s.TypingCounts);

        bool video = false;
        if (g.ScreenChange is { } change)
        {
            bool onScreen = change >= s.VideoAreaFraction;
            // Entering Video needs VideoEnterSeconds of unbroken on-screen change. Leaving it is
            // timed separately, below.
            if (Held(AutoDirectState.Video, onScreen, s.VideoEnterSeconds, now)) _videoOn = true;
            if (onScreen) _videoQuietSince = null;
            else if (_videoOn)
            {
                // The quiet clock starts on the first quiet tick, and any on-screen tick clears
                // it, so Video ends only after VideoExitSeconds of unbroken quiet.
                _videoQuietSince ??= now;
                if (now - _videoQuietSince.Value >= s.VideoExitSeconds) _videoOn = false;
            }
            video = _videoOn;
        }
        else
        {
            // With no screen measurement, Video ends at once and its entry hold has to build up
            // again.
            _videoOn = false;
            _since.Remove(AutoDirectState.Video);
        }

        bool show = Held(AutoDirectState.Show, g.HandRaised, s.ShowEnterSeconds, now);
        // An unknown facing (null) never counts as looking away, and neither does silence.
        bool reading = Held(AutoDirectState.Reading, g.FacingCamera == false && g.Speaking, s.ReadingEnterSeconds, now);
        bool away = Held(AutoDirectState.Away, g.FaceVisible == false, s.AwayEnterSeconds, now);

        // A fresh cue restarts its hold; an expired one lapses.
        if (g.VoiceCue is { } cue) _cue = (cue, now + s.VoiceCueHoldSeconds);
        // With a hold of zero or less, a cue lapses on the same tick it arrives.
        if (_cue is { } c && now >= c.Until) _cue = null;

        // The order of the checks sets priority: Show beats Video, Video beats Demo, and so on
        // down to Talking.
        var desired =
            show ? AutoDirectState.Show :
            video ? AutoDirectState.Video :
            demoActive ? AutoDirectState.Demo :
            g.SlidesFront ? AutoDirectState.Slides :
            reading ? AutoDirectState.Reading :
            away ? AutoDirectState.Away :
            AutoDirectState.Talking;

        // A cue stands against the local reads, but never against a live
        // hand, and against Video only when the cue ranks at least as high.
        if (_cue is { } held && !show &&
            (AutoDirectStateInfo.Priority(desired) < AutoDirectStateInfo.Priority(AutoDirectState.Video) ||
             AutoDirectStateInfo.Priority(held.State) >= AutoDirectStateInfo.Priority(desired)))
            desired = held.State;

        // Arriving at Demo by cue counts as activity, so it doesn't lapse at once.
        if (desired == AutoDirectState.Demo && State != AutoDirectState.Demo && !demoActive)
            _lastActivity = now;

        // A change inside MinimumSceneSeconds is dropped, not queued. The next Step works it out
        // again, while the hold clocks keep running.
        if (desired == State || now - _lastChange < s.MinimumSceneSeconds) return null;

        State = desired;
        _lastChange = now;
        // Travel from before the switch must not count toward entering Demo again.
        if (desired != AutoDirectState.Demo) _samples.Clear();
        return desired;
    }

    /// <summary>Commit a state from outside — e.g. the UI's initial scene.</summary>
    public void Reset(AutoDirectState state)
    {
        State = state;
        _samples.Clear();
        _since.Clear();
        // Negative infinity lets the first change pass the minimum scene length at once, and keeps
        // Demo from counting as recently active.
        _lastActivity = _lastChange = double.NegativeInfinity;
        _videoQuietSince = null;
        _videoOn = false;
        _cue = null;
    }

    /// <summary>First scene the speaker says aloud, for a live transcript.
    /// <paramref name="cues"/> is the vocabulary, phrase → scene name.</summary>
    public static AutoDirectState? CueIn(
        string text, IReadOnlyDictionary<string, string> cues,
        Dictionary<string, int> counts, ref int lastLength)
    {
        string heard = text.ToLowerInvariant();
        // A shorter transcript means a new text, and old counts would hide phrases said again.
        if (heard.Length < lastLength) counts.Clear(); // the text started over
        lastLength = heard.Length;

        AutoDirectState? cued = null;
        foreach (var (phrase, scene) in cues)
        {
            string spoken = phrase.ToLowerInvariant();
            // An empty phrase would match at every index, and the search would never advance.
            if (spoken.Length == 0 || AutoDirectStateInfo.Parse(scene) is not { } state) continue;

            // Occurrences, not length: the same phrase said again is a new
            // cue, while a longer rendering of one already counted is not.
            int occurrences = 0;
            // Matches don't overlap: "go" in "gogogo" counts 3, but "aa" in "aaa" counts 1.
            for (int i = heard.IndexOf(spoken, StringComparison.Ordinal);
                 i >= 0;
                 i = heard.IndexOf(spoken, i + spoken.Length, StringComparison.Ordinal))
                occurrences++;
            // When several phrases gain an occurrence in one call, the one enumerated last wins.
            if (occurrences > counts.GetValueOrDefault(spoken)) cued = state;
            counts[spoken] = occurrences;
        }
        return cued;
    }
}
