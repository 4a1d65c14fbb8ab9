/*
 * Shows the selected division's pool results as a seeded table, with a cut line marking who
 * advances. Signature folds each competitor's pool stats, the cut percentage and the expand toggle
 * into one hash. Build reads the same state and lays out either the whole ranking or a condensed
 * view: the top six plus the rows around the cut.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;
internal sealed class TournamentPoolsCard(Studio studio) : TournamentCard(studio)
{
    /// <summary>
    /// When false, only the condensed set of rows is shown; the link at the bottom flips it and
    /// rebuilds.
    /// </summary>
    private bool _all;
    private TournamentDivision? Division => Tournament.SelectedDivision;
    public string Summary => Division?.PoolsEntered == true
        ? L10n.Get("%lld pools complete", (long)Division.PoolCount) : L10n.Get("No pool results yet");

    /// <summary>
    /// Victories, bouts and both touch counts are hashed for each competitor, so any edited pool
    /// result changes the signature, as does a new cut percentage or toggling _all.
    /// </summary>
    protected override int Signature() => HashCode.Combine(Division?.Id, _all, Division?.CutPercent,
        EventCard.Fold(Division?.Competitors.Select(c => HashCode.Combine(c.Id, c.Victories, c.Bouts, c.TouchesScored, c.TouchesReceived)) ?? Array.Empty<int>()));

    protected override UIElement Build()
    {
        var division = Division;
        if (division is null || !division.PoolsEntered)
            return EventUi.Note(L10n.Get("Pool results come in the roster file: V, M, TS and TR columns."));
        var ranked = TournamentSeeding.PoolRanking(division.Competitors);
        var advancing = TournamentSeeding.AdvancingCount(ranked.Count, division.CutPercent);
        double[] cols = [28, 0, 44, 38];
        var table = Kit.VStack(2, EventUi.Row(cols, EventUi.Heading(L10n.Get("Sd")), EventUi.Heading(L10n.Get("Fencer")),
            EventUi.Heading(L10n.Get("V/M")), EventUi.Heading(L10n.Get("Ind"))));
        // The condensed view shows indices 0–5 plus advancing-1 through advancing+1, clipped to
        // the list. For example, 20 ranked with 12 advancing gives 0–5 and 11, 12, 13. Distinct
        // and OrderBy merge the two ranges when the cut falls inside the top six.
        var rows = _all ? Enumerable.Range(0, ranked.Count).ToList()
            : Enumerable.Range(0, Math.Min(6, ranked.Count)).Concat(Enumerable.Range(Math.Max(0, advancing - 1), Math.Max(0, Math.Min(ranked.Count, advancing + 2) - Math.Max(0, advancing - 1)))).Distinct().OrderBy(i => i).ToList();
        foreach (var i in rows)
        {
            // The cut line goes above the first index that does not advance, and replaces the gap
            // marker there. Any other jump between shown indices gets an ellipsis.
            if (i == advancing && advancing < ranked.Count) table.Children.Add(CutLine(advancing, ranked.Count));
            else if (i > 0 && !rows.Contains(i - 1)) table.Children.Add(Kit.Label("⋯", 12, false, 0.5));
            var c = ranked[i];
            var row = EventUi.Row(cols,
                EventUi.Cell((i + 1).ToString(), 12, false, 0.7, false, true), EventUi.Cell(c.Name, 12.5, true),
                EventUi.Cell(c.WinRatioLabel, 12, false, 1, true, true), EventUi.Cell(TournamentCompetitor.Signed(c.Indicator), 12, false, 1, true, true));
            // Indices from advancing onward are below the cut and are dimmed.
            row.Opacity = i >= advancing ? 0.5 : 1;
            table.Children.Add(row);
        }
        // When everyone advances, no row has i equal to advancing, so the cut line is placed after
        // the last row instead.
        if (advancing >= ranked.Count) table.Children.Add(CutLine(advancing, ranked.Count));
        table.Children.Add(EventUi.Link(_all ? L10n.Get("Show fewer") : L10n.Get("All %lld ›", (long)ranked.Count), () => { _all = !_all; Rebuild(); }));
        return table;
    }

    private static UIElement CutLine(int cut, int total) => RecordingUi.Colored("— " + L10n.Get("Cut · %lld of %lld advance", (long)cut, (long)total) + " —", "WarningBrush", size: 9.5);
}
