namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>
/// Combines the two evidences of where the play is.
/// </summary>
/// <remarks>
/// Players say where the crowd of action is; the ball says where inside that the
/// action concentrates. Either alone is unreliable — the ball on its own leaves the
/// camera chasing one small, noisy bright point, and people on their own ignore the
/// place the play is heading. Together they are interpreted the way a cameraman does:
/// the ball is the subject, the players set the frame around it.
///
/// The target is deliberately a blend rather than a winner-take-all choice. With the
/// ball set slightly against the people around it, the camera centres the action while
/// keeping the ball in frame, and it is still pulled towards the ball when the ball
/// leaves for depth where the players cannot see it.
/// </remarks>
public sealed class PlayFollower
{
    public PlayEstimate Estimate { get; private set; } = Initial;
    public double Aspect
    {
        get { return _aspect; }
        // The floor keeps the division in Distance finite and positive.
        set { _aspect = Math.Max(0.1, value); }
    }

    // Ball: lower BallBeta → it trusts the estimated velocity more and corrects less,
    // which is what makes it predictive.
    public double BallAlpha { get; set; } = 0.6;
    public double BallBeta { get; set; } = 0.25;

    public double PlayerVelocitySmoothing { get; set; } = 0.4;

    public double SpanSmoothing { get; set; } = 0.25;

    public double PlayerGate { get; set; } = 0.08;
    public double ClusterWidth { get; set; } = 0.35;
    public double RestingWeight { get; set; } = 0.05;
    public double MovingSpeedFloor { get; set; } = 0.05;
    public double MovingShare { get; set; } = 0.35;
    public int MotionReferenceTracks { get; set; } = 8;

    private double _aspect;
    private BallTrack? _ball;
    private BallTrack? _candidate;
    private List<PlayerTrack> _players = new();
    private double? _smoothedSpan;
    private double? _lastTime;

    /// <summary>
    /// The starting estimate is Searching at the frame centre with zero span.
    /// </summary>
    private static readonly PlayEstimate Initial =
        new(PlayState.Searching, new CourtPoint(0.5, 0.5), 0, null);

    public PlayFollower(double frameAspect)
    {
        _aspect = Math.Max(0.1, frameAspect);
    }

    /// <summary>Forget everything, for instance when the camera changes.</summary>
    public void Reset()
    {
        _ball = null;
        _candidate = null;
        _players = new List<PlayerTrack>();
        _smoothedSpan = null;
        _lastTime = null;
        Estimate = Initial;
    }

    private double Distance(CourtPoint a, CourtPoint b)
    {
        double dx = a.X - b.X;
        // Vertical differences are divided by the aspect, so with an aspect of 1.78 a dy of 0.178
        // weighs the same as a dx of 0.1.
        double dy = (a.Y - b.Y) / _aspect;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <param name="time">The frame's own clock, in seconds.</param>
    public PlayEstimate Update(IReadOnlyList<CourtDetection> detections, double time,
        double latency, CourtTrackingSettings settings)
    {
        // dt is 0 on the first frame and when the clock goes backwards.
        double dt = _lastTime.HasValue ? Math.Max(0, time - _lastTime.Value) : 0;
        _lastTime = time;

        var balls = detections.Where(d => d.Kind == CourtDetectionKind.Ball).ToList();
        var people = detections.Where(d => d.Kind == CourtDetectionKind.Person).ToList();

        UpdateBall(balls, time, settings);
        UpdatePlayers(people, time, dt, settings);

        Estimate = MakeEstimate(time, latency, settings);
        return Estimate;
    }

    // ---------------------------------------------------------------------------------
    // Ball: constant-velocity prediction, gated, with one-frame outliers rejected.
    // ---------------------------------------------------------------------------------

    private static double Gate(BallTrack track, double time, CourtTrackingSettings s)
    {
        // The factor grows from 1 to 2 as the ball goes unseen, and doubles at BallMemorySeconds.
        // With a 1 s memory and 0.5 s unseen, the gate is 1.5 × BallGate.
        double factor = 1 + Math.Min(1, Math.Max(0, time - track.LastSeen) /
            Math.Max(0.01, s.BallMemorySeconds));
        return s.BallGate * factor;
    }

    /// <summary>Where the track is expected now — but only as far ahead as the gate allows.</summary>
    private CourtPoint Predicted(BallTrack track, double time, double limit)
    {
        double gap = Math.Max(0, time - track.LastSeen);
        double dx = track.Velocity.X * gap;
        double dy = track.Velocity.Y * gap;
        double distance = Math.Sqrt(dx * dx + (dy / _aspect) * (dy / _aspect));
        // The extrapolation is capped at the gate radius so a wild velocity cannot carry the guess
        // out of reach. Velocity 2/s over a 0.5 s gap with limit 0.2 gives a step of 1, which is
        // scaled down to 0.2.
        if (distance > limit)
        {
            dx *= limit / distance;
            dy *= limit / distance;
        }
        return new CourtPoint(track.Position.X + dx, track.Position.Y + dy);
    }

    private void UpdateBall(List<CourtDetection> balls, double time, CourtTrackingSettings s)
    {
        double memory = Math.Max(0.01, s.BallMemorySeconds);

        if (_ball is { } current && time - current.LastSeen > memory)
        {
            _ball = null;
        }
        if (_candidate is { } pending && time - pending.LastSeen > memory)
        {
            _candidate = null;
        }

        if (balls.Count == 0)
        {
            // Nothing seen: keep predicting silently until the track expires. The
            // estimate falls back on the players in the meantime.
            return;
        }

        // BallTrack is a struct, so track is a copy; the changes below reach the follower only
        // through the assignment back to _ball.
        if (_ball is { } track)
        {
            double gate = Gate(track, time, s);
            var guess = Predicted(track, time, gate);

            var inGate = balls.Where(d => Distance(d.Center, guess) <= gate).ToList();
            if (inGate.Count > 0)
            {
                var detection = inGate.MinBy(d => Distance(d.Center, guess))!;
                // The floor avoids dividing by zero when two updates share a timestamp.
                double dt = Math.Max(0.001, time - track.LastSeen);
                double errorX = detection.Center.X - guess.X;
                double errorY = detection.Center.Y - guess.Y;

                // α·error on the position, β·error/dt on the velocity — and because the
                // correction is added back onto the predicted position, a fast ball
                // that the detector loses for a frame sails on along its arc instead
                // of the camera stopping dead with it.
                track.Position = new CourtPoint(guess.X + errorX * BallAlpha, guess.Y + errorY * BallAlpha);
                track.Velocity = new CourtPoint(track.Velocity.X + errorX * BallBeta / dt,
                    track.Velocity.Y + errorY * BallBeta / dt);
                track.LastSeen = time;
                track.Hits++;
                _ball = track;
                _candidate = null;
                return;
            }
            // Outside the gate: a glint, a flag, another sport on a television behind
            // the pitch. It must not end up steering the camera.
        }

        // Reached when there is no ball track, or when every detection fell outside the gate. In
        // that case the existing track is left untouched and keeps predicting.
        ConsiderCandidate(balls, time, s);
    }

    /// <summary>A detection nobody predicted — it becomes the ball only by repeating.</summary>
    private void ConsiderCandidate(List<CourtDetection> balls, double time, CourtTrackingSettings s)
    {
        // With 1 or less, a single detection becomes the ball at once.
        int needed = Math.Max(1, s.BallConfirmPasses);

        if (_candidate is { } pending)
        {
            double gate = Gate(pending, time, s);
            // Unlike the ball track, a candidate is matched around its last position, not a
            // prediction.
            var near = balls.Where(d => Distance(d.Center, pending.Position) <= gate).ToList();
            if (near.Count > 0)
            {
                var detection = near.MinBy(d => Distance(d.Center, pending.Position))!;
                double dt = Math.Max(0.001, time - pending.LastSeen);
                pending.Velocity = new CourtPoint((detection.Center.X - pending.Position.X) / dt,
                    (detection.Center.Y - pending.Position.Y) / dt);
                pending.Position = detection.Center;
                pending.LastSeen = time;
                pending.Hits++;

                if (pending.Hits >= needed)
                {
                    pending.Confirmed = true;
                    _ball = pending;
                    _candidate = null;
                }
                else
                {
                    _candidate = pending;
                }
                return;
            }
        }

        // balls is non-empty here because of the early return above. A candidate with no nearby
        // detection is replaced by the strongest detection.
        var strongest = balls.MaxBy(d => d.Score)!;
        var fresh = new BallTrack
        {
            Position = strongest.Center,
            LastSeen = time,
            Hits = 1
        };
        if (needed <= 1)
        {
            fresh.Confirmed = true;
            _ball = fresh;
        }
        else
        {
            _candidate = fresh;
        }
    }

    // ---------------------------------------------------------------------------------
    // Players: proximity association with a velocity, then clustering.
    // ---------------------------------------------------------------------------------

    private void UpdatePlayers(List<CourtDetection> detections, double time, double dt,
        CourtTrackingSettings s)
    {
        // Player tracks reuse the ball's memory length.
        double memory = Math.Max(0.01, s.BallMemorySeconds);
        var unmatched = Enumerable.Range(0, detections.Count).ToList();
        var updated = new List<PlayerTrack>();

        foreach (var existing in _players)
        {
            var player = existing;
            int? best = null;
            // Matching is greedy in track order: earlier tracks claim their nearest detection
            // first. The <= gives ties to the later index.
            double bestDistance = PlayerGate;
            foreach (int i in unmatched)
            {
                double distance = Distance(detections[i].Center, player.Center);
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }

            if (best is { } match)
            {
                // Removing the match ensures that one detection feeds at most one track.
                unmatched.Remove(match);
                var detection = detections[match];
                // Measured from LastSeen, so a track that reappears after a gap has its
                // displacement spread over the whole gap.
                double dt2 = Math.Max(0.001, time - player.LastSeen);
                double vx = (detection.Center.X - player.Center.X) / dt2;
                double vy = (detection.Center.Y - player.Center.Y) / dt2;
                // keep is the weight of the new sample. At 0.4 the velocity becomes 60 % old plus
                // 40 % new.
                double keep = PlayerVelocitySmoothing;
                player.Velocity = new CourtPoint(player.Velocity.X * (1 - keep) + vx * keep,
                    player.Velocity.Y * (1 - keep) + vy * keep);
                player.Center = detection.Center;
                player.Width = detection.Rect.Width;
                player.Height = detection.Rect.Height;
                player.LastSeen = time;
                updated.Add(player);
            }
            else if (time - player.LastSeen <= memory)
            {
                // Kept alive through a blink (a head-on face, a jersey blending into the
                // crowd) until the memory runs out.
                updated.Add(player);
            }
        }

        // New tracks start with zero velocity.
        foreach (int i in unmatched)
        {
            updated.Add(new PlayerTrack
            {
                Center = detections[i].Center,
                Width = detections[i].Rect.Width,
                Height = detections[i].Rect.Height,
                LastSeen = time
            });
        }

        _players = updated;
    }

    /// <summary>
    /// Each player with the speed left once the whole crowd's common motion is removed,
    /// so someone storming into shot stands apart from people following the play.
    /// </summary>
    private List<(CourtPoint center, double width, double height, double speed)> CompensatedPlayers()
    {
        double referenceX = 0, referenceY = 0;
        // The median crowd motion is removed only with enough tracks. Below that, raw speeds are
        // used. With an even count the upper middle value is taken, for example index 4 of 8.
        if (_players.Count >= MotionReferenceTracks)
        {
            var vx = _players.Select(p => p.Velocity.X).Order().ToArray();
            var vy = _players.Select(p => p.Velocity.Y).Order().ToArray();
            referenceX = vx[vx.Length / 2];
            referenceY = vy[vy.Length / 2];
        }

        return _players.Select(p =>
        {
            double dx = p.Velocity.X - referenceX;
            double dy = (p.Velocity.Y - referenceY) / _aspect;
            return (p.Center, p.Width, p.Height, Math.Sqrt(dx * dx + dy * dy));
        }).ToList();
    }

    // ---------------------------------------------------------------------------------
    // Combining the two.
    // ---------------------------------------------------------------------------------

    private PlayEstimate MakeEstimate(double time, double latency, CourtTrackingSettings s)
    {
        var crowd = CompensatedPlayers();
        double memory = Math.Max(0.01, s.BallMemorySeconds);

        if (_ball is { } ball && ball.Confirmed && time - ball.LastSeen <= memory)
        {
            var pos = Predicted(ball, time, Gate(ball, time, s));

            var near = crowd.Where(p => Distance(p.center, pos) <= s.NearBallRadius).ToList();

            var target = pos;
            // The span starts as a point at the ball. With nobody near, it is 0 and Smooth raises
            // it to MinPlaySpan.
            double spanLeft = pos.X, spanRight = pos.X;
            if (near.Count > 0)
            {
                double cx = near.Sum(p => p.center.X) / near.Count;
                double cy = near.Sum(p => p.center.Y) / near.Count;
                // With BallWeight 0.6, a ball at 0.5 and a near-crowd mean at 0.7 give a target of
                // 0.58.
                double ballWeight = Math.Min(1, Math.Max(0, s.BallWeight));
                target = new CourtPoint(pos.X * ballWeight + cx * (1 - ballWeight),
                    pos.Y * ballWeight + cy * (1 - ballWeight));
                foreach (var p in near)
                {
                    spanLeft = Math.Min(spanLeft, p.center.X - p.width / 2);
                    spanRight = Math.Max(spanRight, p.center.X + p.width / 2);
                }
            }

            // The lead is horizontal velocity times latency, clamped to ±MaxLeadFraction. For
            // example, 0.3/s × 0.2 s gives 0.06. Only X is led and clamped to [0, 1].
            double lead = Math.Min(s.MaxLeadFraction, Math.Max(-s.MaxLeadFraction,
                ball.Velocity.X * latency));
            target = target with { X = Math.Min(1, Math.Max(0, target.X + lead)) };

            return new PlayEstimate(PlayState.Ball, target, Smooth(spanRight - spanLeft, s), pos);
        }

        // With neither ball nor players, the last target and span are held. Smoothing restarts so
        // the next span is not blended with a stale one.
        if (crowd.Count == 0)
        {
            _smoothedSpan = null;
            return new PlayEstimate(PlayState.Searching, Estimate.Target, Estimate.Span, null);
        }

        // Each player weighs by speed, plus a small resting weight so that players
        // standing still still count.
        var weights = crowd.Select(p => p.speed + RestingWeight).ToArray();

        // This is a sliding window over players sorted by X that finds the strip at most
        // ClusterWidth wide with the largest total weight. Strict > keeps the leftmost window on
        // ties.
        var order = Enumerable.Range(0, crowd.Count)
            .OrderBy(i => crowd[i].center.X).ToArray();

        // Starting below zero means the first player always opens a window when RestingWeight is
        // non-negative, so indices is not empty afterwards.
        double best = -1;
        List<int> indices = new();
        int start = 0;
        double running = 0;
        for (int i = 0; i < order.Length; i++)
        {
            running += weights[order[i]];
            while (crowd[order[i]].center.X - crowd[order[start]].center.X > ClusterWidth)
            {
                running -= weights[order[start]];
                start++;
            }
            if (running > best)
            {
                best = running;
                indices = order[start..(i + 1)].ToList();
            }
        }

        // The fastest player always passes its own threshold. With fastest 0.2 and MovingShare
        // 0.35, players slower than 0.07 are dropped.
        double fastest = indices.Max(i => crowd[i].speed);
        if (fastest > MovingSpeedFloor)
        {
            indices = indices.Where(i => crowd[i].speed >= fastest * MovingShare).ToList();
        }

        double totalWeight = indices.Sum(i => weights[i]);
        double targetX = indices.Sum(i => crowd[i].center.X * weights[i]) / totalWeight;
        double targetY = indices.Sum(i => crowd[i].center.Y * weights[i]) / totalWeight;

        double left = indices.Min(i => crowd[i].center.X - crowd[i].width / 2);
        double right = indices.Max(i => crowd[i].center.X + crowd[i].width / 2);

        return new PlayEstimate(PlayState.Players, new CourtPoint(targetX, targetY),
            Smooth(right - left, s), null);
    }

    /// <summary>Smooths the span towards the wanted one, never below the minimum play span.</summary>
    private double Smooth(double span, CourtTrackingSettings s)
    {
        // The span never drops below MinPlaySpan. The first call takes the wanted span directly;
        // after that it moves a SpanSmoothing fraction of the way, for example from 0.4 towards
        // 0.6 at 0.25 it becomes 0.45.
        double wanted = Math.Max(s.MinPlaySpan, span);
        double current = _smoothedSpan ?? wanted;
        double smoothed = current + (wanted - current) * SpanSmoothing;
        _smoothedSpan = smoothed;
        return smoothed;
    }

    /// <summary>
    /// These are value types. Each is copied when read, and updates take effect only when stored
    /// back.
    /// </summary>
    private struct BallTrack
    {
        public CourtPoint Position;
        public CourtPoint Velocity;
        public double LastSeen;
        public int Hits;
        public bool Confirmed;
    }

    private struct PlayerTrack
    {
        public CourtPoint Center;
        public double Width;
        public double Height;
        public CourtPoint Velocity;
        public double LastSeen;
    }
}
