/*
 * Shows a golf control card with two switches for the ticker and player bug and two lit buttons
 * that toggle the full leaderboard and hole card through Events, each action followed by Rebuild.
 * Summary and Signature read the on/off state of all seven graphics in Mine, not only the four
 * with controls here.
 */
using Microsoft.UI.Xaml;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// The golf graphics a commentator reaches for: two switches and the two
/// full-frame cards.
/// </summary>
internal sealed class GolfGraphicsCard : EventCard
{
    /// <summary>
    /// The order here fixes each graphic's bit in Signature, so reordering changes every signature
    /// value.
    /// </summary>
    private static readonly SportsEventGraphic[] Mine =
    [
        SportsEventGraphic.InContextOfEvent, SportsEventGraphic.InContextOfRound,
        SportsEventGraphic.FirstTimeScoreInRound,
        SportsEventGraphic.GolfTicker, SportsEventGraphic.GolfPlayerBug,
        SportsEventGraphic.GolfLeaderboard, SportsEventGraphic.GolfHoleCard,
    ];

    public GolfGraphicsCard(Studio studio) : base(studio) { }

    public string Summary
    {
        get
        {
            // Also counts the context and first-time-score graphics, which have no control on this
            // card.
            var n = Mine.Count(Events.IsOn);
            return n == 0 ? L10n.Get("Nothing on program")
                 : L10n.Get("%lld on program", (long)n);
        }
    }

    /// <summary>
    /// Folds each graphic's state into one bit with the first entry highest: with only
    /// InContextOfEvent on the result is 64, and with only GolfHoleCard on it is 1.
    /// </summary>
    protected override int Signature() => Mine.Aggregate(0, (a, g) => a * 2 + (Events.IsOn(g) ? 1 : 0));
    protected override UIElement Build() => Kit.VStack(8,
        EventUi.GraphicSwitch(Events, L10n.Get("Leaderboard Ticker"),
            L10n.Get("The leaders, along the bottom"), SportsEventGraphic.GolfTicker, Rebuild),
        EventUi.Divider(),
        EventUi.GraphicSwitch(Events, L10n.Get("Player Bug"),
            L10n.Get("Featured player, lower left"), SportsEventGraphic.GolfPlayerBug, Rebuild),
        EventUi.Divider(),
        EventUi.Flow(
            EventUi.Lit(L10n.Get("Full Leaderboard"), Events.IsOn(SportsEventGraphic.GolfLeaderboard),
                () => { Events.Toggle(SportsEventGraphic.GolfLeaderboard); Rebuild(); }),
            EventUi.Lit(L10n.Get("Hole Card"), Events.IsOn(SportsEventGraphic.GolfHoleCard),
                () => { Events.Toggle(SportsEventGraphic.GolfHoleCard); Rebuild(); })));
}
