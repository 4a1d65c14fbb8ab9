/*
 * Two golf cards built from Settings.Golf: a stroke leaderboard and a score-entry panel for one
 * featured group. Each Signature folds into a single hash the values its Build reads, and every
 * click handler changes state first and then calls Rebuild. The leaderboard ranks the field with
 * GolfScoring.Leaderboard, flags players whose group has a camera, and switches between eight rows
 * and all rows. The entry card shows the featured group's current hole and stages per-player
 * stroke figures in Events.StagedStrokes. Events.PostHole posts those figures, and the hole
 * buttons move the group through the holes.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using System;
using System.Linq;
using Windows.UI;
using CornerRadius = Microsoft.UI.Xaml.CornerRadius;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Page = Microsoft.UI.Xaml.Controls.Page;
using Image = Microsoft.UI.Xaml.Controls.Image;

namespace PelvaLia.App.Panels.Sports;

/// <summary>Full-field stroke standings. Top 8 by default; "All players" shows the whole field.</summary>
internal sealed class GolfLeaderboardCard(Studio studio) : EventCard(studio)
{
    public string Title => L10n.Get("Leaderboard");
    /// <summary>
    /// The player count is the number of rows GolfScoring.Leaderboard returns, which is recomputed
    /// on every access.
    /// </summary>
    public string Subtitle => L10n.Get("Round %lld · %lld players made the cut", (long)Golf.Round, (long)GolfScoring.Leaderboard(Golf).Count);
    public string Summary
    {
        get
        {
            var leader = GolfScoring.Leaderboard(Golf).FirstOrDefault();
            // FirstOrDefault yields null on an empty leaderboard, which selects the "No field
            // loaded" text.
            return leader is null ? L10n.Get("No field loaded") : $"{leader.Player.Surname} {L10n.Get("leads at")} {GolfScoring.ToParLabel(leader.Total)}";
        }
    }

    /// <summary>
    /// When false, Build shows at most the first eight rows. The footer link flips it, and
    /// Signature includes it so that a toggle counts as a change.
    /// </summary>
    private bool _all;
    private GolfEvent Golf => Settings.Golf;

    /// <summary>
    /// Group numbers and camera IDs are hashed because they decide which rows get the live dot and
    /// tint, even when no score changes.
    /// </summary>
    protected override int Signature() => HashCode.Combine(_all, Golf.Round, Fold(GolfScoring.Leaderboard(Golf).Select(r => HashCode.Combine(r.Player.Id, r.Total, r.Thru, r.Position))), Fold(Golf.Groups.Select(g => HashCode.Combine(g.Number, g.CameraID))));

    protected override UIElement Build()
    {
        var rows = GolfScoring.Leaderboard(Golf);
        if (rows.Count == 0) return EventUi.Note(L10n.Get("Load the field, add players, or load the sample event to begin."));
        // A player is live when his Group number belongs to a group that has a camera assigned.
        var onCamera = Golf.Groups.Where(g => g.CameraID is not null).Select(g => g.Number).ToHashSet();

        // Five widths, one for each of the five cells in the heading and in every standing row.
        double[] cols = [34, 0, 36, 40, 44];
        StackPanel stack = Kit.VStack(2,
            EventUi.Row(cols, EventUi.Heading(L10n.Get("Pos")), EventUi.Heading(L10n.Get("Player")), EventUi.Heading(L10n.Get("Par")), EventUi.Heading(L10n.Get("Thru")), EventUi.Heading(L10n.Get("Today"))));
        // Take never pads, so a field of 5 shows 5 rows whichever mode is on.
        foreach (var standing in rows.Take(_all ? rows.Count : 8))
        {
            bool live = onCamera.Contains(standing.Player.Group);
            var playerCell = Kit.HStack(6, Kit.Label(standing.Player.Name, 12.5, true, 1));
            if (live) playerCell.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = RecordingUi.Brush("LiveBrush"), VerticalAlignment = VerticalAlignment.Center });
            Border row = new()
            {
                Child = EventUi.Row(cols, EventUi.Cell(standing.PositionLabel, 12, true, 1, false, true), playerCell,
                    Score(standing.Total), EventUi.Cell(GolfScoring.ThruLabel(standing.Thru, Golf.Holes.Count), 12, false, 1, true, true), Score(standing.Today)),
                Padding = new Thickness(4, 3, 4, 3), CornerRadius = new CornerRadius(6),
            };
            // Live rows get a tinted background on top of the dot in the player cell.
            if (live) row.Background = Kit.Hex("#FF453A", 30);
            stack.Children.Add(row);
        }

        Grid footer = new();
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The link names the view it switches to. Tapping it flips _all and rebuilds.
        footer.Children.Add(EventUi.Link(_all ? L10n.Get("Top 8 ›") : L10n.Get("All %lld players ›", (long)rows.Count), () => { _all = !_all; Rebuild(); }));
        StackPanel legend = Kit.HStack(4, new Ellipse { Width = 6, Height = 6, Fill = RecordingUi.Brush("LiveBrush"), VerticalAlignment = VerticalAlignment.Center }, Kit.Label(L10n.Get("On camera"), 11, false, 0.7));
        // The legend sits in the auto-width column 1 at the right, while the link fills the star
        // column 0.
        Grid.SetColumn(legend, 1);
        footer.Children.Add(legend);
        stack.Children.Add(footer);
        return stack;
    }

    private static TextBlock Score(int value)
    {
        var text = EventUi.Cell(GolfScoring.ToParLabel(value), 12.5, true, 1, true, true);
        // Only negative (under-par) values get LiveBrush. Even and over-par values keep the
        // default foreground.
        if (value < 0) text.Foreground = RecordingUi.Brush("LiveBrush");
        return text;
    }
}

/// <summary>Pick a featured group and key each player's strokes hole by hole. The summary shows
/// how many players of the group have a figure staged for this hole.</summary>
internal sealed class GolfFeaturedGroupCard(Studio studio) : EventCard(studio)
{
    public string Subtitle
    {
        get
        {
            var g = Golf.GroupAt(Golf.FeaturedGroup);
            if (g is null) return L10n.Get("Pick a group under Groups on Course");
            // A group with no camera adds a null part, which the Where drops, so the text reads
            // just "Group 3".
            var parts = new[] { L10n.Get("Group %lld", (long)g.Number), g.CameraID is { } id ? L10n.Get("on camera %@", EventUi.CameraName(Studio, id)) : null };
            return string.Join(" · ", parts.Where(x => x is not null));
        }
    }
    public string Summary
    {
        get
        {
            var g = Golf.GroupAt(Golf.FeaturedGroup);
            // No summary when there is no featured group or its hole number finds no hole.
            if (g is null || Golf.HoleAt(g.Hole) is not { } hole) return null;
            var @field = Golf.PlayersIn(g.Number);
            // Counts the group's players with a staged figure. For example, one of three staged
            // gives "1 of 3 entered".
            return L10n.Get("Hole %lld · %lld of %lld entered", (long)hole.Number, (long)@field.Count(p => Events.StagedStrokes.ContainsKey(p.Id)), (long)@field.Count);
        }
    }

    private GolfEvent Golf => Settings.Golf;

    /// <summary>
    /// The count of non-null scores per player changes when a hole is posted. The featured hole and
    /// LastMessage are hashed so that moving holes or a new message also counts as a change.
    /// </summary>
    protected override int Signature() => HashCode.Combine(Golf.FeaturedGroup, Golf.GroupAt(Golf.FeaturedGroup)?.Hole, Fold(Events.StagedStrokes.Select(p => HashCode.Combine(p.Key, p.Value))), Fold(Golf.Players.Select(p => HashCode.Combine(p.Id, p.Scores.Count(x => x is not null)))), Events.LastMessage);

    protected override UIElement Build()
    {
        var group = Golf.GroupAt(Golf.FeaturedGroup);
        if (group is null || Golf.HoleAt(group.Hole) is not { } hole)
            return EventUi.Note(L10n.Get("Tap a group under Groups on Course to key its scores here."));
        var field = Golf.PlayersIn(group.Number);

        Border badge = new()
        {
            Child = SportsUi.Centered(SportsUi.Big(hole.Number.ToString(), 28, "InkBrush")),
            MinWidth = 54, Height = 54,
            CornerRadius = new CornerRadius(8), Background = RecordingUi.Brush("RecessBrush"),
        };
        ((TextBlock)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
        // The yardage part is left out when Yards is zero or less.
        string meta = L10n.Get("Par %lld", (long)hole.Par) + (hole.Yards > 0 ? L10n.Get(" · %lld yards", (long)hole.Yards) : "");
        StackPanel stack = Kit.VStack(8, Kit.HStack(10, badge,
            Kit.VStack(2, Kit.Label(meta, 15, true), Kit.Caption(L10n.Get("Tap each player's strokes, then post the hole")))));
        foreach (var player in field) { stack.Children.Add(EventUi.Divider()); stack.Children.Add(PlayerRow(player, hole)); }

        // Post needs at least one staged figure in this group. Back is disabled on hole 1 and
        // forward on the last hole, and the labels are clamped, so on hole 1 the back button still
        // reads "‹ Hole 1".
        stack.Children.Add(EventUi.Flow(
            EventUi.Button(L10n.Get("Post Hole %lld", (long)hole.Number), () => { Events.PostHole(); Rebuild(); }, primary: true, enabled: field.Any(p => Events.StagedStrokes.ContainsKey(p.Id))),
            EventUi.Button(L10n.Get("‹ Hole %lld", (long)Math.Max(1, hole.Number - 1)), () => { Events.MoveFeaturedGroup(-1); Rebuild(); }, enabled: group.Hole > 1),
            EventUi.Button(L10n.Get("Hole %lld ›", (long)Math.Min(Golf.Holes.Count, hole.Number + 1)), () => { Events.MoveFeaturedGroup(1); Rebuild(); }, enabled: group.Hole < Golf.Holes.Count)));
        // Any LastMessage from Events is appended as a warning note.
        if (Events.LastMessage is string message) stack.Children.Add(EventUi.Note(message, warning: true));
        return stack;
    }

    private UIElement PlayerRow(GolfPlayer player, GolfHole hole)
    {
        int total = GolfScoring.Total(player, Golf.Holes);
        // A staged figure takes precedence over the posted score for this hole.
        int? entered = Events.StagedStrokes.TryGetValue(player.Id, out var staged) ? staged : null;
        // Scores is indexed by hole number minus one. A list too short for this hole gives null.
        int? on = player.Scores.Count > hole.Number - 1 ? player.Scores[hole.Number - 1] : null;
        int? shown = entered ?? on;
        // With neither a staged nor a posted figure, the row reads "to enter".
        string result = shown is { } s ? GolfScoring.ScoreName(s, hole.Par) : L10n.Get("to enter");

        var choices = GolfScoring.StrokeChoices(hole.Par);
        StackPanel section = Kit.VStack(4,
            Kit.VStack(1, Kit.Label(player.Name, 13, true), Kit.Label(GolfScoring.ToParLabel(total) + " · " + result, 10.5, false, 0.7)));
        WrapFlow entry = new() { HorizontalSpacing = 4, VerticalSpacing = 4 };
        foreach (int stroke in choices)
        {
            // The last choice is found by value against the final element of choices.
            bool isLast = stroke == choices[^1];
            // The last choice stands for any higher score; while a higher one is shown it carries that figure.
            bool selected = shown == stroke || (isLast && shown > stroke);
            // For example, if the last choice were 7 and the shown figure 9, the button would read
            // "9"; otherwise it reads "7+".
            string label = isLast && selected && shown > stroke ? shown.Value.ToString() : (isLast ? stroke + "+" : stroke.ToString());
            Button button = new() { Content = Kit.Label(label, 12, true), MinWidth = 30, Padding = new Thickness(6, 3, 6, 3) };
            if (selected) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            ToolTipService.SetToolTip(button, isLast ? L10n.Get("%lld or more; tap again to add a stroke", (long)stroke) : L10n.Get("%lld strokes", (long)stroke));
            // Copies are captured so each handler keeps its own player and stroke.
            var id = player.Id; int n = stroke;
            button.Click += (_, _) =>
            {
                // Only the staged value is checked here. If it is already at or above the last
                // choice, each tap adds one (7 becomes 8). Any other tap stages n, including when
                // just a posted score is shown.
                if (isLast && Events.StagedStrokes.TryGetValue(id, out var current) && current >= n) Events.StagedStrokes[id] = current + 1;
                else Events.Stage(id, n);
                Rebuild();
            };
            entry.Children.Add(button);
        }
        section.Children.Add(entry);
        return section;
    }
}
