using System.Runtime.InteropServices;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.AutoSwitcher;
public sealed class AutoFrameService : IDisposable
{
    private readonly ITimerFactory _timers;
    private readonly Func<Action, Task> _runInBackground;

    public AutoFrameService(ITimerFactory timers, Func<Action, Task>? runInBackground = null)
    {
        _timers = timers;
        // Without a runner, work goes to the thread pool. RunPass ignores the returned task.
        _runInBackground = runInBackground ?? (work => Task.Run(work));
    }

    public Func<AppSettings>? Settings { get; set; }
    public Func<IVisionAnalyzer>? Vision { get; set; }

    public Func<Guid, IVideoFrame?>? FrameOf { get; set; }
    public Func<bool>? IsAllowed { get; set; }

    public event Action<Guid>? FramingChanged;
    public event Action<Exception>? PassFailed;

    private IAppTimer? _timer;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, RectD> _framing = new();
    private readonly Dictionary<Guid, List<RectD>> _followedPairs = new();
    private readonly HashSet<Guid> _inFlight = new();
    private readonly Dictionary<Guid, int> _generation = new();

    public bool IsRunning => _timer?.IsRunning == true;
    private double SampleSeconds =>
        FrameIntelligenceSampling.Clamp(Settings?.Invoke().FrameIntelligenceSampleSeconds ?? FrameIntelligenceSampling.DefaultSeconds);
    private bool IsEnabled(Guid id) => Settings?.Invoke().AutoFrameEnabledSources.Contains(id) == true;

    public void Refresh()
    {
        // A null Settings counts as nothing enabled, since null > 0 is false.
        bool any = Settings?.Invoke().AutoFrameEnabledSources.Count > 0;
        if (any && !IsRunning)
        {
            ScheduleNext();
        }
        else if (!any && _timer is not null)
        {
            _timer.Stop();
            // Dropping the stored state means a source enabled later starts from a fresh crop and
            // a fresh pair.
            lock (_gate)
            {
                _framing.Clear();
                _followedPairs.Clear();
            }
        }
    }

    // One-shot timer rescheduled after each pass: a top-up tick never stacks.
    private void ScheduleNext()
    {
        // The timer is created only once. The finally block reschedules even when a pass throws,
        // and it stops rescheduling once no source is enabled.
        _timer ??= _timers.Create(() =>
        {
            try { RunPass(); }
            finally
            {
                if (Settings?.Invoke().AutoFrameEnabledSources.Count > 0)
                {
                    ScheduleNext();
                }
            }
        });
        // The interval is re-read on every start, so a changed sampling setting applies from the
        // next tick.
        _timer.Start(TimeSpan.FromSeconds(SampleSeconds));
    }

    /// <summary>
    /// Stored crops are hidden for sources no longer enabled.
    /// </summary>
    public RectD? SuggestedCrop(Guid id) =>
        IsEnabled(id) && TryGet(id) is RectD r ? r : null;

    private RectD? TryGet(Guid id)
    {
        lock (_gate)
        {
            return _framing.TryGetValue(id, out var r) ? r : null;
        }
    }

    public void Forget(Guid id)
    {
        lock (_gate)
        {
            _framing.Remove(id);
            _followedPairs.Remove(id);
            // Bumping the generation makes any analysis already running for this source drop its
            // result at the generation check, so a forgotten source is not written back by a late
            // pass.
            _generation[id] = _generation.GetValueOrDefault(id) + 1;
        }
    }

    public void RunPass()
    {
        var s = Settings?.Invoke();
        if (s is null)
        {
            return;
        }
        // Only an explicit false blocks a pass. A missing IsAllowed allows it.
        if (IsAllowed?.Invoke() == false)
        {
            return;
        }
        var vision = Vision?.Invoke();
        if (vision is null)
        {
            return;
        }
        // The interval is read once so every source in this pass converts per-second speeds with
        // the same value.
        double interval = SampleSeconds;

        // The list is copied before the loop, so the enabled set can change during it.
        foreach (var id in s.AutoFrameEnabledSources.ToList())
        {
            var frame = FrameOf?.Invoke(id);
            if (frame is null)
            {
                continue;
            }
            // A source with no chosen subject frames people.
            var subject = s.AutoFrameSubjects.TryGetValue(id, out var sub) ? sub : AutoFrameSubject.People;
            int generation;
            RectD? previous;
            List<RectD> previousPair;
            lock (_gate)
            {
                // A source whose previous analysis has not finished is skipped this pass rather
                // than queued, so at most one analysis per source runs at a time.
                if (!_inFlight.Add(id))
                {
                    continue;
                }
                generation = _generation.GetValueOrDefault(id);
                previous = _framing.TryGetValue(id, out var r) ? r : null;
                // An empty list makes FollowedPair start over from the two largest boxes.
                previousPair = _followedPairs.TryGetValue(id, out var pair) ? pair : new List<RectD>();
            }
            // Exceptions from the analysis go to PassFailed and never reach the timer. The
            // in-flight mark is always cleared, even on failure.
            _ = _runInBackground(() =>
            {
                try
                {
                    Analyze(id, generation, frame, subject, previous, previousPair, vision, s, interval);
                }
                catch (Exception ex) { PassFailed?.Invoke(ex); }
                finally { lock (_gate) { _inFlight.Remove(id); } }
            });
        }
    }

    private void Analyze(Guid id, int generation, IVideoFrame frame, AutoFrameSubject subject,
        RectD? previous, List<RectD> previousPair, IVisionAnalyzer vision, AppSettings s, double interval)
    {
        var copy = frame.ReadCpuCopy();
        // A missing or empty frame skips the source and leaves its crop as it was.
        if (copy is not { Width: > 0, Height: > 0 } shot)
        {
            return;
        }
        // Detached copy, released at pass end.
        shot = shot with { Data = shot.Data.ToArray() };
        // Other subjects detect nothing here, so their crop stays wherever it was.
        var detected = subject switch
        {
            AutoFrameSubject.People or AutoFrameSubject.TwoPeople => vision.DetectPersons(shot),
            AutoFrameSubject.CatsAndDogs => vision.DetectAnimals(shot),
            _ => Array.Empty<RectD>(),
        };
        // The pair the group zoom reads this pass; stored only on a current generation.
        var followed = subject == AutoFrameSubject.TwoPeople
            ? AutoFramingEngine.FollowedPair(detected, previousPair) : null;
        var rect = AutoFramingEngine.NextFor(subject, detected, previous, new SizeD(shot.Width, shot.Height), s,
            interval, followed);

        bool changed;
        lock (_gate)
        {
            // A Forget since this pass started changed the generation; the result belongs to state
            // that no longer exists, so neither the pair nor the crop is stored.
            if (_generation.GetValueOrDefault(id) != generation)
            {
                return;
            }
            if (followed is not null)
            {
                _followedPairs[id] = followed;
            }
            // A null rect leaves the stored crop untouched and raises no change.
            changed = rect is RectD r && (!_framing.TryGetValue(id, out var old) || old != r);
            if (rect is RectD v)
            {
                _framing[id] = v;
            }
        }
        if (changed)
        {
            // Raised after leaving the lock, so handlers never run while _gate is held.
            FramingChanged?.Invoke(id);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
public static class AutoFrameResponsivenessInfo
{
    public static string DisplayName(this AutoFrameResponsiveness r) => r switch
    {
        AutoFrameResponsiveness.Normal => "Normal",
        AutoFrameResponsiveness.Responsive => "Responsive",
        _ => "Lazy",
    };

    /// <summary>Edge delta (output fractions) below which the rectangle holds still — ignoring it is what keeps a lazy crop from jittering.</summary>
    public static double Deadband(this AutoFrameResponsiveness r) => r switch
    {
        AutoFrameResponsiveness.Normal => 0.04,
        AutoFrameResponsiveness.Responsive => 0.0,
        _ => 0.08,
    };

    /// <summary>Largest shift of any edge per pass, as a fraction of output size (0 cuts instantly).</summary>
    public static double MaxStepFraction(this AutoFrameResponsiveness r) => r switch
    {
        AutoFrameResponsiveness.Normal => 0.08,
        AutoFrameResponsiveness.Responsive => 0.15,
        _ => 0.04,
    };
}
public static class AutoFrameSubjectInfo
{
    public static string DisplayName(this AutoFrameSubject s) => s switch
    {
        AutoFrameSubject.People => "People",
        AutoFrameSubject.TwoPeople => "Two People (e.g. fencers)",
        AutoFrameSubject.CatsAndDogs => "Cats and Dogs",
        _ => "An Object I Choose (e.g. a ball)",
    };
}
public readonly record struct AutoGroupTrackingSpeeds(double ZoomInPerSecond, double ZoomOutPerSecond)
{
    public const double DefaultZoomInPerSecond = 0.15;
    public const double DefaultZoomOutPerSecond = 0.60;
    public const double RangeLower = 0.05;
    public const double RangeUpper = 2.0;

    public static double Clamp(double v) => Math.Min(RangeUpper, Math.Max(RangeLower, v));
}
/// <summary>The Frame Intelligence sample-interval contract: one value, from Settings, for both the sampler and the freshness bound.</summary>
public static class FrameIntelligenceSampling
{
    public const double MinimumSeconds = 0.25;
    public const double MaximumSeconds = 15.0;
    public const double DefaultSeconds = 2.0;
    public const double StepSeconds = 0.25;
    /// <summary>A suggested crop older than this many intervals is not rendered.</summary>
    public const double StaleMultiplier = 4.0;

    /// <summary>
    /// Example: 0.1 becomes 0.25 and 20 becomes 15.
    /// </summary>
    public static double Clamp(double seconds) =>
        Math.Min(MaximumSeconds, Math.Max(MinimumSeconds, seconds));

    /// <summary>Whether a suggestion measured `age` seconds ago has outlived the stale bound and must not be rendered.</summary>
    public static bool IsStale(double age, double interval) =>
        age > Clamp(interval) * StaleMultiplier;
}
/// <summary>
/// Auto Frame: turning where the subject is into a crop. Everything here is static and stateless
/// so the rectangle can be worked out off a worker thread while the compositor keeps rendering frames.
/// </summary>
public static class AutoFramingEngine
{
    /// <summary>Fraction of the frame left around the subject the crop follows. Proportional padding (not zoom-follow) keeps a walk-in from immediately hitting the wall.</summary>
    public const double DefaultPadding = 0.35;
    /// <summary>The smallest rectangle holding both boxes.</summary>
    private static RectD Union(RectD a, RectD b)
    {
        double left = Math.Min(a.MinX, b.MinX), top = Math.Min(a.MinY, b.MinY);
        double right = Math.Max(a.MaxX, b.MaxX), bottom = Math.Max(a.MaxY, b.MaxY);
        return new RectD(left, top, right - left, bottom - top);
    }

    /// <summary>One rectangle covering every detected subject, or null when nothing is there.</summary>
    public static RectD? UnionRect(IReadOnlyList<RectD> rects)
    {
        // Null means "keep the previous crop" to both framing paths.
        if (rects.Count == 0)
        {
            return null;
        }
        var union = rects[0];
        for (int i = 1; i < rects.Count; i++)
        {
            union = Union(union, rects[i]);
        }
        return union;
    }

    /// <summary>
    /// The same two people as the last pass, as far as anything here can tell. Without this
    /// the union box jumps whenever the detector hands the two slots the boxes in a different
    /// order, snapping the crop between the two pairings in the room.
    /// </summary>
    public static List<RectD> FollowedPair(IReadOnlyList<RectD> detected, IReadOnlyList<RectD> previous)
    {
        if (previous.Count != 2)
        {
            // Without an exact pair from last pass, the two largest boxes by area are taken. Fewer
            // than two detections give a shorter list.
            return detected.OrderByDescending(r => r.Width * r.Height).Take(2).ToList();
        }
        double Dist(RectD a, RectD b) =>
            Math.Sqrt((a.MidX - b.MidX) * (a.MidX - b.MidX) + (a.MidY - b.MidY) * (a.MidY - b.MidY));
        switch (detected.Count)
        {
            // With no detection, both slots keep their last positions, so the group crop holds.
            case 0: return previous.ToList();
            case 1:
                // One person's visible: they take the slot they are nearest to, and the other
                // slot holds its last position.
                var only = detected[0];
                // Ties go to the first slot.
                return Dist(previous[0], only) <= Dist(previous[1], only)
                    ? new List<RectD> { only, previous[1] }
                    : new List<RectD> { previous[0], only };
            default:
                // Both slots take their best detection, one each, choosing the assignment
                // with the least total movement from the last pass.
                (int, int) best = (0, 1);
                double bestCost = double.PositiveInfinity;
                for (int i = 0; i < detected.Count; i++)
                    for (int j = 0; j < detected.Count; j++)
                    {
                        if (j == i) continue;
                        double cost = Dist(previous[0], detected[i]) + Dist(previous[1], detected[j]);
                        if (cost < bestCost) { bestCost = cost; best = (i, j); }
                    }
                return new List<RectD> { detected[best.Item1], detected[best.Item2] };
        }
    }

    /// <summary>
    /// Normalized source space is squashed on a non-square source, so the target aspect has
    /// to be expressed in that space rather than as output width over height.
    /// </summary>
    public static double NormalizedAspect(double target, SizeD sourceSize)
    {
        if (sourceSize.Width <= 0 || sourceSize.Height <= 0 || target <= 0)
        {
            return target;
        }
        // Example: a 1440×1080 source gives (16/9) / (4/3) = 4/3, while a 1920×1080 source gives
        // 1.0.
        return target / (sourceSize.Width / sourceSize.Height);
    }

    /// <summary>The biggest crop a zoom limit allows: a square fraction of the source, expressed as a target size.</summary>
    public static SizeD ZoomLimitSize(double fraction)
    {
        // FramingRect uses this as a floor. A crop is scaled up until both sides reach f, for
        // example 0.5 × 0.5.
        double f = Math.Min(1.0, Math.Max(0.1, fraction));
        return new SizeD(f, f);
    }

    /// <summary>
    /// The smallest rectangle holding `subject` grown by `paddingFraction`, expanded to
    /// exactly `targetAspect`, and shifted back inside the 0..1 frame. Expansion is to
    /// aspect, not cropped to it, so nothing padded away stays visible out the other side.
    /// </summary>
    public static RectD FramingRect(RectD subject, double targetAspect, double paddingFraction, SizeD minimumSize = default)
    {
        if (subject.Width <= 0 || subject.Height <= 0 || targetAspect <= 0)
        {
            return new RectD(0, 0, 1, 1);
        }
        double cx = subject.MidX, cy = subject.MidY;
        // Padding is added on both sides. At 0.35, a subject 0.2 wide becomes 0.2 × 1.7 = 0.34.
        double w = subject.Width * (1 + 2 * paddingFraction);
        double h = subject.Height * (1 + 2 * paddingFraction);
        double width, height;
        if (w / h < targetAspect)
        {
            // Too tall relative to the target: widen to the aspect.
            height = h;
            width = height * targetAspect;
        }
        else
        {
            width = w;
            height = width / targetAspect;
        }
        if (minimumSize.Width > 0 && minimumSize.Height > 0 && (width < minimumSize.Width || height < minimumSize.Height))
        {
            // The zoom limit wins over the padding: a crop that would dip below it is grown back out.
            double scale = Math.Max(minimumSize.Width / width, minimumSize.Height / height);
            width *= scale;
            height *= scale;
        }
        // Fitting the frame runs after the zoom-limit growth, so it wins whenever the two
        // conflict.
        if (width > 1 || height > 1)
        {
            // A rectangle larger than the frame is scaled down to fit, keeping its aspect.
            double shrink = Math.Min(1 / width, 1 / height);
            width *= shrink;
            height *= shrink;
        }
        double x = cx - width / 2;
        double y = cy - height / 2;
        // Shift back inside the frame.
        if (x < 0) x = 0;
        if (y < 0) y = 0;
        if (x + width > 1) x = 1 - width;
        if (y + height > 1) y = 1 - height;
        // Width and height are at most 1 by now, so this keeps x and y within 0..1 - size.
        x = Math.Max(0, Math.Min(1 - width, x));
        y = Math.Max(0, Math.Min(1 - height, y));
        return new RectD(x, y, width, height);
    }

    /// <summary>
    /// `previous` moving toward `target`, with no component moving more than
    /// `maxStepFraction`. The bound applies to position and size separately, each
    /// of x, y, width and height capped on its own.
    /// </summary>
    public static RectD Smoothed(RectD? previous, RectD target, double maxStepFraction)
    {
        if (previous is not RectD from)
        {
            return target;
        }
        double Step(double a, double b, double max)
        {
            double d = b - a;
            // X and width are capped separately, so a right edge (X + width) can move up to twice
            // the cap. At Normal, 0.08 + 0.08 = 0.16 per pass.
            return Math.Abs(d) <= max ? b : a + (d > 0 ? max : -max);
        }
        return new RectD(
            Step(from.X, target.X, maxStepFraction),
            Step(from.Y, target.Y, maxStepFraction),
            Step(from.Width, target.Width, maxStepFraction),
            Step(from.Height, target.Height, maxStepFraction));
    }

    /// <summary>
    /// The crop rectangle for the next frame, or null to keep whatever crop is already in
    /// place when nothing was detected, so the crop settles where the subject last was
    /// instead of snapping back to wide the moment detection drops a sample.
    /// </summary>
    public static RectD? NextFramingRect(IReadOnlyList<RectD> detected, RectD? previous,
        double targetAspect, double paddingFraction, double maxStepFraction,
        SizeD minimumSize = default, double deadband = 0)
    {
        if (UnionRect(detected) is not RectD subject)
        {
            return previous;
        }
        var target = FramingRect(subject, targetAspect, paddingFraction, minimumSize);
        // Subject not moved far enough to be worth moving for — hold still.
        if (previous is RectD last && MaxEdgeDelta(last, target) < deadband)
        {
            return previous;
        }
        return Smoothed(previous, target, maxStepFraction);
    }

    /// <summary>
    /// Like <see cref="NextFramingRect"/>, but each edge moves on its own. A group's
    /// bounding box grows and shrinks from both ends at once, so squaring it into one
    /// rectangle the usual way makes the far side visibly drift on every step.
    /// </summary>
    public static RectD? NextGroupFramingRect(IReadOnlyList<RectD> detected, RectD? previous,
        double targetAspect, double paddingFraction, double zoomInStep, double zoomOutStep,
        SizeD minimumSize = default)
    {
        double Edge(double from, double to, bool opensWhenIncreasing)
        {
            double delta = to - from;
            // An edge moving outward (left or top decreasing, right or bottom increasing) uses the
            // zoom-out step, and one moving inward uses the zoom-in step. With the defaults and a
            // 2 s interval that is 1.2 out and 0.3 in per pass, so the crop widens at once and
            // tightens slowly.
            double step = (delta > 0) == opensWhenIncreasing ? zoomOutStep : zoomInStep;
            return Math.Abs(delta) <= step ? to : from + (delta > 0 ? step : -step);
        }
        if (UnionRect(detected) is not RectD union)
        {
            return previous;
        }
        var target = FramingRect(union, targetAspect, paddingFraction, minimumSize);
        if (previous is not RectD last)
        {
            // The first crop for a source cuts straight to the target with no stepping.
            return target;
        }
        double left = Edge(last.MinX, target.MinX, false);
        double right = Edge(last.MaxX, target.MaxX, true);
        double top = Edge(last.MinY, target.MinY, false);
        double bottom = Edge(last.MaxY, target.MaxY, true);
        // Moving edges independently breaks the aspect, so FramingRect is run again with no
        // padding to restore it and fit the frame; this can shift the edges again. A non-positive
        // width or height here returns the full frame.
        return FramingRect(new RectD(left, top, right - left, bottom - top), targetAspect, 0, minimumSize);
    }

    /// <summary>The movement that decides whether to move at all: the largest absolute edge delta, edge to edge.</summary>
    public static double MaxEdgeDelta(RectD a, RectD b) =>
        Math.Max(Math.Max(Math.Abs(a.MinX - b.MinX), Math.Abs(a.MinY - b.MinY)),
            Math.Max(Math.Abs(a.MaxX - b.MaxX), Math.Abs(a.MaxY - b.MaxY)));

    /// <summary>
    /// One pass's crop decision under one subject. An unknown subject enum is a
    /// settings-file deserialization outcome — it must degrade to People, not throw.
    /// </summary>
    public static RectD? NextFor(AutoFrameSubject subject, IReadOnlyList<RectD> detected,
        RectD? previous, SizeD sourceSize, AppSettings s, double interval,
        IReadOnlyList<RectD>? followedPair = null)
    {
        // The output is always 16:9, expressed in normalized source space.
        double aspect = NormalizedAspect(16.0 / 9.0, sourceSize);
        var zoomLimit = ZoomLimitSize(Math.Min(1, Math.Max(0.1, s.AutoFrameZoomLimit)));
        if (subject == AutoFrameSubject.TwoPeople)
        {
            // Analyze always supplies the pair for TwoPeople. Detections are the fallback for
            // other callers.
            return NextGroupFramingRect(followedPair ?? detected, previous,
                aspect,
                DefaultPadding,
                AutoGroupTrackingSpeeds.Clamp(s.AutoGroupTrackingZoomInPerSecond) * interval,
                AutoGroupTrackingSpeeds.Clamp(s.AutoGroupTrackingZoomOutPerSecond) * interval,
                zoomLimit);
        }
        // Every subject other than TwoPeople, including unknown values, uses the single-rectangle
        // path.
        return NextFramingRect(detected, previous, aspect,
            DefaultPadding,
            AutoFrameResponsivenessInfo.MaxStepFraction(s.AutoFrameResponsiveness),
            zoomLimit,
            AutoFrameResponsivenessInfo.Deadband(s.AutoFrameResponsiveness));
    }
}
