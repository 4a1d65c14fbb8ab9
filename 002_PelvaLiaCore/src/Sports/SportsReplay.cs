namespace PelvaLia.Core.Sports;

/// <summary>How much replay to write.</summary>
public readonly record struct ReplayOptions(bool All = false, bool Slow = false, bool Angles = false);

/// <summary>
/// What a replay asks for: one mark's window, or a whole score window, plus options.
/// </summary>
public sealed record ReplayRequest(
    ReplayWhich? Mark,
    bool IsScore,
    double? ScoreStart,
    double ScoreEnd,
    ReplayOptions Options)
{
    /// <summary>A request for one mark's window.</summary>
    public static ReplayRequest ForMark(ReplayWhich which, ReplayOptions options) =>
        new(which, false, null, 0, options);

    /// <summary>A request for a whole score window.</summary>
    public static ReplayRequest ForScore(double? start, double end, ReplayOptions options) =>
        new(null, true, start, end, options);
}

/// <summary>The time window one replay covers, in seconds.</summary>
public sealed record ReplaySpan(double Start, double End)
{
    /// <summary>The span's length in seconds.</summary>
    public double Duration => End - Start;
}

/// <summary>
/// Turns marks into the span a replay file covers: per start/end pair, from before
/// the start when the start is lit, otherwise from before the end; the whole score
/// window from its start to its end.
/// </summary>
public static class ReplayMarkRange
{
    /// <summary>
    /// A mark's end, or null when there is no end or the end is not later than the start.
    /// </summary>
    public static double? ValidEnd(double? start, double? end)
    {
        // A mark without an end has no span to replay.
        var endSeconds = end;
        // With no start, any end is valid. An end equal to its start is rejected.
        if (endSeconds is not { } endOfMark)
        {
            return null;
        }

        // An end that is not after its start has no span either.
        return start is { } startOfMark && endOfMark <= startOfMark ? null : endOfMark;
    }

    /// <summary>
    /// The span for one start/end pair. The marks are not validated here; the margins
    /// are clamped by <paramref name="window"/>.
    /// </summary>
    /// <param name="start">The start mark, or null for an end-only span.</param>
    /// <param name="previousEnd">
    /// The end mark before <paramref name="end"/>; a start already closed by it is not lit.
    /// </param>
    /// <param name="end">The end mark; the span stretches to <c>end + window.AfterEnd</c>.</param>
    /// <param name="bufferSeconds">How long after its tap a start stays lit.</param>
    /// <param name="window">The margins.</param>
    public static ReplaySpan TakeSpan(
        double? start,
        double? previousEnd,
        double end,
        double bufferSeconds,
        ReplayMarkWindow window)
    {
        // The margins are clamped once and used by both branches.
        var w = window.Clamped();

        // With a lit start mark the span reaches back before it.
        if (start is { } lit
            && lit < end
            && ReplayMarkLights.IsStartLit(lit, previousEnd, end, bufferSeconds))
        {
            // The end stands in for "now", so the start must have been tapped less than
            // bufferSeconds before the end. Example: start 10, BeforeStart 3, end 20, AfterEnd 2
            // gives 7 to 22.
            return new ReplaySpan(lit - w.BeforeStart, end + w.AfterEnd);
        }

        // Otherwise only the margins around the end are replayed.
        return new ReplaySpan(end - w.BeforeEnd, end + w.AfterEnd);
    }

    /// <summary>
    /// The span used when there are no marks: the last <c>window.BeforeEnd</c> seconds
    /// up to <paramref name="now"/>.
    /// </summary>
    public static ReplaySpan FallbackSpan(double now, ReplayMarkWindow window) =>
        new(now - window.Clamped().BeforeEnd, now);

    /// <summary>
    /// The whole score window from its start and end times. The start is capped at the
    /// end; without a start the last <c>window.BeforeEnd</c> seconds before the end are
    /// replayed.
    /// </summary>
    public static ReplaySpan ScoreSpan(double? start, double end, ReplayMarkWindow window)
    {
        // Capping at end keeps the duration from going negative. For example, start 30 with end 25
        // gives 25 to 25, an empty span that Fitted rejects.
        double sliceStart = start is { } first
            ? Math.Min(first, end)
            : end - window.Clamped().BeforeEnd;
        return new ReplaySpan(sliceStart, end);
    }

    /// <summary>
    /// Limits a span to what the buffer still holds, or null when there is no buffer,
    /// the span ends at or before the buffer's oldest frame, or the span is empty.
    /// </summary>
    public static ReplaySpan? Fitted(ReplaySpan span, double? bufferOldest)
    {
        // No buffer, or a span that can no longer be replayed.
        if (bufferOldest is not { } oldest || span.End <= oldest || span.End <= span.Start)
        {
            // A span ending at or before the oldest frame has nothing left in the buffer.
            return null;
        }

        // The clip begins with what the buffer still has.
        return new ReplaySpan(Math.Max(span.Start, oldest), span.End);
    }

    /// <summary>
    /// How long to wait before the span's end has been reached; zero when it already has.
    /// </summary>
    public static double Wait(ReplaySpan span, double now) => Math.Max(0, span.End - now);
}

/// <summary>
/// Whether a mark's Start or End is lit: for a configured time after its tap.
/// </summary>
public static class ReplayMarkLights
{
    /// <summary>
    /// Whether a mark's Start is lit at <paramref name="now"/>: tapped no more than
    /// <paramref name="bufferSeconds"/> ago and not yet closed by a valid end.
    /// </summary>
    public static bool IsStartLit(double? start, double? end, double now, double bufferSeconds)
    {
        // The start lights from the tap for the configured interval.
        if (start is not { } s || now < s || now - s >= bufferSeconds)
        {
            // The lit interval is half-open. With a tap at 10 and a buffer of 5, the start is lit
            // from 10 until just before 15, and not at all before 10.
            return false;
        }

        // A start already closed by its end is no longer lit.
        return ReplayMarkRange.ValidEnd(s, end) is null;
    }

    /// <summary>Whether a mark's End is lit at <paramref name="now"/>.</summary>
    public static bool IsEndLit(double? start, double? end, double now, double bufferSeconds)
    {
        // Only a valid end can be lit.
        if (ReplayMarkRange.ValidEnd(start, end) is not { } endSeconds)
        {
            return false;
        }

        // There is no lower bound, so an end later than now also counts as lit. With an end at 20
        // and a buffer of 5, it goes dark at 25.
        return now - endSeconds < bufferSeconds;
    }
}
