/*
 * Builds a tournament card of switches that put graphics on program, each of which flips one
 * graphic in Events and then calls Rebuild. Summary counts how many of the four listed graphics
 * are on. Signature combines those on/off states, the card competitor ID and the selected
 * division's id and pools entered into one hash of the state Build reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using PelvaLia.App.Panels.Overlays;

namespace PelvaLia.App.Panels.Sports;

/// All the tournament graphics that can be overlaid, each with its own program switch.
internal sealed class TournamentGraphicsCard : TournamentCard
{
    /// <summary>
    /// BoutBug is not in this list, so Summary and Signature ignore it.
    /// </summary>
    static readonly SportsEventGraphic[] Mine =
    {
        SportsEventGraphic.Bracket, SportsEventGraphic.PoolResults,
        SportsEventGraphic.TeamScores, SportsEventGraphic.CompetitorCard,
    };

    public TournamentGraphicsCard(Studio studio) : base(studio) { }

    public string Summary
    {
        get
        {
            int on = Mine.Count(Events.IsOn);
            // With two listed graphics on, this formats "%lld on program" with 2.
            return on == 0 ? L10n.Get("Nothing on program") : L10n.Get("%lld on program", on);
        }
    }

    /// <summary>
    /// The fold packs the four flags as bits in list order: with Bracket and CompetitorCard on, a
    /// goes 1, 2, 4, 9.
    /// </summary>
    protected override int Signature() => HashCode.Combine(
        Mine.Aggregate(0, (a, g) => a * 2 + (Events.IsOn(g) ? 1 : 0)),
        Events.CardCompetitorID, Tournament.SelectedDivision?.Id,
        Tournament.SelectedDivision?.PoolsEntered);

    protected override UIElement Build()
    {
        TournamentDivision? division = Tournament.SelectedDivision;
        string place = SportEventInfo.BoutPlaceName(Sport).ToLowerInvariant();
        // Null entries mark graphics not offered: Pool Results only when the division uses pools,
        // Team Scores only for wrestling. The competitor card also gets a flag for a picked
        // competitor and a hint.
        var controls = new List<UIElement>
        {
            EventUi.Lit(L10n.Get("Bracket"), Events.IsOn(SportsEventGraphic.Bracket),
                () => { Events.Toggle(SportsEventGraphic.Bracket); Rebuild(); }),
            division?.UsesPools == true
                ? EventUi.Lit(L10n.Get("Pool Results"), Events.IsOn(SportsEventGraphic.PoolResults),
                    () => { Events.Toggle(SportsEventGraphic.PoolResults); Rebuild(); },
                    division.PoolsEntered, null)
                : null,
            Sport == SportKind.Wrestling
                ? EventUi.Lit(L10n.Get("Team Scores"), Events.IsOn(SportsEventGraphic.TeamScores),
                    () => { Events.Toggle(SportsEventGraphic.TeamScores); Rebuild(); })
                : null,
            EventUi.Lit(L10n.Get("%@ Card", SportEventInfo.CompetitorNoun(Sport).ToUpperFirst()),
                Events.IsOn(SportsEventGraphic.CompetitorCard),
                () => { Events.Toggle(SportsEventGraphic.CompetitorCard); Rebuild(); },
                Events.CardCompetitorID != null,
                L10n.Get("Pick someone in the Roster first")),
        };
        // The bout bug switch sits above the divider and is labelled "Bout Scorebug" only for
        // fencing.
        return Kit.VStack(8,
            EventUi.GraphicSwitch(Events,
                Sport == SportKind.Fencing ? L10n.Get("Bout Scorebug") : L10n.Get("Bout Bug"),
                L10n.Get("Follows the on-air %@", place),
                SportsEventGraphic.BoutBug, Rebuild),
            EventUi.Divider(),
            EventUi.Flow(controls.ToArray()));
    }
}
