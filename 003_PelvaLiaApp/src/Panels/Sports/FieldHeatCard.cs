/*
 * Shows the current field heat from Settings.Meet: a race picker when more than one race exists,
 * then, once a heat is current, its clock, state tag, clock controls and a manual-timing note.
 * Every button calls an Events action and then Rebuild, so the card is rebuilt from the meet's new
 * state. LastMessage is shown last whether or not a heat exists.
 */
namespace PelvaLia.App.Panels.Sports;

using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.Sports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using Windows.System;

/// <summary>Field Heat: the current heat's clock, its start, stop, reset and next-heat controls,
/// and manual timing.</summary>
sealed class FieldHeatCard : EventCard
{
    public FieldHeatCard(Studio studio) : base(studio) { }

    FieldMeet Meet => Settings.Meet;

    /// <summary>The current event's number, or just "Event" when none is loaded.</summary>
    public string Title
    {
        get
        {
            var race = Meet.CurrentRace;
            return race == null ? L10n.Get("Event")
                : L10n.Get("Event %lld", (long)race.Number);
        }
    }

    /// <summary>What is in progress, at a glance: the event and how far through it is.</summary>
    public string Summary
    {
        get
        {
            var race = Meet.CurrentRace;
            // With no current heat the count falls back to 1, so a race with four heats reads as
            // heat 1 of 4.
            return race == null ? L10n.Get("No heat sheet loaded")
                : $"{race.Name} · {L10n.Get("Heat %lld of %lld", (long)(Meet.CurrentHeat?.Number ?? 1), (long)race.Heats.Count)}";
        }
    }

    /// <summary>
    /// Elapsed time enters the hash in hundredths, truncated: 12.345 becomes 1234, so the hash
    /// changes as the clock ticks but finer changes are ignored; -1 stands for no heat or no
    /// elapsed value.
    /// </summary>
    protected override int Signature()
    {
        var heat = Meet.CurrentHeat;
        var elapsed = heat?.Elapsed(Studio.Clock.UtcNow);
        return HashCode.Combine(Meet.CurrentRaceID, heat?.Id, heat?.State, heat?.IsClockRunning,
                                elapsed.HasValue ? (int)(elapsed.Value * 100) : -1, Meet.Races.Count,
                                Events.LastMessage, Events.HasNextHeat);
    }

    protected override UIElement Build()
    {
        var panel = Kit.VStack(8);
        var race = Meet.CurrentRace;
        var heat = Meet.CurrentHeat;

        if (race == null)
            panel.Children.Add(EventUi.Note(L10n.Get("Load a heat sheet, add swimmers, or load the sample meet to begin.")));

        // The picker appears only with two or more races; when none is current it shows the first
        // race as selected.
        if (Meet.Races.Count > 1)
            panel.Children.Add(Kit.Combo(Meet.Races.ToList(), race ?? Meet.Races[0],
                r => $"{r.Number} · {r.Name}", r => { Events.SelectRace(r.Id); Rebuild(); }));

        if (heat is not null)
        {
            var elapsed = heat.Elapsed(Studio.Clock.UtcNow);
            // Two columns: the clock takes the star column and the state tag sits in the
            // auto-sized column at its right.
            var time = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
            time.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            time.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Without an elapsed value the clock reads 0.00.
            var clock = SportsUi.Big(elapsed.HasValue ? FieldMark.Format(elapsed.Value) : "0.00", 44, "InkBrush");
            clock.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];
            time.Children.Add(clock);
            // Racing and Final get their own tags; any other state reads as Ready.
            var state = heat.State switch
            {
                FieldHeatState.Racing  => EventUi.Tag(L10n.Get("Racing"), "LiveBrush"),
                FieldHeatState.Final   => EventUi.Tag(L10n.Get("Final"), "InkBrush"),
                _                      => EventUi.Tag(L10n.Get("Ready"), "SuccessBrush"),
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(state, 1);
            time.Children.Add(state);
            panel.Children.Add(time);

            // One slot swaps between Stop while the clock runs and Start while it is stopped;
            // Start is disabled once the heat is Final, and Next Heat is enabled only while
            // HasNextHeat holds.
            panel.Children.Add(EventUi.Flow(
                heat.IsClockRunning
                    ? EventUi.Button(L10n.Get("Stop"), () => { Events.StopClock(); Rebuild(); }, live: true)
                    : EventUi.Button(L10n.Get("Start"), () => { Events.StartClock(); Rebuild(); },
                                     primary: true, enabled: heat.State != FieldHeatState.Final),
                EventUi.Button(L10n.Get("Reset"), () => { Events.ResetHeat(); Rebuild(); },
                    tip: L10n.Get("Clock to zero and every result cleared")),
                EventUi.Button(L10n.Get("Next Heat ›"), () => { Events.NextHeat(); Rebuild(); },
                    enabled: Events.HasNextHeat)));

            panel.Children.Add(EventUi.Divider());
            panel.Children.Add(Kit.HStack(8, EventUi.Heading(L10n.Get("Timing")),
                EventUi.Tag(L10n.Get("Manual"), "InkBrush")));
            panel.Children.Add(EventUi.Note(L10n.Get(
                "Touch a lane as it finishes, or type its time. A timing console is not connected: its protocol is still to verify.")));
            panel.Children.Add(EventUi.Note(L10n.Get("Console protocol: to verify"), warning: true));
        }

        if (Events.LastMessage is { } message)
            panel.Children.Add(EventUi.Note(message, warning: true));

        return panel;
    }
}
