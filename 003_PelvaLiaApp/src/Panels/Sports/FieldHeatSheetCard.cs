/*
 * Shows the loaded meet's CSV source and totals, lets the user import a heat sheet, load a sample
 * meet or add an entry to the current heat, and lists the current event's heats as buttons that
 * choose the heat on now. Each action goes through Events and then calls Rebuild, so the card is
 * drawn again from Settings.Meet. The add form stays open while _adding is set, and its text lives
 * in the four string fields so typed values survive each rebuild. HeatTag tags each heat from its
 * own state and the state of the heat before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

/// <summary>Which meet is loaded, and a switcher for the heats inside it.</summary>
internal sealed class FieldHeatSheetCard(Studio studio) : EventCard(studio)
{
    /// <summary>
    /// Whether the add-entry form is shown; the Add button flips it, and it is part of Signature.
    /// </summary>
    private bool _adding;
    /// <summary>
    /// Draft text for the add form, written on every field change; after an entry is added, name,
    /// lane and seed are reset but team is left as is, so the next entry starts with the same team.
    /// </summary>
    private string _name = "";
    private string _team = "";
    private string _lane = "";
    private string _seed = "";

    private FieldMeet Meet => Settings.Meet;

    // MARK: - Summary

    public string Summary => Meet.Races.Count == 0 ? L10n.Get("Nothing loaded") : L10n.Get("%lld entries loaded", (long)Meet.EntryCount);

    // MARK: - Model

    protected override int Signature() => HashCode.Combine(
        Meet.CurrentRaceID, Meet.CurrentHeatID, Meet.EntryCount, Meet.HeatCount, Meet.SourceFile, _adding,
        Fold(Meet.CurrentRace?.Heats.Select(h => HashCode.Combine(h.Id, h.State, h.IsClockRunning)) ?? []));

    protected override UIElement Build()
    {
        var panel = Kit.VStack(8);

        // An empty SourceFile means no file was loaded, so the file line is skipped.
        if (Meet.SourceFile.Length > 0)
        {
            panel.Children.Add(EventUi.FileLine("CSV", Meet.SourceFile, L10n.Get("%lld events · %lld heats · %lld entries", (long)Meet.Races.Count, (long)Meet.HeatCount, (long)Meet.EntryCount)));
        }

        panel.Children.Add(EventUi.Flow(
            EventUi.Button(L10n.Get("Load Heat Sheet…"), () => _ = Import(), primary: true),
            EventUi.Button(L10n.Get("Add %@", SportEventInfo.CompetitorNoun(Sport).ToUpperFirst()), () =>
            {
                _adding = !_adding;
                Rebuild();
            }),
            EventUi.Button(L10n.Get("Load Sample Meet"), () =>
            {
                Events.LoadSample();
                Rebuild();
            }, tip: L10n.Get("The Fall Invitational from the mockup, to try every card and graphic")) ));

        if (_adding)
        {
            var name = Kit.Field(L10n.Get("Name"), _name, v => _name = v);
            var team = Kit.Field(L10n.Get("Team"), _team, v => _team = v);
            var lane = Kit.Field(L10n.Get("Lane"), _lane, v => _lane = v, width: 60);
            var seed = Kit.Field(L10n.Get("Seed 57.61"), _seed, v => _seed = v);
            panel.Children.Add(Kit.VStack(4, name, team, Kit.HStack(6, lane, seed),
                EventUi.Button(L10n.Get("Add to This Heat"), () =>
                {
                    // A blank or whitespace-only name adds nothing and leaves the form as typed.
                    if (string.IsNullOrWhiteSpace(_name))
                    {
                        return;
                    }
                    // Lane text that does not parse as an integer, such as "" or "4a", is passed
                    // as null; the seed goes through as raw text.
                    Events.AddEntry(_name, _team, int.TryParse(_lane, out var l) ? l : null, _seed);
                    (_name, _lane, _seed) = ("", "", "");
                    Rebuild();
                }, primary: true) ));
        }

        if (Meet.CurrentRace is { } race)
        {
            panel.Children.Add(EventUi.Divider());
            panel.Children.Add(EventUi.Heading(L10n.Get("Event %lld heats", (long)race.Number)));
            foreach (var heat in race.Heats)
            {
                // Heats are compared by Id, and when there is no current heat the comparison is
                // against null, so no row is marked current.
                var current = heat.Id == Meet.CurrentHeat?.Id;
                var label = EventUi.Row([0, 80],
                    Kit.HStack(8, Kit.Label(L10n.Get("Heat %lld", (long)heat.Number), 12.5, true),
                        Kit.Label($"{heat.Entries.Count} {SportEventInfo.CompetitorNoun(Sport)}s", 11.5, false, 0.7)),
                    HeatTag(heat, race, current));
                var tap = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(6, 5, 6, 5), Background = current ? Kit.Hex("#30D158", 30) : null, BorderThickness = new Thickness(0) };
                ToolTipService.SetToolTip(tap, L10n.Get("Make Heat %lld the heat on now", (long)heat.Number));
                var id = heat.Id;
                tap.Click += (_, _) =>
                {
                    Events.SelectHeat(id);
                    Rebuild();
                };
                panel.Children.Add(tap);
            }
        }

        panel.Children.Add(EventUi.Note(L10n.Get("Columns: event, heat, lane, name, team, seed.")));
        panel.Children.Add(EventUi.Note(L10n.Get("Meet-software export layout: to verify"), true));
        return panel;
    }

    /// <summary>
    /// Checks run in order: Final beats everything, then a heat that is Racing or is the current
    /// heat with its clock running, then Up next, else Seeded.
    /// </summary>
    private static UIElement HeatTag(FieldHeat heat, FieldRace race, bool current)
    {
        if (heat.State == FieldHeatState.Final)
        {
            return EventUi.Tag(L10n.Get("Final"), "InkBrush");
        }
        if (heat.State == FieldHeatState.Racing || (current && heat.IsClockRunning))
        {
            return EventUi.Tag(L10n.Get("Racing"), "LiveBrush");
        }
        // The one to start next is a seeded heat right after one that has already started.
        var index = race.Heats.FindIndex(h => h.Id == heat.Id);
        if (index > 0 && race.Heats[index - 1].State != FieldHeatState.Seeded && heat.State == FieldHeatState.Seeded)
        {
            return EventUi.Tag(L10n.Get("Up next"), "SuccessBrush");
        }
        return EventUi.Tag(L10n.Get("Seeded"), "InkSecondaryBrush");
    }

    private async Task Import()
    {
        // A cancelled picker returns before any rebuild.
        if (await Kit.PickFile(".csv") is not { } path)
        {
            return;
        }
        // Read failures are reported through Events.Note instead of escaping the fire-and-forget
        // call from the Load button; Rebuild runs after either outcome.
        try
        {
            Events.ImportHeatSheet(await File.ReadAllTextAsync(path), Path.GetFileName(path));
        }
        catch (IOException e)
        {
            Events.Note(e.Message);
        }
        Rebuild();
    }
}
