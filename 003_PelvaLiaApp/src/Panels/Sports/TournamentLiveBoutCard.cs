/*
 * Shows the bout on the on-air strip, or the first bout's strip when nothing is on air, and lets
 * the operator score it, run its clock and periods, pick how it was decided and advance a winner.
 * StripId and Bout are recomputed from Events and Tournament on each read, so every property and
 * Build see current state. Each control calls an Events method with the strip id and then Rebuild.
 * Signature folds everything the card displays, plus the chosen result, into one hash.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelvaLia.App.Panels.Sports
{
    /// <summary>
    /// The bout this event is scoring — which, at a multi-strip team event,
    /// means the one on the strip that's on air.
    /// </summary>
    internal sealed class TournamentLiveBoutCard : TournamentCard
    {
        /// <summary>
        /// The decision kind chosen on this card only; it starts as Decision and is passed to
        /// Events.Advance with whichever winner is advanced.
        /// </summary>
        private BoutResult _result = BoutResult.Decision;

        public TournamentLiveBoutCard(Studio studio) : base(studio) { }

        /// <summary>
        /// The on-air strip wins; otherwise the first bout's strip, or null when the tournament has
        /// no bouts.
        /// </summary>
        private Guid? StripId => Events.OnAirStripID ?? Tournament.Bouts.FirstOrDefault()?.StripID;
        private TournamentLiveBout? Bout => StripId is { } id ? Tournament.BoutOn(id) : null;

        /// <summary>
        /// With no strip, the title falls back to the sport's generic name for a bout place.
        /// </summary>
        public string Title     => StripId is { } id ? Events.StripName(id) : SportEventInfo.BoutPlaceName(Sport);
        public string Subtitle
        {
            get
            {
                // Wrestling prefixes the division name, giving "division · round · on air"; other
                // sports show only the round.
                if (Bout is { } bout && Tournament.MatchOf(bout) is { } match)
                    return (Sport == SportKind.Wrestling ? match.Division.Name + " · " : "")
                         + match.Division.RoundName(match.Round, Sport) + " · " + L10n.Get("on air");
                return L10n.Get("The bout on the bout bug");
            }
        }

        public string Summary
        {
            get
            {
                // A missing bout and a bout with no match both give the same message; the middle
                // part of the match deconstruction is ignored.
                if (Bout is not { } bout || Tournament.MatchOf(bout) is not (var division, _, var match))
                    return L10n.Get("No bout on air");
                var scores = Events.LiveScores(bout);
                // Missing scores show as 0, so a fresh bout reads like "A 0 – 0 B".
                return $"{Surname(division.CompetitorOf(match.A))} {scores.A ?? 0} – {scores.B ?? 0} {Surname(division.CompetitorOf(match.B))}";
            }
        }

        /// <summary>
        /// The clock is rounded up to whole seconds (12.3 becomes 13), so the hash changes once a
        /// second rather than on every tick; no clock and no bout both give -1.
        /// </summary>
        protected override int Signature()
            => HashCode.Combine(StripId, Bout?.MatchID, Bout?.Period, Bout?.ClockStartedAt is not null,
                                Bout is { } bout ? Events.LiveScores(bout) : default,
                                Bout is { } running ? (int)Math.Ceiling(Events.ClockSeconds(running, Studio.Clock.UtcNow) ?? -1) : -1,
                                Tournament.PeriodSeconds, _result);

        /// <summary>
        /// The on-air bout: both sides with their scores, the period and clock, how the bout was
        /// decided, and advancing the winner.
        /// </summary>
        protected override UIElement Build()
        {
            // All three of strip, bout and match are needed; otherwise only a note is shown.
            if (StripId is not { } stripId || Bout is not { } bout || Tournament.MatchOf(bout) is not (var division, _, var match))
                return EventUi.Note(L10n.Get("No bout on air"));
            var scores = Events.LiveScores(bout);
            TournamentCompetitor? a = division.CompetitorOf(match.A), b = division.CompetitorOf(match.B);
            var root = Kit.VStack(10, Kit.Label(Summary, 13, bold: true));
            root.Children.Add(EventUi.Row([0, 0], Side(a, match.SeedA, scores.A, Red, ScoreSide.First, stripId),
                                                 Side(b, match.SeedB, scores.B, Green, ScoreSide.Second, stripId)));

            // The period and clock, when the sport has them.
            var bits = new System.Collections.Generic.List<string>();
            if (SportKindInfo.Definition(Sport).HasPeriods) bits.Add($"P{bout.Period}");
            // The clock text is added only when ClockSeconds returns a value, so a sport with
            // neither periods nor clock shows an empty line.
            if (Events.ClockSeconds(bout, Studio.Clock.UtcNow) is double t) bits.Add(SportsEventContent.ClockText(t));
            // A called bout offers only Start Bout; after that the same slot toggles the clock,
            // labelled by whether ClockStartedAt is set. Empty Borders keep each slot filled.
            root.Children.Add(EventUi.Flow(
                Kit.Mono(string.Join(" · ", bits), 12),
                bout.IsCalled
                    ? EventUi.Button(L10n.Get("Start Bout"), () => { Events.StartBout(stripId); Rebuild(); }, primary: true, compact: true)
                    : EventUi.Button(bout.ClockStartedAt is null ? L10n.Get("Start Clock") : L10n.Get("Stop Clock"),
                                     () => { Events.ToggleBoutClock(stripId); Rebuild(); }, compact: true),
                SportKindInfo.Definition(Sport).HasPeriods
                    ? EventUi.Button(L10n.Get("Next Period"), () => { Events.NextPeriod(stripId); Rebuild(); }, compact: true)
                    : new Border()));

            // How the bout was decided, then the winner.
            root.Children.Add(EventUi.Heading(L10n.Get("Result")));
            var results = new WrapFlow { HorizontalSpacing = 4, VerticalSpacing = 4 };
            // Bye is never offered as a choice.
            foreach (BoutResult r in Enum.GetValues<BoutResult>().Where(r => r != BoutResult.Bye))
            {
                BoutResult chosen = r;
                // Picking an option stores it and rebuilds, so the lit option always matches
                // _result.
                results.Children.Add(EventUi.Lit(r.DisplayName(), r == _result, () => { _result = chosen; Rebuild(); }));
            }
            root.Children.Add(results);
            // Each side with a competitor gets an Advance button sending its id and the chosen
            // result; a missing side gets an empty Border.
            root.Children.Add(EventUi.Flow(
                a is { } ca ? EventUi.Button(L10n.Get("Advance %@", ca.Surname), () => { Events.Advance(stripId, ca.Id, _result); Rebuild(); }, primary: true) : new Border(),
                b is { } cb ? EventUi.Button(L10n.Get("Advance %@", cb.Surname), () => { Events.Advance(stripId, cb.Id, _result); Rebuild(); }, primary: true) : new Border()));
            // Any non-empty message from the last Events call is shown under the controls.
            if (Events.LastMessage is { Length: > 0 } message) root.Children.Add(EventUi.Note(message, true));
            return root;
        }

        // One athlete's side: their score and the controls that change it.
        private UIElement Side(TournamentCompetitor? c, int? seed, int? score, Brush color, ScoreSide side, Guid stripId)
        {
            // Club and seed are joined, dropping empty parts: a seed of 3 with no club gives just
            // the seed text, and neither gives an empty caption.
            string caption = string.Join(" · ", new[] { c?.Club, seed is { } x ? L10n.Get("%lld seed", (long)x) : null }
                                                .Where(x => !string.IsNullOrEmpty(x)));
            var column = Kit.VStack(4, SideRow(c, score ?? 0, color, false, caption));

            // In wrestling each move from WrestlingTeamPoints.Moves becomes a button showing its
            // points above its name.
            if (Sport == SportKind.Wrestling)
            {
                var moves = new WrapFlow { HorizontalSpacing = 4, VerticalSpacing = 4 };
                foreach (var (name, gives) in WrestlingTeamPoints.Moves)
                {
                    var button = new Button
                    {
                        Content = Kit.VStack(0, Kit.Label(gives.ToString(), 12, bold: true),
                                                Kit.Label(name, 8.5, bold: true)),
                        Padding = new Thickness(7, 2, 7, 2), MinWidth = 36,
                    };
                    ToolTipService.SetToolTip(button, $"{name}: +{gives}");
                    // The handler captures this per-move copy of the points.
                    int points = gives;
                    button.Click += (_, _) => { Events.AdjustScore(stripId, side, points); Rebuild(); };
                    moves.Children.Add(button);
                }
                column.Children.Add(moves);
            }

            // −1 is always offered; +1 appears only outside wrestling, where points come from the
            // move buttons.
            column.Children.Add(Kit.HStack(6,
                EventUi.Button("−1", () => { Events.AdjustScore(stripId, side, -1); Rebuild(); }),
                Sport == SportKind.Wrestling ? new Border() : EventUi.Button("+1", () => { Events.AdjustScore(stripId, side, 1); Rebuild(); }, primary: true)));
            return column;
        }
    }
}
