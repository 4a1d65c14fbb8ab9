/*
 * Lists the selected division's competitors with a live status tag for each, and lets the user
 * filter, search, pick one for the competitor card, or add a new entrant. Build first gets a
 * status for each competitor id from SportsEventContent.RosterStatus. It then orders and filters
 * the roster, caps it to twelve rows unless expanded, and appends the add form when _adding is
 * set. The view state lives in the fields, and every control that changes it calls Rebuild.
 * Signature hashes that state together with round progress and bout call state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using Windows.System;

namespace PelvaLia.App.Panels.Sports;
internal sealed class TournamentRosterCard(Studio studio) : TournamentCard(studio)
{
    private bool _all, _adding;
    private string _search = "", _name = "", _club = "", _seed = "";
    /// <summary>
    /// 0 shows everyone, 1 shows only those still in, and any other value shows those out; the card
    /// starts on still in.
    /// </summary>
    private int _filter = 1;
    public string Summary => Tournament.SelectedDivision is { } d
        ? L10n.Get("%lld %@s · %lld still in", (long)d.Competitors.Count, SportEventInfo.CompetitorNoun(Sport), (long)d.StillIn.Count)
        : L10n.Get("%lld %@s · %lld still in", 0L, SportEventInfo.CompetitorNoun(Sport), 0L);

    /// <summary>
    /// HashCode.Combine takes at most eight values, so the selection and view toggles are combined
    /// first and nested. Per-round remaining and match counts, plus each bout's called flag, are
    /// folded in so that a status change in the event alters the hash.
    /// </summary>
    protected override int Signature() => HashCode.Combine(HashCode.Combine(Tournament.SelectedDivisionID, _filter, _all, _adding), Events.CardCompetitorID, Tournament.Divisions.Count,
        Tournament.SelectedDivision?.Competitors.Count,
        EventCard.Fold(Tournament.SelectedDivision?.Rounds.Select(r => HashCode.Combine(r.Remaining, r.Matches.Count)) ?? Array.Empty<int>()),
        EventCard.Fold(Tournament.Bouts.Select(b => HashCode.Combine(b.MatchID, b.IsCalled))));

    protected override UIElement Build()
    {
        var d = Tournament.SelectedDivision;
        var noun = SportEventInfo.CompetitorNoun(Sport);
        // With no division the status map is empty, and every lookup below falls back to its
        // default.
        var status = d is null ? new() : SportsEventContent.RosterStatus(d, Tournament, Sport, id => Events.StripName(id));
        var roster = d is null ? []
            : d.Competitors.OrderBy(c => c.Rank ?? int.MaxValue).ThenBy(c => c.Name, StringComparer.CurrentCulture).ToList();
        var needle = _search.Trim().ToLowerInvariant();
        var rows = roster.Where(c =>
        {
            // A competitor missing from the status map is treated as Waiting with empty detail,
            // both here and in the tag below.
            var st = status.GetValueOrDefault(c.Id, new CompetitorStatus(CompetitorStatusKind.Waiting, ""));
            // The search is a case-insensitive substring match on name or club, and an empty or
            // all-space search matches everyone.
            return (_filter == 0 || (_filter == 1 ? st.IsStillIn : !st.IsStillIn))
                && (needle.Length == 0 || c.Name.ToLowerInvariant().Contains(needle) || c.Club.ToLowerInvariant().Contains(needle));
        }).ToList();
        var search = new TextBox { PlaceholderText = L10n.Get("Search name or club"), Text = _search };
        search.TextChanged += (_, _) => _search = search.Text;
        search.KeyDown += (_, k) => { if (k.Key == VirtualKey.Enter) Rebuild(); }; // Return rebuilds now, not on every keystroke
        var root = Kit.VStack(8,
            Kit.HStack(6, search, Kit.Label(L10n.Get("%lld %@s", (long)rows.Count, noun), 11, false, 0.7)),
            Kit.Segmented(new[] { 0, 1, 2 }, _filter, f => f == 0 ? L10n.Get("All") : f == 1 ? L10n.Get("Still In") : L10n.Get("Out"), f => { _filter = f; Rebuild(); }));
        // Without _all, only the first 12 filtered rows are drawn; the expand link appears only
        // when more than 12 match.
        foreach (var c in rows.Take(_all ? rows.Count : 12))
        {
            var picked = Events.CardCompetitorID == c.Id;
            var txt = Kit.VStack(0, Kit.Label(c.Name, 12.5, true, 1));
            if (c.Club.Length > 0) txt.Children.Add(Kit.Label(c.Club, 10, false, 0.7));
            var row = EventUi.Row([28, 0, 90],
                EventUi.Cell(c.Rank?.ToString() ?? "–", 12, false, 0.7, false, true), txt,
                StatusTag(status.GetValueOrDefault(c.Id, new(CompetitorStatusKind.Waiting, ""))));
            var on = new Border { Child = row, Padding = new(4), CornerRadius = new(6), Background = picked ? Kit.Hex("#30D158", 30) : null };
            // picked is captured at build time, so tapping the selected row clears
            // CardCompetitorID and tapping any other row selects that competitor instead.
            on.Tapped += (_, _) => { Events.CardCompetitorID = picked ? null : c.Id; Rebuild(); };
            ToolTipService.SetToolTip(on, L10n.Get("Pick %@ for the %@ card", c.Name, noun));
            root.Children.Add(on);
        }
        var more = Kit.HStack(14);
        if (rows.Count > 12) more.Children.Add(EventUi.Link(_all ? L10n.Get("Show fewer") : L10n.Get("All %lld ›", (long)rows.Count), () => { _all = !_all; Rebuild(); }));
        // This link only toggles the add form's visibility; the entered name, club and seed stay
        // in their fields across toggles.
        more.Children.Add(EventUi.Link(L10n.Get("Add %@", noun.ToUpperFirst()), () => { _adding = !_adding; Rebuild(); }));
        root.Children.Add(more);
        if (_adding)
            root.Children.Add(Kit.VStack(4,
                Kit.Field(L10n.Get("Name"), _name, v => _name = v),
                Kit.HStack(6, Kit.Field(L10n.Get("Club"), _club, v => _club = v), Kit.Field(L10n.Get("Seed"), _seed, v => _seed = v, width: 60)),
                EventUi.Button(L10n.Get("Add to %@", d?.Name ?? SportKindInfo.DisplayName(Sport)), () =>
                {
                    // A blank or whitespace-only name adds nothing, and a seed that does not parse
                    // as an integer is passed as null.
                    if (string.IsNullOrWhiteSpace(_name)) return;
                    Events.AddCompetitor(_name, _club, int.TryParse(_seed, out var seed) ? seed : null);
                    // Club stays filled after an add, while name and seed are cleared for the next
                    // entry.
                    _name = ""; _seed = ""; Rebuild();
                }, primary: true, enabled: true)));
        return root;
    }

    /// <summary>
    /// Unlisted kinds fall back to an Entered tag. OnStrip shows its detail text unchanged, and Out
    /// includes the detail only when it is not empty.
    /// </summary>
    private static UIElement StatusTag(CompetitorStatus st) => st.Kind switch
    {
        CompetitorStatusKind.OnStrip => EventUi.Tag(st.Detail, "LiveBrush"),
        CompetitorStatusKind.Called => EventUi.Tag(L10n.Get("Called"), "WarningBrush"),
        CompetitorStatusKind.Waiting => EventUi.Tag(L10n.Get("Waiting"), "InkBrush"),
        CompetitorStatusKind.Won => EventUi.Tag(L10n.Get("Won %@", st.Detail), "SuccessBrush"),
        CompetitorStatusKind.Champion => EventUi.Tag(L10n.Get("Champion"), "BrandGoldBrush"),
        CompetitorStatusKind.Out => EventUi.Tag(st.Detail.Length == 0 ? L10n.Get("Out") : L10n.Get("Out %@", st.Detail), "InkSecondaryBrush"),
        _ => EventUi.Tag(L10n.Get("Entered"), "InkSecondaryBrush")
    };
}
