/*
 * Shows the tournament's editable name and, for the selected division, its stage, field statistics
 * and seeding controls. The stage strip has an optional Pools chip, then one chip per round;
 * clicking a round chip points Events at that round's first bracket page. When the division uses
 * pools, a 0–90 % cut box writes back through Events.SetCutPercent. The seed button calls Seed.
 * Seed asks for confirmation only once rounds exist, then calls SeedTable and rebuilds. Summary
 * gives the one-line dashboard state. Signature hashes the name, the selection, each round's
 * remaining bouts and table size, the cut and the competitor count.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

// MARK: - Overview

/// The event at a glance and the seeding action.

internal sealed class TournamentOverviewCard : TournamentCard
{
    public TournamentOverviewCard(Studio studio) : base(studio) { }

    /// <summary>
    /// Empty parts are dropped, so with no division selected only the tournament name shows, with
    /// no trailing separator.
    /// </summary>
    public string Subtitle => string.Join(" · ", new[] { Tournament.Name, Tournament.SelectedDivision?.Name ?? "" }.Where(x => x.Length > 0));

    /// Dashboard line for the division you are running now.
    public string Summary
    {
        get
        {
            var d = Tournament.SelectedDivision;
            if (d == null)
                return L10n.Get("No roster yet");
            // No current round index means the division has a roster but has not been seeded.
            if (d.CurrentRoundIndex is not { } index)
                return L10n.Get("%lld entered · not seeded", (long)d.Competitors.Count);
            var name = d.RoundName(index, Sport);
            // "Complete" only when the current round is the last one and is complete; a complete
            // round that is not last still shows its name and bouts left.
            return !d.Rounds[index].IsComplete || index != d.Rounds.Count - 1
                   ? L10n.Get("%@ · %lld bouts left", name, (long)d.Rounds[index].Remaining)
                   : L10n.Get("Complete");
        }
    }

    protected override int Signature()
    {
        var t = Tournament;
        var d = t.SelectedDivision;
        return HashCode.Combine(t.Name, t.SelectedDivisionID, t.Divisions.Count,
            Fold(d?.Rounds.Select(r => HashCode.Combine(r.Remaining, r.TableSize)) ?? []),
            d?.CutPercent, d?.Competitors.Count);
    }

    protected override UIElement Build()
    {
        // one designed card: the name + the seeding action at the foot.
        var stack = Kit.VStack(8,
            Kit.Field(L10n.Get("Tournament name"), Tournament.Name,
                      v => Events.Edit(e => e.Tournament.Name = v), 0, false));
        var d = Tournament.SelectedDivision;
        if (d == null)
        {
            stack.Children.Add(EventUi.Note(L10n.Get("Import a roster or load the sample tournament under Import."), false));
            return stack;
        }
        var current = d.CurrentRoundIndex;

        // Stage strip — pools first when the division starts with them, then every round.
        var strip = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        // The Pools chip counts as done once pools are entered and rounds exist, and is current
        // while no round exists yet; it has no click action.
        if (d.UsesPools)
            strip.Children.Add(Chip(L10n.Get("Pools"), done: d.PoolsEntered && d.Rounds.Count > 0,
                                    current: d.Rounds.Count == 0, null));
        for (var r = 0; r < d.Rounds.Count; r++)
        {
            // Copied so each chip's closure keeps its own round index, not the loop's final value.
            var index = r;
            strip.Children.Add(Chip(d.RoundName(r, Sport), done: d.Rounds[r].IsComplete,
                                    current: r == current,
                                    () => { Events.BracketRound = index; Events.BracketPage = 0; }));
        }
        stack.Children.Add(strip);

        // The field so far: the entry, the cut where there are pools, and who is still in.
        var stats = new Grid { ColumnSpacing = 6 };
        var parts = new List<UIElement> { EventUi.Stat(d.Competitors.Count, SportEventInfo.CompetitorNoun(Sport) + "s") };
        if (d.UsesPools)
            parts.Add(EventUi.Stat(d.Rounds.Count == 0 ? TournamentSeeding.AdvancingCount(d.Competitors.Count, d.CutPercent) : d.MadeTheCut,
                                   L10n.Get("made the cut")));
		parts.Add(EventUi.Stat(d.StillIn.Count, L10n.Get("still in")));
        // Each stat gets its own equal-width star column: three with pools, two without.
        for (var i = 0; i < parts.Count; i++)
        {
            stats.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            Grid.SetColumn((FrameworkElement)parts[i], i);
            stats.Children.Add(parts[i]);
        }
        stack.Children.Add(stats);

        // The pool split and the cut, where the division has pools (direct elimination seeds by strength alone).
        if (d.UsesPools)
        {
            var cut = new NumberBox { Value = d.CutPercent, Minimum = 0, Maximum = 90, SmallChange = 5,
                                      SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
            var divId = d.Id;
            // A cleared NumberBox reports NaN, and that value is never passed on to SetCutPercent.
            cut.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) Events.SetCutPercent(e.NewValue, divId); };
            stack.Children.Add(Kit.HStack(8, Kit.Label(L10n.Get("Cut after pools"), 12), cut, Kit.Label("%", 12)));
            stack.Children.Add(EventUi.Note(L10n.Get("%lld pools · %lld %% cut after pools · direct elimination to %lld touches.", (long)d.PoolCount, (long)d.CutPercent, (long)d.TouchesToWin), false));
        }
        var seeded = d.Rounds.Count > 0;
        stack.Children.Add(EventUi.Button(
            seeded
                ? L10n.Get("Reseed…")
                : d.UsesPools ? L10n.Get("Seed the Table from Pools") : L10n.Get("Seed the Bracket"),
            () => _ = Seed(d), primary: !seeded, d.Competitors.Count >= 2));
        return stack;
    }

    /// Seeding is what throws away in-progress bouts — confirm only when the event has already begun.
    async Task Seed(TournamentDivision d)
    {
        // With no rounds there is nothing to lose, so seeding goes ahead without asking.
        var proceed = d.Rounds.Count == 0;
        if (!proceed)
            proceed = await SportsUi.Ask(EventUi.Root, L10n.Get("Seed the table again?"), L10n.Get("Every bout result in %@ is cleared and the bracket starts over from the seeding.", d.Name), L10n.Get("Reseed"));
        if (proceed)
            Events.SeedTable(d.Id);
        // Rebuilds whether or not the user confirmed.
        Rebuild();
    }

    UIElement Chip(string title, bool done, bool current, Action? click)
    {
        var content = Kit.HStack(3, Kit.Label(title, 12, bold: true),
                                 done ? Kit.Glyph("\uE73E", 9) : new Border());
        var chip = new Button { Content = content };
        chip.Padding = new(10, 4, 10, 4);
        chip.CornerRadius = new(12);
        if (current)
            chip.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        // Done/open reads from the check glyph above; the chip stays one button.
        chip.Click += (_, _) => click?.Invoke();
        return chip;
    }
}
