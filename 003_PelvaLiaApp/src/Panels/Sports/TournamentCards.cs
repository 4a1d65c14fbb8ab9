/*
 * Three cards share the tournament state that the base card exposes as Tournament and Events: a
 * bracket view of one division, a wrestling team-points table, and a CSV roster import. Each card
 * offers a short Summary, a Signature that hashes every value it draws, and a Build that creates
 * its controls from the current state. User actions write to Events, such as advancing a winner,
 * paging, or importing a file, and then call Rebuild so the card is drawn again from the new
 * state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using static PelvaLia.App.Panels.Overlays.Kit;

namespace PelvaLia.App.Panels.Sports;

internal sealed class TournamentBracketCard : TournamentCard {
    public TournamentBracketCard(Studio studio) : base(studio) { }

    TournamentDivision? Division => Tournament.SelectedDivision;
    public string Title => Sport == SportKind.Wrestling
        ? L10n.Get("Bracket · %@", new[] { Division?.Name ?? "" })
        : L10n.Get("Bracket");
    public string Subtitle => Sport == SportKind.Wrestling ? L10n.Get("Winners advance; tap a bout to decide it") : L10n.Get("Winners advance as bouts end");
    /// <summary>
    /// Clamps the stored round, or the division's current round when none is stored, to a valid
    /// index. With 4 rounds, a stored 7 gives 3 and a stored -2 gives 0. The value is null when
    /// there is no division or it has no current round.
    /// </summary>
    int? Round => Division is { } d && d.CurrentRoundIndex is { } current ? Math.Min(Math.Max(Events.BracketRound ?? current, 0), d.Rounds.Count - 1) : null;

    public string Summary {
        get {
            if (Division is not { } d || Round is not { } r) return L10n.Get("Not seeded");
            int pages = SportsEventContent.BracketPages(d, r);
            // The stored page can be left over from a round with more pages. So it is capped here:
            // page 5 with 3 pages shows the last page, 2.
            return d.RoundName(r, Sport) + " · " + TournamentView.PageName(Math.Min(Events.BracketPage, pages - 1), pages);
        }
    }

    /// <summary>
    /// Folds each match's id, winner, scores and both competitors, plus the bout-to-match ids and
    /// the strip count. A change to any result, assignment or strip therefore gives a new hash.
    /// </summary>
    protected override int Signature()
        => HashCode.Combine(Division?.Id, Round, Events.BracketPage, Events.LastMessage,
            EventCard.Fold(Division?.Rounds.SelectMany(r => r.Matches).Select(m => HashCode.Combine(m.Id, m.Winner, m.ScoreA, m.ScoreB, m.A, m.B)) ?? Array.Empty<int>()),
            EventCard.Fold(Tournament.Bouts.Select(b => b.MatchID.GetHashCode())), Events.Strips.Count);

    protected override UIElement Build() {
        var root = VStack(8);
        if (Division is not { } d || Round is not { } roundIndex) {
            root.Children.Add(EventUi.Note(L10n.Get("Seed the table under Tournament to draw the bracket.")));
            if (Events.LastMessage is { } early) root.Children.Add(EventUi.Note(early, warning: true));
            return root;
        }
        int pages = SportsEventContent.BracketPages(d, roundIndex);
        // Uses the same cap as Summary, so the header and the drawn cells agree on the page.
        int page = Math.Min(Events.BracketPage, pages - 1);
        var roundPicker = Combo(Enumerable.Range(0, d.Rounds.Count).ToList(), roundIndex, i => d.RoundName(i, Sport), i => {
            // Page counts differ between rounds, so picking a round resets the page to 0.
            Events.BracketRound = i; Events.BracketPage = 0; Rebuild();
        });
        var nav = HStack(8, roundPicker);
        if (pages > 1) {
            // Paging wraps in both directions: on page 0 of 3, back goes to (0 - 1 + 3) % 3 = 2,
            // and forward from page 2 goes to 0.
            nav.Children.Add(IconButton("\uE76B", TournamentView.PageName((page - 1 + pages) % pages, pages), () => { Events.BracketPage = (page - 1 + pages) % pages; Rebuild(); }));
            nav.Children.Add(Label(TournamentView.PageName(page, pages), 11.5, opacity: 0.7));
            nav.Children.Add(IconButton("\uE76C", TournamentView.PageName((page + 1) % pages, pages), () => { Events.BracketPage = (page + 1) % pages; Rebuild(); }));
        }
        root.Children.Add(nav);

        // Each page shows four matches of the chosen round on the left. The right column shows the
        // next-round matches they feed, starting at first / 2 and taking two. Page 1 shows matches
        // 4–7, and next to them matches 2–3 of the following round.
        const int perColumn = 4;
        int first = page * perColumn;
        var left = d.Rounds[roundIndex].Matches.Skip(first).Take(perColumn).ToList();
        var right = roundIndex + 1 < d.Rounds.Count ? d.Rounds[roundIndex + 1].Matches.Skip(first / 2).Take(Math.Max(1, perColumn / 2)).ToList() : new List<TournamentMatch>();
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The second column appears only when a later round exists and has matches in that range,
        // so the final round draws as a single column.
        if (right.Count > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var column = VStack(6);
        foreach (var m in left) column.Children.Add(Cell(m, d));
        grid.Children.Add(column);
        if (right.Count > 0) {
            var other = VStack(6);
            // Centring the shorter right column places each next-round cell roughly between its
            // two feeder matches.
            other.VerticalAlignment = VerticalAlignment.Center;
            foreach (var m in right) other.Children.Add(Cell(m, d));
            Grid.SetColumn(other, 1);
            grid.Children.Add(other);
        }
        root.Children.Add(grid);
        root.Children.Add(EventUi.Note(L10n.Get("Click a bout to advance a winner, call it to a %@, or undo it. The on-air bracket shows this page.", new[] { SportEventInfo.BoutPlaceName(Sport).ToLowerInvariant() })));
        if (Events.LastMessage is { } message) root.Children.Add(EventUi.Note(message, warning: true));
        return root;
    }

    /// <summary>
    /// Builds one clickable match cell whose flyout lists only the actions valid for the match's
    /// state. The flyout items capture the match and division ids in locals, not the objects.
    /// </summary>
    UIElement Cell(TournamentMatch m, TournamentDivision d) {
        var a = d.CompetitorOf(m.A);
        var b = d.CompetitorOf(m.B);
        bool showing = Tournament.StripOf(m.Id) != null;
        var menu = new MenuFlyout();
        var matchId = m.Id;
        var div = d.Id;
        void Add(string text, Action act) {
            var item = new MenuFlyoutItem { Text = text };
            // Every menu action is followed by Rebuild, so the cell reflects the change right
            // away.
            item.Click += (_, _) => { act(); Rebuild(); };
            menu.Items.Add(item);
        }
        // Advancing is offered for ready and already decided matches, with one item per competitor
        // who is present. On a decided match, this lets the winner be changed.
        if (m.IsReady || m.IsDecided) {
            if (a is not null) Add(L10n.Get("Advance %@", new[] { a.Name }), () => Events.AdvanceMatch(matchId, div, a.Id));
            if (b is not null) Add(L10n.Get("Advance %@", new[] { b.Name }), () => Events.AdvanceMatch(matchId, div, b.Id));
        }
        // Calling a bout to a place is only offered before it is decided, with one item for each
        // entry in Events.Strips.
        if (m.IsReady) {
            menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var strip in Events.Strips) {
                var id = strip.Id;
                Add(L10n.Get("Call to %@", new[] { strip.Name }), () => Events.Assign(matchId, div, id));
            }
        }
        // A bye has no bout to reverse, so Undo is hidden for it.
        if (m.IsDecided && m.Result != BoutResult.Bye) {
            menu.Items.Add(new MenuFlyoutSeparator());
            Add(L10n.Get("Undo Result"), () => Events.Undo(matchId, div));
        }

        // The non-null Winner check stops an empty side from counting as the winner when both
        // Winner and that side are null.
        var lines = VStack(0,
            Line(m.SeedA, a, m.ScoreA, m.Winner is not null && m.Winner == m.A, m.Winner is not null),
            Divider(),
            Line(m.SeedB, b, m.ScoreB, m.Winner is not null && m.Winner == m.B, m.Winner is not null));
        // A match currently assigned to a strip gets a 2-pixel border in the live brush instead of
        // the normal 1-pixel border.
        var frame = new Button { Content = lines, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new(6, 2, 6, 2), Flyout = menu, BorderThickness = new(showing ? 2 : 1) };
        if (showing) frame.BorderBrush = RecordingUi.Brush("LiveBrush");
        return frame;
    }

    /// <summary>
    /// An empty slot reads "Bye" once the match is decided and a dash before that. The loser of a
    /// decided match is dimmed to half opacity.
    /// </summary>
    static UIElement Line(int? seed, TournamentCompetitor? c, int? score, bool won, bool decided) {
        var row = EventUi.Row([20, 0, 24], EventUi.Cell(seed?.ToString() ?? "", 10.5, false, 0.6, false, true),
            EventUi.Cell(c?.Surname ?? (decided ? L10n.Get("Bye") : "–"), 12, bold: won),
            EventUi.Cell(score?.ToString() ?? "", 11.5, mono: true, center: true));
        row.Opacity = decided && !won ? 0.5 : 1;
        return row;
    }
}

internal sealed class TournamentTeamScoresCard : TournamentCard {
    public TournamentTeamScoresCard(Studio studio) : base(studio) { }
    /// <summary>
    /// Reads the first entry of Standings as the leader and prints its points to one decimal place.
    /// </summary>
    public string Summary { get { var t = WrestlingTeamPoints.Standings(Tournament).FirstOrDefault(); return $"{t.Team} {L10n.Get("leads")} {t.Points:0.0}"; } }
    /// <summary>
    /// Only each team's name and points go into the hash, so any change in standings or order
    /// triggers a rebuild.
    /// </summary>
    protected override int Signature() => EventCard.Fold(WrestlingTeamPoints.Standings(Tournament).Select(t => HashCode.Combine(t.Team, t.Points)));

    protected override UIElement Build() {
        var root = VStack(6);
        var standings = WrestlingTeamPoints.Standings(Tournament);
        // Shows at most the top eight teams, ranked from 1.
        for (int i = 0; i < Math.Min(8, standings.Count); i++)
            root.Children.Add(EventUi.Row([26, 0, 50], EventUi.Place(i + 1), EventUi.Cell(standings[i].Team, 12.5, bold: true), EventUi.Cell($"{standings[i].Points:0.0}", 12.5, bold: true, mono: true, center: true)));
        root.Children.Add(EventUi.Note(L10n.Get("Updates as each result is entered. Placement points are not counted yet.")));
        root.Children.Add(EventUi.Note(L10n.Get("Team-point table: to verify"), warning: true));
        return root;
    }
}

internal sealed class TournamentImportCard : TournamentCard {
    public TournamentImportCard(Studio studio) : base(studio) { }
    public string Subtitle => Sport == SportKind.Fencing ? L10n.Get("Roster, pools and seeds from the bout committee") : L10n.Get("Brackets and entries from the tournament software");
    /// <summary>
    /// An empty SourceFile is the sign that no roster has been loaded.
    /// </summary>
    public string Summary => Tournament.SourceFile.Length == 0 ? L10n.Get("Nothing loaded")
        : L10n.Get("%lld %@s loaded", new object[] { (long)Tournament.CompetitorCount, SportEventInfo.CompetitorNoun(Sport) });

    /// <summary>
    /// Covers the file name, the counts and the last message, which are all this card shows.
    /// </summary>
    protected override int Signature() => HashCode.Combine(Tournament.SourceFile, Tournament.CompetitorCount, Tournament.Divisions.Count, Events.LastMessage);

    protected override UIElement Build() {
        var root = VStack(8);
        if (Tournament.SourceFile.Length > 0)
            root.Children.Add(EventUi.FileLine("CSV", Tournament.SourceFile, L10n.Get("%lld %@s", new object[] { (long)Tournament.CompetitorCount, SportEventInfo.CompetitorNoun(Sport) }) + " · " + L10n.Get("%lld events", new object[] { (long)Tournament.Divisions.Count })));
        root.Children.Add(EventUi.Flow(
            EventUi.Button(L10n.Get("Import CSV…"), () => Import(), primary: true),
            EventUi.Button(L10n.Get("Load Sample Tournament"), () => { Events.LoadSample(); Rebuild(); },
                tip: Sport == SportKind.Wrestling ? L10n.Get("The Great Lakes Open from the mockup") : L10n.Get("The Lakeshore Open from the mockup"))));
        root.Children.Add(EventUi.Note(L10n.Get("Columns: name (or first and last), club, seed, and the event or weight. Fencing pool results add pool, V, M, TS and TR.")));
        root.Children.Add(EventUi.Note(Sport == SportKind.Fencing ? L10n.Get("Fencing Time export format and fields: to verify. Until then, save the bout committee's sheet as CSV. FencingTimeLive is never read: its terms forbid it.") : L10n.Get("Tournament-software export formats: to verify"), warning: true));
        if (Events.LastMessage is { } message) root.Children.Add(EventUi.Note(message, warning: true));
        return root;
    }

    /// <summary>
    /// Returns without rebuilding when the picker yields no path. Otherwise it passes the file text
    /// and the bare file name to ImportRoster. An IOException is shown through Events.Note, and any
    /// other exception propagates. Rebuild runs after both a successful import and a caught
    /// IOException.
    /// </summary>
    async Task Import() {
        if (await PickFile(".csv") is not { } path) return;
        try { Events.ImportRoster(await System.IO.File.ReadAllTextAsync(path), System.IO.Path.GetFileName(path)); }
        catch (System.IO.IOException exception) { Events.Note(exception.Message); }
        Rebuild();
    }
}
