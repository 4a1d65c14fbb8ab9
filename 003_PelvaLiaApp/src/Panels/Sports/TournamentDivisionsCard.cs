/*
 * Draws one chip per division of the tournament, wrapped in a flowing row. A division gets a
 * thicker border in the live brush when any entry in Tournament.Bouts carries its ID. The selected
 * division gets the accent style. Clicking a chip selects that division through Events and
 * rebuilds the card. Signature hashes the same inputs Build reads.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

// MARK: - Tournament

/// The event's singles grids — the events of a meet, the weight classes for wrestling — each gets
/// its own bracket below. Divisions with a bout on court right now are marked with a red ring.
internal sealed class TournamentDivisionsCard : TournamentCard
{
    public TournamentDivisionsCard(Studio studio) : base(studio) { }

    public string Title => Sport == SportKind.Wrestling ? L10n.Get("Weight Class") : L10n.Get("Event");
    public string Subtitle => Sport == SportKind.Wrestling ? L10n.Get("Pick a weight to see its bracket") : L10n.Get("Pick an event to see its table");

    public string? Summary
    {
        get
        {
            var d = Tournament.SelectedDivision;
            // Null when nothing is selected; otherwise the name, then the competitor count and
            // noun, made plural by appending "s".
            return d == null ? null : $"{d.Name} · {d.Competitors.Count} {SportEventInfo.CompetitorNoun(Sport)}s";
        }
    }

    protected override int Signature()
    {
        var t = Tournament;
        // Covers the selection, the division count and the division ID of every bout, so a
        // division's name does not enter the hash.
        return HashCode.Combine(t.SelectedDivisionID, t.Divisions.Count,
            Fold(t.Bouts.Select(b => b.DivisionID.GetHashCode())));
    }

    protected override UIElement Build()
    {
        // Every division with at least one bout, collected once so each chip can test its own ID
        // against the set.
        var live = Tournament.Bouts.Select(b => b.DivisionID).ToHashSet();
        var picker = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var d in Tournament.Divisions)
        {
            var chip = new Button { Content = Kit.Label(d.Name, 12, bold: true) };
            chip.Padding = new(10, 4, 10, 4);
            chip.CornerRadius = new(12);
            chip.BorderThickness = new(live.Contains(d.Id) ? 2 : 1);
            if (live.Contains(d.Id))
                chip.BorderBrush = RecordingUi.Brush("LiveBrush"); // on court now
            if (d.Id == Tournament.SelectedDivision?.Id)
                chip.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
            // Local copy so each click handler keeps its own division's ID.
            var divId = d.Id;
            // Rebuild after selecting so the accent style moves to the clicked chip.
            chip.Click += (_, _) => { Events.SelectDivision(divId); Rebuild(); };
            picker.Children.Add(chip);
        }
        var noun = Sport == SportKind.Wrestling ? L10n.Get("weights") : L10n.Get("events");
        // Footnote: division count and noun, total competitors, and the bout place name in lower
        // case to explain the red ring.
        return Kit.VStack(8, picker, EventUi.Note(L10n.Get("%lld %@ · %lld %@s · red ring = on a %@ now", (long)Tournament.Divisions.Count, noun, (long)Tournament.CompetitorCount, SportEventInfo.CompetitorNoun(Sport), SportEventInfo.BoutPlaceName(Sport).ToLowerInvariant()), false));
    }
}
