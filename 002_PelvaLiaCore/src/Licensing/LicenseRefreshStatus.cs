using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Licensing;

/// <summary>
/// Pure decision logic for unattended Plan-key refresh (spec §12.6) — deliberately free of
/// networking, store access, crypto, and today's clock. <see cref="IsDue"/> asks only "given these
/// facts, should a network attempt happen now?".
/// </summary>
public static class LicenseRefreshPolicy
{
    /// <summary>
    /// True when a network refresh should be attempted now: <paramref name="now"/> is within
    /// <paramref name="leadTime"/> of expiry <paramref name="exp"/> (or already past it), and
    /// <paramref name="lastAttempt"/> is null, later than <paramref name="now"/> (a clock that moved
    /// backwards must not wedge the rate-limit permanently) or at least <paramref name="recheckInterval"/> ago.
    /// Negative spans count as zero.
    /// </summary>
    public static bool IsDue(DateTimeOffset now, DateTimeOffset exp, DateTimeOffset? lastAttempt,
        TimeSpan recheckInterval, TimeSpan leadTime)
    {
        // With a 10-day lead and expiry 20 days away, this returns false. From 10 days out, and
        // after expiry, it goes on to the rate limit. A negative lead counts as zero, so it waits
        // for expiry itself.
        if (now < exp - Max(leadTime))
            return false;

        // Never attempted, so no rate limit applies.
        if (lastAttempt is not { } last)
            return true;

        if (last > now)
            return true;

        // Inclusive: with a 6h interval, 5h since the last attempt is false and exactly 6h is
        // true. A zero or negative interval makes every call due.
        return now - last >= Max(recheckInterval);
    }

    private static TimeSpan Max(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;
}

/// <summary>
/// Outcome of one attempt to refresh the saved Plan key via the offline token. Never thrown — the
/// launch-time check is fail-open and must not be able to lock a user out (spec §3/§9).
/// </summary>
public sealed record LicenseRefreshResult(
    LicenseRefreshStatus Status,
    string? Key = null,
    VerifiedLicense? License = null,
    DateTimeOffset? EndedExp = null,
    string? Message = null);
