using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Side matters only for a timeout. Halftime and Final keep the default.
/// </summary>
public readonly record struct GameCardKind(GameCardType Type, ScoreSide Side = ScoreSide.First)
{
    public static readonly GameCardKind Halftime = new(GameCardType.Halftime);
    public static readonly GameCardKind Final = new(GameCardType.Final);
    public static GameCardKind Timeout(ScoreSide side) => new(GameCardType.Timeout, side);
}

/// <summary>
/// A running countdown that can be held. Holding freezes the display at its
/// current remaining time and credits the time it spent held back to the end
/// date, so Resume always continues from the same left value; releasing with
/// nothing held changes nothing at all.
/// </summary>
public struct StepCountdown
{
    public double StartedAt;
    public double? HeldAt;

    /// <summary>Seconds held since StartedAt. Credited only on release.</summary>
    public double HeldTotal;

    public StepCountdown(double startedAt) => StartedAt = startedAt;

    public readonly bool IsHeld => HeldAt.HasValue;

    /// <summary>
    /// Counts an open hold as well, so Remaining stays frozen while held. Elapsed and held time
    /// grow together.
    /// </summary>
    public readonly double HeldSeconds(double now) => HeldTotal + (HeldAt is { } at ? Math.Max(0, now - at) : 0);

    public readonly double Elapsed(double now) => Math.Max(0, now - StartedAt);

    /// <summary>Seconds left, or null when this step is untimed.</summary>
    public readonly double? Remaining(double now, double seconds)
        => seconds > 0 ? Math.Max(0, seconds + HeldSeconds(now) - Elapsed(now)) : null;

    public readonly bool IsDue(double now, double seconds)
        => !IsHeld && Remaining(now, seconds) == 0;

    public void Hold(double now)
    {
        // A second Hold keeps the first hold time, so no held time is lost.
        HeldAt ??= now;
    }

    /// <summary>Resuming when nothing is held is a no-op; only real held
    /// time is credited to the end date.</summary>
    public void Release(double now)
    {
        if (HeldAt is not { } at)
        {
            return;
        }
        // Clamped so a clock that went backwards never shortens the countdown.
        HeldTotal += Math.Max(0, now - at);
        HeldAt = null;
    }
}

/// <summary>
/// Display names of the between-periods steps: the halftime card, the
/// optional sponsors, then the return countdown.
/// </summary>
public static class HalftimeStepInfo
{
    public static string ShortName(this HalftimeStep s) => L10n.Get(s.ToString());

    public static string DisplayName(this HalftimeStep s) => L10n.Get(s switch
    {
        HalftimeStep.Card => "Halftime card",
        HalftimeStep.Sponsors => "Sponsors and commercials",
        _ => "Return countdown",
    });
}

public sealed class HalftimeSequence
{
    /// <summary>False when the break has no sponsor leg; the card then covers its time.</summary>
    public bool IncludesSponsors { get; }

    public HalftimeStep Step { get; private set; }
    public StepCountdown Clock;

    public HalftimeSequence(bool includesSponsors, double now)
    {
        IncludesSponsors = includesSponsors;
        Clock = new StepCountdown(now);
    }

    public IReadOnlyList<HalftimeStep> Steps => StepsFor(IncludesSponsors);

    public static IReadOnlyList<HalftimeStep> StepsFor(bool includesSponsors)
        => includesSponsors
            ? [HalftimeStep.Card, HalftimeStep.Sponsors, HalftimeStep.Countdown]
            : [HalftimeStep.Card, HalftimeStep.Countdown];

    /// <summary>
    /// Negative settings clamp to 0, which means untimed. Without sponsors, the card takes both
    /// durations, 30 + 60 = 90, but only when both are positive; otherwise the card is untimed.
    /// </summary>
    public static double SecondsFor(HalftimeStep step, SportsGameFlowSettings s, bool includesSponsors) => step switch
    {
        // 0 means "shown until the operator moves on".
        HalftimeStep.Card => includesSponsors ? Math.Max(0, s.HalftimeCardSeconds)
            : s.HalftimeCardSeconds > 0 && s.HalftimeSponsorSeconds > 0
                ? s.HalftimeCardSeconds + s.HalftimeSponsorSeconds : 0,
        HalftimeStep.Sponsors => Math.Max(0, s.HalftimeSponsorSeconds),
        _ => Math.Max(0, s.HalftimeReturnSeconds),
    };

    public double Seconds(SportsGameFlowSettings s) => SecondsFor(Step, s, IncludesSponsors);

    /// <summary>
    /// A step outside Steps reads as the first step.
    /// </summary>
    public int Index => Math.Max(0, Steps.ToList().IndexOf(Step));

    public HalftimeStep? Next => Index + 1 < Steps.Count ? Steps[Index + 1] : null;

    public double? Remaining(double now, SportsGameFlowSettings s) => Clock.Remaining(now, Seconds(s));

    /// <summary>A held countdown never reads as expired: the operator decides when it ends.</summary>
    public bool IsDue(double now, SportsGameFlowSettings s) => Clock.IsDue(now, Seconds(s));

    public bool IsHeld => Clock.IsHeld;

    /// <summary>Returns false at the end of the sequence.</summary>
    public bool Advance(double now)
    {
        if (Next is not { } next)
        {
            return false;
        }
        Step = next;
        // Each step starts a fresh clock. A hold on the old step is dropped, not carried over.
        Clock = new StepCountdown(now);
        return true;
    }

    /// <summary>The operator picks any step, in either direction.</summary>
    public bool Go(HalftimeStep target, double now)
    {
        // Sponsors is refused when the break has no sponsor leg.
        if (!Steps.Contains(target))
        {
            return false;
        }
        Step = target;
        // Going to the current step restarts its countdown.
        Clock = new StepCountdown(now);
        return true;
    }

    public void Hold(double now) => Clock.Hold(now);

    public void Release(double now) => Clock.Release(now);
}
