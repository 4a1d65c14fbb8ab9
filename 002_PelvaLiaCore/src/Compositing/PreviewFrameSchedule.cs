namespace PelvaLia.Core.Compositing;

/// <summary>
/// Owner-timer scheduling core for shared-clock preview frame sources. One shared driver clock
/// beats at the rate of the fastest registered source; each source's own clock is an interval
/// accumulator - a beat fires it only once its cadence has elapsed. A source registered via
/// <c>Add</c> starts waiting - it never catches up on time that passed before it registered, so a
/// late joiner cannot fire in a burst. Timer-agnostic: the host seam decides when <c>Tick</c> runs.
/// </summary>
public sealed class PreviewFrameSchedule
{
    /// <summary>Due-time slack: a source becomes due at 75% of its interval to absorb timer
    /// granularity.</summary>
    public const double JitterTolerance = 0.75;

    /// <summary>A gap this many intervals long counts as a stall and the source phase snaps to now.</summary>
    public const double StallSnapIntervals = 2.0;

    /// <summary>The driver rate never drops below this.</summary>
    public const double MinimumDriverRate = 1.0;

    private const double RatioEpsilon = 1e-6;

    private readonly SortedDictionary<int, Entry> _entries = new();
    private int _nextId;

    /// <summary>Registered sources keyed by id, in ascending id order.</summary>
    public IReadOnlyDictionary<int, Entry> Entries => _entries;

    /// <summary>When the driver last beat, or <see langword="null"/> before the first beat (or after
    /// the schedule empties).</summary>
    public double? LastTick { get; private set; }

    public bool IsEmpty => _entries.Count == 0;

    /// <summary>
    /// Registers a source with the given beat interval. A source whose interval matches an
    /// already registered one takes over that source's phase; otherwise the last driver beat, or
    /// the registration time, is the phase origin. Returns the id to pass to <see cref="Remove"/>.
    /// </summary>
    public int Add(double interval, double now)
    {
        var id = _nextId++;
        double? sharedPhase = null;
        foreach (var entry in _entries.Values)
        {
            // The first match in id order supplies the phase, so same-rate sources fire on the
            // same beat.
            if (SameInterval(entry.Interval, interval))
            {
                sharedPhase = entry.LastFire;
                break;
            }
        }
        // The phase origin prefers a same-rate source's last fire, then the last driver beat, then
        // now.
        _entries[id] = new Entry(interval, sharedPhase ?? LastTick ?? now);
        return id;
    }

    /// <summary>Deregisters a source; removing the last one empties the schedule.</summary>
    public void Remove(int id)
    {
        _entries.Remove(id);
        if (_entries.Count == 0)
        {
            // Drops the stale beat so the next source added anchors at its own registration time.
            LastTick = null;
        }
    }

    /// <summary>
    /// One driver beat at <paramref name="now"/>: advances the clock and returns the ids that came
    /// due, in ascending id order. A due source's phase advances additively; a source late by ≥ 2
    /// intervals (stalled tick, paused preview) re-anchors its phase at <paramref name="now"/>.
    /// </summary>
    public List<int> Tick(double now)
    {
        LastTick = now;
        var due = new List<int>();
        // The loop writes entries back, so it walks a copy of the keys.
        foreach (var id in _entries.Keys.ToList())
        {
            var entry = _entries[id];
            var delta = now - entry.LastFire;
            // Due at 75% of the interval: with a 40 ms interval, a beat 30 ms after the last fire
            // already fires it.
            if (delta < entry.Interval * JitterTolerance)
            {
                continue;
            }
            // Advancing by exactly one interval keeps the phase on its grid despite late beats.
            // Past two intervals it snaps to now instead of firing repeatedly. Example: interval
            // 10, last fire 0: a beat at 12 sets 10, then a beat at 35 sets 35.
            var lastFire = delta >= entry.Interval * StallSnapIntervals
                ? now
                : entry.LastFire + entry.Interval;
            _entries[id] = entry with { LastFire = lastFire };
            due.Add(id);
        }
        return due;
    }

    /// <summary>
    /// The rate the driver clock should run at: the fastest source's rate, raised to a multiple of
    /// it that every registered interval divides evenly, up to the display ceiling. Returns
    /// <see langword="null"/> when nothing is registered.
    /// </summary>
    /// <param name="displayMaximum">Ceiling for the driver rate. <see langword="null"/> means no
    /// display clock to bump to.</param>
    public double? DriverRate(double? displayMaximum)
    {
        if (_entries.Count == 0)
        {
            return null;
        }
        var finest = _entries.Values.Min(e => e.Interval);
        // A rate is even for an interval when interval × rate is whole within a relative epsilon,
        // or when the driver beats at least four times per interval.
        bool Even(double rate) => _entries.Values.All(entry =>
        {
            var product = entry.Interval * rate;
            return Math.Abs(product - Math.Round(product, MidpointRounding.AwayFromZero))
                   < RatioEpsilon * Math.Max(1, product)
                || 1.0 / product <= 0.25;
        });
        if (finest <= 0)
        {
            return null;
        }
        var rate = 1.0 / finest;
        var chosen = rate;
        if (!Even(rate) && displayMaximum is { } ceiling && ceiling > rate)
        {
            // Find the lowest multiple of the base rate, up to the ceiling, that is even for every
            // registered interval. Fall back to the ceiling when there is none.
            var maxMultiple = Math.Max(2, (int)Math.Floor(ceiling / rate));
            double? found = null;
            for (var multiple = 2; multiple <= maxMultiple; multiple++)
            {
                var candidate = multiple * rate;
                if (candidate > ceiling)
                {
                    break;
                }
                if (Even(candidate))
                {
                    found = candidate;
                    break;
                }
            }
            chosen = found ?? ceiling;
        }
        // A finest interval of 2 s yields a 1 Hz driver, not 0.5.
        return Math.Max(chosen, MinimumDriverRate);
    }

    /// <summary>True when two intervals agree within a relative epsilon.</summary>
    public static bool SameInterval(double a, double b) =>
        Math.Abs(a - b) <= RatioEpsilon * Math.Max(a, b);

    /// <summary>One registered source: its beat interval and the time it last fired.</summary>
    public readonly record struct Entry(double Interval, double LastFire);
}
