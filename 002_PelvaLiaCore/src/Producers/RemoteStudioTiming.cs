namespace PelvaLia.Core.Producers;

/// <summary>The bridge's timing derivations (+ spec/producer-session.md), one
/// value at a time so the tests can pin the answer without standing a fetch
/// behind it.</summary>
public static class RemoteStudioTiming
{
    /// <summary>The round trip estimate: smoothed so one slow answer does not
    /// stretch every wait (+ spec/producer-session.md).</summary>
    public static double Smoothed(double? previous, double sample) =>
        previous is > 0 ? 0.8 * previous.Value + 0.2 * sample : sample;

    /// <summary>How long to wait for the studio to answer a join. The studio
    /// sends its own first state moments after its online record,
    /// so that cadence is normally the whole answer time
    /// (+ spec/producer-session.md).</summary>
    public static double AnswerWait(double stateGap, double rtt, double join, double floor)
    {
        // The largest latency governs: stateGap 2, rtt 0.3 and join 0.5 give 3 × 2 = 6.
        var basis = System.Math.Max(stateGap, System.Math.Max(rtt, join));
        // The floor applies only when all three are zero or less, and it is not tripled.
        return basis > 0 ? 3 * basis : floor;
    }

    /// <summary>The wait between two polls: the server's hint, then the
    /// fallback, never faster than twice the round trip (+ producer-session.md).</summary>
    public static double PollWait(double? server, double fallback, double rtt) =>
        System.Math.Max(server ?? fallback, 2 * rtt);

    /// <summary>The wait after an attempt timed out, proportional to the stack's
    /// measured latency and backing off with the attempt (+ producer-session.md).</summary>
    public static double RejoinWait(double join, double rtt, double stateGap, int attempt, double floor)
    {
        // This uses the same basis as AnswerWait, but scales it by the attempt instead of tripling
        // it.
        var basis = System.Math.Max(join, System.Math.Max(rtt, stateGap));
        // An attempt below 1 counts as 1. A basis of 0.5 at attempt 4 gives 2, and with no
        // measurements a floor of 1 at attempt 3 gives 3.
        return (basis > 0 ? basis : floor) * System.Math.Max(1, attempt);
    }

    /// <summary>Whether the seat's studio record is overdue: three missed
    /// heartbeats means the host has plausibly closed (+ spec/producer-session.md)?.</summary>
    public static bool IsStale(double now, double lastStateAt, double stateGap) =>
        lastStateAt > 0 && stateGap > 0 && now - lastStateAt > 3 * stateGap;

    /// <summary>The wait before renewing a number the studio has not accepted:
    /// at least the answer timeout, otherwise until one answer timeout before
    /// the number expires, so a renewed number is accepted while still usable
    /// (+ spec/producer-session.md).</summary>
    public static double NumberRenewalWait(double requestTimeout, double expiresAt, double now) =>
        System.Math.Max(requestTimeout, expiresAt - now - requestTimeout);
}
