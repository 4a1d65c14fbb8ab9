/*
 * Builds the card that switches four field-event graphics on and off program and sets whether the
 * record line shows. Signature folds the on/off pattern, the record-line setting and the current
 * race ID into one number. Each switch toggles its graphic through Events and then calls Rebuild.
 * The switches are disabled, with a hint, until a race is loaded.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

/// <summary>The field events' graphics: the event title, the lane strip, the results board and the standings,
/// each switched on and off program, and whether the record line shows.</summary>
internal sealed class FieldGraphicsCard(Studio studio) : EventCard(studio)
{
    /// <summary>
    /// The order of this array fixes each graphic's bit in the Signature mask.
    /// </summary>
    private static readonly SportsEventGraphic[] Mine =
    {
        SportsEventGraphic.EventTitle, SportsEventGraphic.LaneStrip,
        SportsEventGraphic.ResultsBoard, SportsEventGraphic.Standings,
    };

    public string Summary
    {
        get
        {
            int on = Mine.Count(Events.IsOn);
            return on == 0 ? L10n.Get("Nothing on program") : L10n.Get("%lld on program", on);
        }
    }

    /// <summary>
    /// Aggregate reads the four switches as a binary number; title on, lane off, results on and
    /// standings off give 1, 2, 5, 10, so the mask is 10.
    /// </summary>
    protected override int Signature() => HashCode.Combine(
        Mine.Aggregate(0, (a, g) => a * 2 + (Events.IsOn(g) ? 1 : 0)), Settings.ShowRecordLine, Settings.Meet.CurrentRaceID);

    protected override UIElement Build()
    {
        bool loaded = Settings.Meet.CurrentRace is not null;
        // Without a current race every switch is disabled and carries the "Load a heat sheet
        // first" tip.
        UIElement Switch(SportsEventGraphic g, string title) => EventUi.Lit(title, Events.IsOn(g),
            () => { Events.Toggle(g); Rebuild(); }, loaded, loaded ? null : L10n.Get("Load a heat sheet first"));
        return Kit.VStack(8,
            EventUi.Flow(
                Switch(SportsEventGraphic.EventTitle, L10n.Get("Event Title")),
                Switch(SportsEventGraphic.LaneStrip, L10n.Get("Lane Strip")),
                Switch(SportsEventGraphic.ResultsBoard, L10n.Get("Results")),
                Switch(SportsEventGraphic.Standings, L10n.Get("Standings"))),
            Kit.Toggle(L10n.Get("Show the record line"), Settings.ShowRecordLine,
                on => { Events.Edit(e => e.ShowRecordLine = on); Rebuild(); }));
    }
}
