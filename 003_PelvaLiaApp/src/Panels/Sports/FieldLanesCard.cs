/*
 * Draws the current heat as a lane-ordered table of lane, athlete, seed, result and place. Results
 * are entered with a Touch button per lane or, in typing mode, with a text box per lane that
 * commits on Enter. Places and the lane next to finish come from FieldRanking using the meet's
 * order, and that order also decides whether marks are formatted as times or scores. Each row has
 * a right-click menu that clears a result or sets DQ, DNS or DNF; every change goes through Events
 * and then Rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

/// <summary>The current heat as a results table: in each lane, the athlete and either their Touch button or their finished time.</summary>
internal sealed class FieldLanesCard(Studio studio) : EventCard(studio)
{
    private FieldMeet Meet => Settings.Meet;

    private FieldHeat? Heat => Meet.CurrentHeat;

    // MARK: - Summary

    public string Summary => L10n.Get("%lld of %lld finished", (long)(Heat?.FinishedCount ?? 0), (long)(Heat?.Entries.Count ?? 0));

    /// <summary>Type times in directly rather than touching each lane as they arrive.</summary>
    public UIElement TypeToggle() => Kit.IconButton(_typing ? "\uE73E" : "\uE70F", _typing ? L10n.Get("Done typing times") : L10n.Get("Type Times"), () =>
    {
        _typing = !_typing;
        _drafts.Clear();
        Rebuild();
    });

    private bool _typing;
    /// <summary>
    /// Uncommitted typed text per entry Id, which lets a box keep its text when the card rebuilds
    /// for some other reason; an entry is removed once Enter commits it.
    /// </summary>
    private readonly Dictionary<Guid, string> _drafts = new();

    // MARK: - Model

    protected override int Signature() =>
        HashCode.Combine(Heat?.Id, Heat?.IsClockRunning, _typing,
            Fold(Heat?.Entries.Select(e => HashCode.Combine(e.Id, e.Mark, e.Status, e.Lane)) ?? []), Meet.Order);

    protected override UIElement Build()
    {
        // A missing current heat and a heat with no entries both lead to the empty note.
        var entries = (Heat?.Entries ?? []).OrderBy(e => e.Lane).ToList();
        if (entries.Count == 0)
        {
            return EventUi.Note(L10n.Get("No swimmers in this heat yet."), false);
        }

        var places = FieldRanking.Places(entries, Meet.Order);
        var activeId = FieldRanking.NextToFinish(entries, Meet.Order);
        var running = Heat?.IsClockRunning ?? false;
        // LowestFirst marks use FieldMark.Format and any other order uses FormatScore; the same
        // formatter serves seeds, results and the typed-box text.
        var format = Meet.Order == FieldOrder.LowestFirst ? (Func<double, string>)FieldMark.Format : FieldMark.FormatScore;

        double[] columns = [22, 0, 54, 86, 28];
        var panel = Kit.VStack(2, EventUi.Row(columns,
            EventUi.Heading(L10n.Get("Ln")), EventUi.Heading(SportEventInfo.CompetitorNoun(Sport)),
            EventUi.Heading(L10n.Get("Seed")), EventUi.Heading(L10n.Get("Time")), EventUi.Heading(L10n.Get("Pl"))));

        foreach (var entry in entries)
        {
            var who = Kit.VStack(0, Kit.Label(entry.Name, 12.5, true));
            if (entry.Team.Length > 0)
            {
                who.Children.Add(Kit.Label(entry.Team, 10, false, 0.7));
            }
            // A lane is highlighted only if it is FieldRanking's next-to-finish entry and the
            // clock is running.
            var active = entry.Id == activeId && running;
            // An entry without a seed shows NT.
            var seed = entry.Seed is { } s ? format(s) : "NT";
            var row = EventUi.Row(columns,
                EventUi.Cell(entry.Lane.ToString(), 12, true, 0.7, right: false),
                who,
                EventUi.Cell(seed, 11.5, false, 0.7, right: false, mono: true),
                Result(entry, active, running, format),
                places.TryGetValue(entry.Id, out var place) ? EventUi.Place(place) : null);

            var line = new Border { Child = row, Padding = new Thickness(4, 5, 4, 5), CornerRadius = new CornerRadius(6) };
            // Only entries that received a place get the tinted background.
            if (places.ContainsKey(entry.Id))
            {
                line.Background = Kit.Hex("#30D158", 26);
            }
            line.ContextFlyout = StatusMenu(entry);
            panel.Children.Add(line);
        }

        panel.Children.Add(EventUi.Note(_typing
            ? L10n.Get("Type each time as 57.88 or 1:00.12 and press Return. Right-click a lane for DQ, DNS or DNF.")
            : L10n.Get("Blue = still racing and closest to the wall. Right-click a lane for DQ, DNS or DNF."), false));
        return panel;
    }

    private UIElement Result(FieldEntry e, bool highlight, bool racing, Func<double, string> format)
    {
        if (_typing)
        {
            // The box shows the draft if there is one, else the formatted mark, else nothing.
            var box = new TextBox { PlaceholderText = "57.88", Text = _drafts.GetValueOrDefault(e.Id) ?? (e.Mark is { } m ? format(m) : ""), Width = 82, HorizontalAlignment = HorizontalAlignment.Right };
            box.TextChanged += (_, _) => _drafts[e.Id] = box.Text;
            box.KeyDown += (_, k) =>
            {
                // Only Enter commits; the raw box text goes to SetMark and the draft is dropped.
                if (k.Key != VirtualKey.Enter)
                {
                    return;
                }
                Events.SetMark(e.Id, box.Text);
                _drafts.Remove(e.Id);
                Rebuild();
            };
            return box;
        }

        // Order matters: a finished entry with a mark shows its time, otherwise any status other
        // than Pending shows a warning tag, and only pending entries get Touch.
        if (e is { IsFinished: true, Mark: { } mark })
        {
            return EventUi.Cell(format(mark), 12.5, true, 1, true, mono: true);
        }
        if (e.Status != FieldResultStatus.Pending)
        {
            return EventUi.Tag(e.Status.ShortLabel(), "WarningBrush");
        }

        // The racing flag is passed to the button too, and while the clock is stopped the tooltip
        // tells the user to start it.
        var help = racing ? L10n.Get("Mark lane %lld's finish now", (long)e.Lane) : L10n.Get("Start the clock to mark finishes by hand");
        var button = EventUi.Button(L10n.Get("Touch"), () =>
        {
            Events.Touch(e.Id);
            Rebuild();
        }, highlight, racing, help);
        button.HorizontalAlignment = HorizontalAlignment.Right;
        return button;
    }

    private MenuFlyout StatusMenu(FieldEntry e)
    {
        var menu = new MenuFlyout();
        // Each menu item runs its action and then rebuilds the card.
        void Add(string text, Action act)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) =>
            {
                act();
                Rebuild();
            };
            menu.Items.Add(item);
        }

        Add(L10n.Get("Clear Result"), () => Events.SetMark(e.Id, ""));
        menu.Items.Add(new MenuFlyoutSeparator());
        Add(L10n.Get("Disqualified (DQ)"), () => Events.SetStatus(e.Id, FieldResultStatus.Disqualified));
        Add(L10n.Get("Did Not Start (DNS)"), () => Events.SetStatus(e.Id, FieldResultStatus.DidNotStart));
        Add(L10n.Get("Did Not Finish (DNF)"), () => Events.SetStatus(e.Id, FieldResultStatus.DidNotFinish));
        return menu;
    }
}
