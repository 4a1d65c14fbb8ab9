using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

/// <summary>A card built around the event's tournament.</summary>
internal abstract class TournamentCard : EventCard
{
    protected TournamentCard(Studio studio) : base(studio) { }

    protected SportsTournament Tournament => Settings.Tournament;

    /// <summary>The competitor's surname, or nothing when there is none.</summary>
    protected static string Surname(TournamentCompetitor? c) => c?.Surname ?? "";

    protected static Brush Red => Kit.Hex("#FF453A")!;
    protected static Brush Green => Kit.Hex("#30D158")!;

    /// <summary>One side of a score bar: its color stroke, name, and score, either side of a match.</summary>
    protected UIElement SideRow(TournamentCompetitor? c, int? score, Brush color, bool dim = false, string? detail = null)
    {
        // A null competitor reads "To be decided".
        StackPanel Names = Kit.VStack(0, Kit.Label(c?.Name ?? L10n.Get("To be decided"), 13));
        // A given detail replaces the club. When both are null or empty, no second line is added.
        if ((detail ?? c?.Club) is { Length: > 0 } line)
            Names.Children.Add(Kit.Label(line, 10.5, false, 0.7));
        // The score shows a dash when there is no score, so unplayed sides keep their width.
        Grid Row = EventUi.Row([4, 0, 34], new Border
        {
            Width = 4, Height = 30, CornerRadius = new CornerRadius(2), Background = color,
        },
        Names,
        SportsUi.Big(score?.ToString() ?? "–", 22, "InkBrush"));
        // Dim sides are drawn at half opacity.
        Row.Opacity = dim ? 0.5 : 1;
        return Row;
    }
}
