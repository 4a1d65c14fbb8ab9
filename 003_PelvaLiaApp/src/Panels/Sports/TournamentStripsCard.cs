/*
 * Builds the strip board for a tournament. Build adds one tile per strip through Block, and each
 * tile shows either the bout on that strip or CallRow's picker for an empty strip. A tile with a
 * bout shows StateText, two side rows and Actions. Every tap, button and menu item calls an Events
 * method and then Rebuild, so the board is drawn again from the current state. Signature folds the
 * values the board displays (on-air strip, last message, strip identities, each bout's call state,
 * period, scores and whole-second clock, machine connections) into one hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;
// The Multi-Strip strip board: one card per strip with the bout it carries. Tapping a card puts that strip's bout on the
// bout bug; a bout's card offers Start Bout, advancing the leader, and the Fix Score menu.

	internal sealed class TournamentStripsCard : TournamentCard
	{
		/// <summary>
		/// Callback for the Set Up Strips button, which Build shows only when there are no strips.
		/// </summary>
		private Action openStripSetup;
		public TournamentStripsCard(Studio studio, Action openStripSetup) : base(studio) => this.openStripSetup = openStripSetup;

	    public string Title => TournamentView.PlacesTitle(Sport);
	    public string Subtitle => Sport == SportKind.Fencing ? L10n.Get("Live bouts from the scoring machines") : L10n.Get("Every bout in progress");
	    public string Summary
	    {
	        get
	        {
	            // With no on-air strip this falls back to the first bout's strip, and with no
	            // bouts the "on air" suffix is left off, so the summary is then just the strip
	            // count and place name.
	            Guid? live = Events.OnAirStripID ?? Tournament.Bouts.FirstOrDefault()?.StripID;
	            return L10n.Get("%lld %@", (long)Events.Strips.Count, TournamentView.PlacesTitle(Sport).ToLowerInvariant())
	                + (live is Guid lid ? " · " + Events.StripName(lid) + " " + L10n.Get("on air") : "");
	        }
	    }

	    protected override int Signature()
	    {
	        DateTime now = Studio.Clock.UtcNow;
	        // The clock is rounded up to whole seconds, so the hash changes once per second rather
	        // than on every tick. For example, 12.2 s counts as 13, and a bout with no clock
	        // counts as -1. Machine presence is folded in as 1 or 0 per strip, so connecting or
	        // losing a machine changes the hash.
	        return HashCode.Combine(Events.OnAirStripID, Events.LastMessage, Fold(Events.Strips.Select(s => HashCode.Combine(s.Id, s.Name, s.Piste))), Fold(Tournament.Bouts.Select(b => HashCode.Combine(b.MatchID, b.IsCalled, b.Period, Events.LiveScores(b), (int)Math.Ceiling(Events.ClockSeconds(b, now) ?? -1)))), Fold(Events.Strips.Select(s => Events.MachineBoard(s.Id) != null ? 1 : 0)));
	    }

	    protected override Microsoft.UI.Xaml.UIElement Build()
	    {
	        IReadOnlyList<SportsStrip> strips = Events.Strips;
	        StackPanel board = Kit.VStack(8);
	        if (strips.Count == 0)
	        {
	            board.Children.Add(EventUi.Note(L10n.Get("Bouts go on the Multi-Strip strips. Set them up, or load the sample tournament to add them."), false));
	            board.Children.Add(EventUi.Button(L10n.Get("Set Up Strips…"), openStripSetup, true, true));
	        }
	        else
	        {
	            // Only strips with a non-empty Piste count as machine-backed. The tag uses the
	            // success brush only when every one of them has a board.
	            var machined = strips.Where(x => x.Piste.Length > 0).ToList();
	            if (machined.Count > 0)
	            {
	                int connected = machined.Count(x => Events.MachineBoard(x.Id) != null);
	                board.Children.Add(EventUi.Tag(L10n.Get("%lld of %lld machines connected", (long)connected, (long)machined.Count),
	                    connected == machined.Count ? "SuccessBrush" : "WarningBrush"));
	            }
	            // Uses the same fallback as Summary, so the On Air tag always sits on the strip
	            // the summary names.
	            Guid? live = Events.OnAirStripID ?? Tournament.Bouts.FirstOrDefault()?.StripID;
	            foreach (SportsStrip strip in strips) board.Children.Add(Block(strip, live is Guid ls && strip.Id == ls));
	            board.Children.Add(EventUi.Note(L10n.Get("Tap a %@ to put its bout on the bout bug.", SportEventInfo.BoutPlaceName(Sport).ToLowerInvariant()), false));
	            if (Sport == SportKind.Fencing)
	                board.Children.Add(EventUi.Note(L10n.Get("Scores come from each strip's scoring machine (Cyrano, by piste) when it has one; otherwise they are kept by hand."), false));
	        }
	        // The last message is appended after everything else, even when there are no strips.
	        if (Events.LastMessage is string m) board.Children.Add(EventUi.Note(m, true));
	        return board;
	    }

	    // One strip's card in the overview: the bout it carries, its round, its score and clock. Tapping the card puts
	    // that strip on air.
	    private Microsoft.UI.Xaml.UIElement Block(SportsStrip strip, bool onAir)
	    {
	        TournamentLiveBout? bout = Tournament.BoutOn(strip.Id);
	        (TournamentDivision d, int r, TournamentMatch m)? loc = bout == null ? null : Tournament.MatchOf(bout);
	        var header = Kit.HStack(6);
	        if (onAir) header.Children.Add(EventUi.Tag(L10n.Get("On Air"), "LiveBrush"));
	        // Empty parts are dropped, so a strip with no located bout shows only its name without
	        // a trailing separator.
	        header.Children.Add(Kit.Label(string.Join(" · ", new[] { strip.Name, loc?.d.RoundName(loc.Value.r, Sport) ?? "" }.Where(x => x.Length > 0)), 11.5, true, 0.7));
	        var col = Kit.VStack(4, header);
	        // A strip whose bout has no located match falls through to CallRow, the same as an
	        // empty strip.
	        if (bout != null && loc is (TournamentDivision d, _, TournamentMatch tm))
	        {
	            var scores = Events.LiveScores(bout);
	            col.Children.Add(StateText(bout, d, scores));
	            // The flag is true for side A only when a winner is recorded and it is not A. For
	            // example, winner B gives A true and B false.
	            col.Children.Add(SideRow(d.CompetitorOf(tm.A), scores.Item1, Red, tm.Winner is Guid w && w != tm.A, null));
	            col.Children.Add(SideRow(d.CompetitorOf(tm.B), scores.Item2, Green, tm.Winner is Guid wb && wb != tm.B, null));
	            col.Children.Add(Actions(strip, bout, tm, d, scores));
	        }
	        else col.Children.Add(CallRow(strip));
	        var tile = SportsUi.Tile(col, onAir ? "LiveBrush" : null);
	        // Setting the on-air strip and rebuilding moves the LiveBrush outline and the On Air
	        // tag to this tile.
	        tile.Tapped += (_, _) => { Events.OnAirStripID = strip.Id; Rebuild(); };
	        ToolTipService.SetToolTip(tile, L10n.Get("Put %@'s bout on the bout bug", strip.Name));
	        return tile;
	    }

	    private Microsoft.UI.Xaml.UIElement StateText(TournamentLiveBout bout, TournamentDivision d, (int? a, int? b) scores)
	    {
	        // A called bout shows Calling before its scores are looked at.
	        if (bout.IsCalled) return Kit.Label(L10n.Get("Calling"), 11, false, 0.7);
	        // Null scores compare false here. Example: with TouchesToWin 5, a pool bout at 5–3
	        // shows Bout over, while a non-pool bout at 5–3 still shows period and clock.
	        if ((scores.a >= d.TouchesToWin || scores.b >= d.TouchesToWin) && d.UsesPools)
	            return RecordingUi.Colored(L10n.Get("Bout over"), "SuccessBrush", 11, false);
	        var bits = new List<string>();
	        // If the sport has no periods and the bout has no clock, the label is an empty string.
	        if (SportKindInfo.Definition(Sport).HasPeriods) bits.Add($"P{bout.Period}");
	        if (Events.ClockSeconds(bout, Studio.Clock.UtcNow) is double t) bits.Add(SportsEventContent.ClockText(t));
	        return Kit.Mono(string.Join(" · ", bits), 11, 0.7);
	    }

	    // What the officials do at the strip: start the called bout, advance the leader, or fix the score from the menu.
	    private Microsoft.UI.Xaml.UIElement Actions(SportsStrip strip, TournamentLiveBout bout, TournamentMatch m, TournamentDivision d, (int? a, int? b) scores)
	    {
	        TournamentCompetitor? ca = d.CompetitorOf(m.A), cb = d.CompetitorOf(m.B);
	        // There is a leader only when both scores are known and differ. Example: 4–2 gives A's
	        // competitor, while 3–3 or a missing score gives null, and then no Advance button is
	        // shown.
	        var leader = scores.Item1 is int x && scores.Item2 is int y && x != y ? (x > y ? ca : cb) : null;
	        // The strip id is copied once so every menu lambda works on this strip.
	        Guid id = strip.Id;
	        var menu = new MenuFlyout();
	        // Each menu row runs its action and then rebuilds the card, so the new score or
	        // assignment shows at once.
	        void Row(string text, Action act) { var it = new MenuFlyoutItem { Text = text }; it.Click += (_, _) => { act(); Rebuild(); }; menu.Items.Add(it); }
	        if (ca != null) Row(L10n.Get("Advance %@", ca.Name), () => Events.Advance(id, ca.Id, BoutResult.Points));
	        if (cb != null) Row(L10n.Get("Advance %@", cb.Name), () => Events.Advance(id, cb.Id, BoutResult.Points));
	        menu.Items.Add(new MenuFlyoutSeparator());
	        // ScoreSide.First goes with competitor A and Second with B, matching the order of the
	        // side rows in Block.
	        Row(L10n.Get("+1 %@", TournamentCard.Surname(ca)), () => Events.AdjustScore(id, ScoreSide.First, 1));
	        Row(L10n.Get("−1 %@", TournamentCard.Surname(ca)), () => Events.AdjustScore(id, ScoreSide.First, -1));
	        Row(L10n.Get("+1 %@", TournamentCard.Surname(cb)), () => Events.AdjustScore(id, ScoreSide.Second, 1));
	        Row(L10n.Get("−1 %@", TournamentCard.Surname(cb)), () => Events.AdjustScore(id, ScoreSide.Second, -1));
	        menu.Items.Add(new MenuFlyoutSeparator());
	        Row(L10n.Get("Take Off %@", strip.Name), () => Events.ClearStrip(id));
	        var fix = new DropDownButton
	        {
	            Content = Kit.Label(L10n.Get("Fix Score"), 11, false, 1),
	            Padding = new Thickness(9, 3, 9, 3),
	            Flyout = menu,
	        };
	        ToolTipService.SetToolTip(fix, L10n.Get("Correct the score, advance either side, or take the bout off"));
	        // Start Bout exists only while the bout is called. A null here or a null leader button
	        // is passed to Flow in place of that button.
	        var start = bout.IsCalled ? EventUi.Button(L10n.Get("Start Bout"), () => { Events.StartBout(id); Rebuild(); }, true, true, null, true) : null;
	        var row = EventUi.Flow(start, leader != null ? EventUi.Button(L10n.Get("Advance %@", leader.Surname), () => { Events.Advance(id, leader.Id, BoutResult.Points); Rebuild(); }, true, true, null, true) : null, fix);
	        return row;
	    }

	    // An empty strip's idle state: a Call Bout picker fed from the ready, unassigned bouts of the selected division's
	    // current round, which assigns the chosen bout to this strip. Without a selection or a ready bout only the label shows.
	    private Microsoft.UI.Xaml.UIElement CallRow(SportsStrip strip)
	    {
	        TournamentDivision? d = Tournament.SelectedDivision;
	        int? ri = d?.CurrentRoundIndex;
	        // Ready means marked ready and not already assigned to any strip. Without a selected
	        // division or a current round the list is empty.
	        var ready = d != null && ri is int rr ? d.Rounds[rr].Matches.Where(m => m.IsReady && Tournament.StripOf(m.Id) == null).ToList() : new List<TournamentMatch>();
	        var row = new Grid { ColumnSpacing = 8 };
	        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
	        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
	        // The label reads Free only when at least one bout could be called here.
	        row.Children.Add(Kit.Label(ready.Count == 0 ? L10n.Get("No bout ready") : L10n.Get("Free"), 11.5, false, 0.7));
	        if (d != null && ready.Count > 0)
	        {
	            var flyout = new MenuFlyout();
	            // At most 30 ready bouts are offered in the picker.
	            foreach (TournamentMatch m in ready.Take(30))
	            {
	                var a = d.CompetitorOf(m.A); var b = d.CompetitorOf(m.B);
	                // Seeds are prefixed only when present. For example, seeds 3 and 14 give "3
	                // Surname – 14 Surname".
	                var item = new MenuFlyoutItem { Text = (m.SeedA is int sa ? sa + " " : "") + TournamentCard.Surname(a) + " – " + (m.SeedB is int sb ? sb + " " : "") + TournamentCard.Surname(b) };
	                // Copied into per-iteration locals so each item's Click assigns its own match,
	                // division and strip.
	                Guid matchID = m.Id, div = d.Id, stripID = strip.Id;
	                item.Click += (_, _) => { Events.Assign(matchID, div, stripID); Rebuild(); };
	                flyout.Items.Add(item);
	            }
	            var quick = new DropDownButton
	            {
	                Content = Kit.Label(L10n.Get("Call Bout…"), 11, false, 1),
	                Padding = new Thickness(9, 3, 9, 3),
	                Flyout = flyout,
	            };
	            ToolTipService.SetToolTip(quick, L10n.Get("Call the next bout to %@", strip.Name));
	            // The picker goes into the auto-width second column, to the right of the
	            // stretching label.
	            Grid.SetColumn(quick, 1);
	            row.Children.Add(quick);
	        }
	        return row;
	    }
	}
