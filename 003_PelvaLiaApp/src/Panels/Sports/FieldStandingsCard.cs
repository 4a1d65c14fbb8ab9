/*
 * Lists the current race's standings from FieldRanking.Standings in the meet's order, showing at
 * most 16 rows. The places that advance are shown in bold, with a divider after them. Signature
 * combines the race ID, the order and a fold of every entry's ID, mark and status across all
 * heats, so a changed mark or status changes the number.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

/// <summary>The current event's results across all its heats: overall place, name, team, heat and mark, with the
/// qualifying line drawn after the places that advance.</summary>
internal sealed class FieldStandingsCard(Studio studio) : EventCard(studio)
{
    /// <summary>At most this many rows are listed.</summary>
    private const int Shown = 16;

    private FieldMeet Meet => Settings.Meet;

    public string Summary => Meet.CurrentRace is { } race
        ? L10n.Get("%lld finished", (long)FieldRanking.Standings(race, Meet.Order).Count)
        : L10n.Get("No event");

    /// <summary>
    /// With no current race the fold gets an empty sequence rather than null.
    /// </summary>
    protected override int Signature() => HashCode.Combine(Meet.CurrentRaceID, Meet.Order,
        Fold(Meet.CurrentRace?.Heats.SelectMany(h => h.Entries).Select(e => HashCode.Combine(e.Id, e.Mark, e.Status)) ?? []));

    protected override UIElement Build()
    {
        if (Meet.CurrentRace is not { } race)
            return EventUi.Note(L10n.Get("Load a heat sheet to see standings."));
        var standings = FieldRanking.Standings(race, Meet.Order);
        if (standings.Count == 0)
            return EventUi.Note(L10n.Get("No finishes yet."));

        // LowestFirst meets format marks with FieldMark.Format, and every other order uses
        // FormatScore.
        var format = Meet.Order == FieldOrder.LowestFirst ? (Func<double, string>)FieldMark.Format : FieldMark.FormatScore;
        // The heading and every row use the same column widths, so the columns line up.
        var rows = Kit.VStack(2, EventUi.Row([28, 0, 0, 34, 64],
            EventUi.Heading(L10n.Get("Pl")), EventUi.Heading(L10n.Get("Name")), EventUi.Heading(L10n.Get("Team")),
            EventUi.Heading(L10n.Get("Heat")), EventUi.Heading(L10n.Get("Mark"))));
        foreach (var s in standings.Take(Shown))
        {
            rows.Children.Add(EventUi.Row([28, 0, 0, 34, 64],
                EventUi.Place(s.Place),
                EventUi.Cell(s.Entry.Name, 12, bold: s.Place <= race.AdvanceCount),
                EventUi.Cell(s.Entry.Team, 11, opacity: 0.7),
                EventUi.Cell(s.HeatNumber.ToString(), 11, opacity: 0.7, right: true),
                EventUi.Cell(s.Entry.Mark is { } m ? format(m) : "", 12, right: true, mono: true)));
            // The line after the last place that advances.
            if (s.Place == race.AdvanceCount) rows.Children.Add(EventUi.Divider());
        }
        // With 20 standings, 16 rows are listed followed by "4 more".
        if (standings.Count > Shown)
            rows.Children.Add(EventUi.Note(L10n.Get("%lld more", (long)(standings.Count - Shown))));
        return rows;
    }
}
