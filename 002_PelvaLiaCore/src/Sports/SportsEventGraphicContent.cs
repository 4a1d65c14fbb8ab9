/*
 * Describes the kinds of content a sports graphic can show, with one sealed record per kind nested
 * under an abstract base, so code can pattern-match on the content type and read that kind's
 * fields.
 */
using System.Collections.Generic;

namespace PelvaLia.Core.Sports;

public abstract record SportsEventGraphicContent
{
    public sealed record LaneStrip(IReadOnlyList<LaneStripLine> Lanes, string Record) : SportsEventGraphicContent;

    public sealed record Board(BoardContent Content) : SportsEventGraphicContent;

    /// <summary>
    /// Badge defaults to an empty string, so callers can leave it out when creating a lower third.
    /// </summary>
    public sealed record LowerThird(string Title, string Subtitle, string Badge = "") : SportsEventGraphicContent;

    public sealed record Ticker(string Label, IReadOnlyList<TickerItem> Items) : SportsEventGraphicContent;

    public sealed record PlayerBug(string Value, string Name, string Detail, bool Negative) : SportsEventGraphicContent;

    public sealed record BoutBug(BoutBugContent Content) : SportsEventGraphicContent;

    public sealed record Bracket(BracketContent Content) : SportsEventGraphicContent;
}
