namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Which guest is on air, as soon as one of them starts talking for real
/// (Feature 72 — "as soon as someone starts talking").
///
/// A participant set, unlike a scheme, has no host: the lone non-anchor who talks is promoted,
/// and moves on when someone else does. <see cref="Featuring"/> is that decision, pure and
/// synchronous, fed by the audio tap Feature 61 already runs.
/// </summary>
/// <remarks>
/// It defers to the motion cut on purpose. On a participant set this class drives a
/// <see cref="SpeakerSwitchEngine"/>, and <see cref="SpeakerSwitchEngine.OnAir"/> is what the
/// motion cut reads when it cuts between two non-anchors — so while a guest holds the air the
/// anchor stays off it, with no new state wired in.
///
/// What it ignores is <see cref="GuestSpeechReport.IsOnAir"/>: the engine's own verdict about
/// the speaker already on air is a cut decision, not a fact, and counting it would let an
/// unbroken run be mistaken for sustained speech and hold the air the way the anchor does.
/// </remarks>
public sealed class GuestSpeakerFollower
{
    /// <summary>
    /// Guards _runs and _engine together, so a run and the engine's speaking flag for the same
    /// guest never disagree partway through a call.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Run> _runs = new();
    private readonly SpeakerSwitchEngine _engine = new();

    /// <param name="now">Seconds on the same clock as <paramref name="participants"/>'
    /// <see cref="GuestSpeechReport.SecondsSinceSpoke"/>.</param>
    public Guid? Featuring(
        IReadOnlyList<GuestSpeechReport> participants,
        double holdSeconds,
        double startSustainSeconds,
        double now
    )
    {
        lock (_gate)
        {
            // A negative hold cannot hold anything.
            double hold = Math.Max(0, holdSeconds);
            // Duplicate ids in one report collapse here, so presence is per guest rather than per
            // entry.
            var present = participants.Select(p => p.Id).ToHashSet();

            // Someone who has left the set forgets the speech they made while they were here.
            foreach (var id in _runs.Keys.Where(k => !present.Contains(k)).ToList())
            {
                _runs.Remove(id);
                // Without this, the engine would keep a departed guest flagged as speaking and
                // could go on returning them.
                _engine.SetSpeaking(false, id);
            }

            // A set with no guests lets the anchor take the air, exactly as today.
            bool anyone = false;

            // Anchors get no run and no SetSpeaking call from this class.
            foreach (var p in participants.Where(p => !p.IsAnchor))
            {
                bool onAir = false;

                if (!double.IsFinite(p.SecondsSinceSpoke))
                {
                    // Never spoken, or too long ago for us to know. Not even a run to break.
                    _runs.Remove(p.Id);
                }
                else
                {
                    // That speech began this long ago, but the tap only reports the most recent
                    // burst, so that is what we file the run against.
                    double startedAt = now - p.SecondsSinceSpoke;

                    // The run continues only if this burst began within hold of the last one. With
                    // hold 2 and run.Last 10, a burst at 11.5 extends the run, but one at 12.5
                    // starts a new run.
                    if (_runs.TryGetValue(p.Id, out var run) && startedAt - run.Last <= hold)
                    {
                        // More speech the same way round, or the tap confirming what we knew.
                        // It says *when it was last heard*, not *when the run began* — a quieter
                        // reading is the same speech seen later, and extending the run to it
                        // would buy a guest several free seconds of air.
                        if (startedAt > run.Last)
                        {
                            run.Last = startedAt;
                        }
                    }
                    else
                    {
                        // The last reading belonged to a run whose gap opened before it was
                        // ever heard, so this is somebody new talking.
                        _runs[p.Id] = new Run { Start = startedAt, Last = startedAt };
                    }

                    // Re-read because the else branch stored a fresh Run that the out variable
                    // does not point to.
                    run = _runs[p.Id];

                    // Silent too long means gone, not a pause. Checked here rather than trusted
                    // to the tap's confidence so a guest who falls silent lets the air go without
                    // waiting for someone else to start talking, and — this is the whole point —
                    // so that tuning the tap's threshold for the anchor cannot decide, behind the
                    // operator's back, what long enough to take the air means.
                    bool constant = now - run.Last <= hold;

                    // And not while what sounds like their speech is still ramping up: a clap,
                    // a chair, a door. Several seconds of one run is what a voice is.
                    onAir = constant && run.Last - run.Start >= startSustainSeconds;
                }

                // Called for every non-anchor on every call, including false, so a guest who stops
                // talking drops out of the engine too.
                _engine.SetSpeaking(onAir, p.Id);

                if (onAir)
                {
                    anyone = true;
                }
            }

            // Nobody on air keeps the anchor there rather than leaving the set pointed at
            // somebody who has just stopped talking.
            if (anyone && _engine.OnAir is { } featured && present.Contains(featured))
            {
                // Returns the engine's pick only when some guest qualified on this call and that
                // pick is still in the set.
                return featured;
            }

            return null;
        }
    }

    /// <summary>
    /// A class, not a struct, so setting run.Last through TryGetValue changes the stored entry
    /// rather than a copy.
    /// </summary>
    private sealed class Run
    {
        public double Start;
        public double Last;
    }
}
