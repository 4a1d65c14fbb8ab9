using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>One ad clip the break queue will play. Length in seconds as the
/// media reports it.</summary>
public sealed record BreakClip(string Title, string Detail, double Seconds);

/// <summary>Everything the break editor draws, so the timeline, the
/// Player's break clock and the bus line can all agree on the same picture.
///
/// A clip that runs longer than its slot shoves everything after it; the
/// editor shows that by growing the bar rather than hiding it, and
/// <c>ReturnAt</c> is the time the show actually returns rather than the
/// one that was entered. Nothing is negative and nothing snaps back: a real
/// break runs on, and pretending otherwise is how people end up mid-ad.</summary>
public sealed record BreakTimeline(
    IReadOnlyList<BreakSegment> Segments,
    double Elapsed,
    double? ReturnAt,
    double Total,
    int? CurrentIndex)
{
    /// <summary>Seconds until the planned return, never below zero.</summary>
    public double? Remaining => ReturnAt is { } at ? Math.Max(0, at - Elapsed) : null;

    /// <summary>
    /// This is zero when no return was planned, because then there is nothing to overrun.
    /// </summary>
    public double Overrun => ReturnAt is { } at ? Math.Max(0, Elapsed - at) : 0;

    public BreakSegment? Current => CurrentIndex is { } i ? Segments[i] : null;

    public BreakSegment? Next => CurrentIndex is { } i && i + 1 < Segments.Count ? Segments[i + 1] : null;

    /// <summary>0..1 across the whole bar at a given moment.</summary>
    public double Fraction(double time) => Total > 0 ? Math.Min(1, Math.Max(0, time / Total)) : 0;

    /// <summary>
    /// Lay a break out from its parts. Pure geometry over an injected
    /// clock, so the editor's bar, the Player's clock and the ordering rule
    /// are all one thing.
    /// </summary>
    /// <param name="elapsed">Seconds since the break began.</param>
    /// <param name="planned">The return you set, 0 for "until I bring it back".</param>
    /// <param name="returnSeconds">Length of the transition to live, painted
    /// after everything else.</param>
    /// <param name="finished">Commercials already played.</param>
    /// <param name="playing">What is airing right now, with seconds played.</param>
    /// <param name="queued">What is waiting behind it.</param>
    public static BreakTimeline Build(
        double elapsed,
        double planned,
        double returnSeconds,
        IReadOnlyList<BreakSegment> finished,
        (BreakClip Clip, double Played)? playing,
        IReadOnlyList<BreakClip> queued,
        string sponsorTitle,
        bool returning = false)
    {
        var segments = finished.ToList();
        // Queued work starts where the last finished segment ends, so finished is taken to be in
        // time order. The list is copied, so the caller's list is never added to.
        double cursor = finished.Count > 0 ? finished[^1].End : 0;

        int? playingIndex = null;
        if (playing is var (clip, played))
        {
            // The playing clip is dated back by the seconds already played, but never before the
            // last finished ad ends, so segments never overlap. For example, cursor 60, elapsed 95
            // and played 30 give a start of 65.
            double start = Math.Max(cursor, elapsed - Math.Max(0, played));
            // A clip that runs past its reported length grows to what has actually played. A 30 s
            // clip at 42 s played takes 42 s.
            double length = Math.Max(clip.Seconds, played);
            playingIndex = segments.Count;
            segments.Add(new BreakSegment(BreakSegmentKind.Commercial, clip.Title, clip.Detail, start, length));
            cursor = start + length;
        }

        foreach (var c in queued)
        {
            // A negative clip length is counted as zero, so the cursor never moves backwards.
            segments.Add(new BreakSegment(BreakSegmentKind.Commercial, c.Title, c.Detail, cursor, Math.Max(0, c.Seconds)));
            cursor += Math.Max(0, c.Seconds);
        }

        double ads = cursor;

        // What the screen will count if the operator leaves it alone: the
        // planned return, never before the ads have run or the time already spent.
        double? returnAt = planned > 0 ? Math.Max(planned, ads) : null;
        // The sponsor gap ends at the latest of the planned return, the time already spent and the
        // end of the ads. With planned 120, ads ending at 90 and elapsed 130, returnAt is 120, but
        // total is 130 and the sponsors run from 90 to 130.
        double total = Math.Max(Math.Max(returnAt ?? ads, elapsed), ads);
        // The sponsors carry that gap, so the bar is always exactly
        // screen + transition long and adding an ad shortens the bumper
        // instead of pushing the return back past the screen's own end.
        if (total > ads)
            segments.Add(new BreakSegment(BreakSegmentKind.Sponsors, sponsorTitle, "", ads, total - ads));

        // The transition to live always closes the bar. `returning` pins the
        // current slot to it once we're inside it; otherwise the playing
        // commercial wins, then whatever segment `elapsed` falls in, then
        // the last one before the return.
        segments.Add(new BreakSegment(BreakSegmentKind.ReturnToLive, L10n.Get("Back to live"), "", total, Math.Max(0, returnSeconds)));

        int? current = returning
            ? segments.Count - 1
            : playingIndex ?? (segments.FindIndex(s => s.Kind != BreakSegmentKind.ReturnToLive
                                                    && elapsed >= s.Start && elapsed < s.End) is >= 0 and var i
                ? i
                : segments.FindLastIndex(s => s.Kind != BreakSegmentKind.ReturnToLive) is >= 0 and var last ? (int?)last : null);

        // Total includes the transition, so Fraction spans the return segment too.
        return new BreakTimeline(segments, elapsed, returnAt,
                                 total + Math.Max(0, returnSeconds), current);
    }

    /// <summary>m:ss for the coach column, h:mm:ss once a break runs past an hour.</summary>
    public static string Clock(double seconds)
    {
        // Rounding up keeps a fraction of a second showing as 0:01 rather than 0:00. For example,
        // 3661.2 s becomes 3662 s and shows as 1:01:02.
        int s = (int)Math.Ceiling(Math.Max(0, seconds));
        int h = s / 3600, m = s % 3600 / 60, sec = s % 60;
        return h > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}:{sec:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{m}:{sec:00}");
    }
}

/// <summary>
/// The Player's <c>break</c> section as data: the timeline plus what is on
/// now, what comes next and how the break will end.
/// </summary>
public sealed record BreakStatus(
    BreakTimeline Timeline,
    bool IsHeld,
    bool AutoReturn,
    bool IsHalftime,
    bool IsReturning,
    string NowTitle,
    string NowDetail,
    string NextTitle,
    double? SlideRemaining);

/// <summary>
/// Card only has meaning when Kind is Card. The break screen leaves it at its default.
/// </summary>
public readonly record struct GameFlowPreview(
    GameFlowPreviewKind Kind,
    GameCardKind Card = default)
{
    public static readonly GameFlowPreview BreakScreen = new(GameFlowPreviewKind.BreakScreen);
    public static GameFlowPreview ForCard(GameCardKind c) => new(GameFlowPreviewKind.Card, c);

    /// <summary>
    /// Any card type other than Timeout or Halftime is shown as Final.
    /// </summary>
    public string DisplayName => Kind == GameFlowPreviewKind.BreakScreen
        ? L10n.Get("Break Screen")
        : L10n.Get(Card.Type switch
        {
            GameCardType.Timeout => "Timeout",
            GameCardType.Halftime => "Halftime",
            _ => "Final",
        });

    /// <summary>The name the API uses for this preview.</summary>
    public string ApiName => Kind == GameFlowPreviewKind.BreakScreen
        ? "break"
        : Card.Type switch
        {
            GameCardType.Timeout => Card.Side == ScoreSide.First ? "timeoutFirst" : "timeoutSecond",
            GameCardType.Halftime => "halftime",
            _ => "final",
        };

    /// <summary>
    /// This is the inverse of ApiName. Any other name, including a different casing, gives null.
    /// </summary>
    public static GameFlowPreview? FromApiName(string name) => name switch
    {
        "timeoutFirst" => ForCard(GameCardKind.Timeout(ScoreSide.First)),
        "timeoutSecond" => ForCard(GameCardKind.Timeout(ScoreSide.Second)),
        "halftime" => ForCard(GameCardKind.Halftime),
        "final" => ForCard(GameCardKind.Final),
        "break" => BreakScreen,
        _ => null
    };
}


/// <summary>
/// Where the interstitial sits while it runs, as two pure functions, so the
/// geometry can be tested without standing up a renderer.
/// </summary>
public static class BreakGeometry
{
    /// <summary>
    /// Where the live picture sits during a break, as a rect in 0..1 of the
    /// content rect. Left corners pin to the left edge, right ones to the
    /// right, centre corners stay centred; top-side corners pin to the top
    /// edge, bottom-side to the bottom. The picture keeps the screen's
    /// proportions and never shrinks below 5%.
    /// </summary>
    public static RectD PictureRect(ScorebugCorner corner, double fraction, double progress)
    {
        // Width and height are equal fractions of the content rect, which is what keeps the
        // screen's proportions.
        double w = Math.Min(Math.Max(fraction, 0.05), 1.0), h = w;
        double l = corner switch
        {
            ScorebugCorner.TopLeft or ScorebugCorner.BottomLeft => 0.04,
            ScorebugCorner.TopCenter or ScorebugCorner.BottomCenter => (1 - w) / 2,
            _ => 0.96 - w,
        };
        // The 0.04 margin applies on both axes. BottomRight at fraction 0.3 sits at (0.66, 0.66).
        double t = ScorebugCornerInfo.IsTop(corner) ? 0.04 : 0.96 - h;
        // Smoothstep from the corner (progress 0) to full frame (progress 1).
        double p = Math.Min(Math.Max(progress, 0.0), 1.0);
        // The rect eases in and out. At progress 0 it is the corner rect, at 1 it is (0, 0, 1, 1),
        // and at 0.5 it is exactly halfway.
        double pin = p * p * (3 - 2 * p);
        return new RectD(
            l * (1 - pin), t * (1 - pin),
            w + (1 - w) * pin, h + (1 - h) * pin);
    }

    /// <summary>
    /// How far the return transition has run, as its own 0..1 clock rather
    /// than the break's. Null until the return has started.
    /// </summary>
    public static double? ReturnProgress(BreakPhase phase, double now, double returnSeconds)
        => phase.ReturnStartedAt is { } started
            ? returnSeconds > 0 ? Math.Min(1, Math.Max(0, (now - started) / returnSeconds)) : 1
            : null;
}
