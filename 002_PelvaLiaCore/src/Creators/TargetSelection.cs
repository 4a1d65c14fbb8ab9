using System.Linq;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Creators;

/// <summary>Facts about one camera considered for a follow cue.</summary>
public sealed record TargetCandidate
{
    public Guid SourceId { get; init; }
    public bool ZoneExistsInCurrentPosition { get; init; }
    public bool PersonPresent { get; init; }
    public double OccupancyConfidence { get; init; }
    public bool IsOnProgram { get; init; }
    public bool IsMoving { get; init; }
    public bool IsExcluded { get; init; }
    /// <summary>
    /// The default counts as never used, so no "just left" penalty applies.
    /// </summary>
    public double SecondsSinceLastUse { get; init; } = double.MaxValue;
    public bool IsHealthy { get; init; } = true;

    public bool IsEligible =>
        ZoneExistsInCurrentPosition && PersonPresent && !IsExcluded && IsHealthy;
}

/// <summary>
/// Scores cameras for follow-mode selection (spec §6.1).
/// </summary>
public static class TargetSelection
{
    /// <summary>-1 for a candidate that is not eligible. Otherwise ranked by
    /// occupancy confidence, favouring the camera on program and penalising one
    /// that is moving or was used within the "just left" window.
    /// SecondsSinceLastUse has no effect inside IsEligible.</summary>
    public static double Score(TargetCandidate c, double justLeftWindowSeconds = 10)
    {
        if (!c.IsEligible) return -1;
        // For example, confidence 0.8 on program scores 95, and minus 40 more if moving gives 55.
        double score = c.OccupancyConfidence * 100;
        if (c.IsOnProgram) score += 15;
        if (c.IsMoving) score -= 40;
        // The penalty shrinks linearly to zero at the window edge. With a 10 s window, a camera
        // used 4 s ago loses 12.
        if (c.SecondsSinceLastUse < justLeftWindowSeconds)
            score -= (justLeftWindowSeconds - c.SecondsSinceLastUse) * 2;
        return score;
    }

    /// <summary>The "just left" window, derived from the configured minimum
    /// shot time rather than a magic constant.</summary>
    public static double JustLeftWindow(double minimumShotSeconds) =>
        Math.Max(0, minimumShotSeconds) * 2.5;

    public static TargetCandidate? Best(
        IEnumerable<TargetCandidate> candidates,
        double window = 10.0)
    {
        TargetCandidate? best = null;
        double bestScore = double.NegativeInfinity;
        // Only eligible candidates compete, so a score of -1 never wins.
        foreach (var c in candidates.Where(c => c.IsEligible))
        {
            double score = Score(c, window);
            // Strict comparison keeps the earliest candidate on a tie. The result is null when
            // nothing is eligible.
            if (score > bestScore)
            {
                best = c;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>All eligible candidates, highest score first. The multi-evaluator
    /// (spec §6.2) needs the *runners-up* for its disagreement signal, not just
    /// the winner.</summary>
    public static IReadOnlyList<TargetCandidate> Eligible(
        IEnumerable<TargetCandidate> candidates,
        double window = 10.0) =>
        candidates.Where(c => c.IsEligible)
            .OrderByDescending(c => Score(c, window))
            .ToList();

    /// <summary>Why no candidate could be followed, in human terms the client
    /// can surface in a notification ("Reason follow could not run is a clear,
    /// visible status message", spec §6.8). Order matters: a framed but empty
    /// zone is a more actionable diagnosis than "someone is muted", so it gets
    /// reported first even if some other candidate was muted too.</summary>
    public static string ExplainNoMatch(IReadOnlyList<TargetCandidate> candidates, string target)
    {
        // An empty list is reported as no zone at all.
        if (candidates.Count == 0)
            return L10n.Get("No camera has a %@ zone in its current position.", target);
        if (candidates.Any(c => c.ZoneExistsInCurrentPosition && !c.PersonPresent))
            return L10n.Get("A camera is framed on %@ but nobody is there.", target);
        if (candidates.Any(c => c.IsExcluded))
            return L10n.Get("The camera on %@ is muted or held out of automatic selection.", target);
        if (candidates.Any(c => !c.IsHealthy))
            return L10n.Get("The camera on %@ is not sending a usable picture.", target);
        // Reached when candidates exist but none is framed-and-empty, excluded or unhealthy, for
        // example when none has the zone.
        return L10n.Get("No camera currently has %@.", target);
    }
}
