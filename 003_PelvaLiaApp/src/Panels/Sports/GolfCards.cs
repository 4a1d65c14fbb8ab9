/*
 * Three cards for running a golf event, each reading the shared Settings.Golf state and writing
 * changes through Events before calling Rebuild to redraw itself. The groups card lists pairings
 * with their hole and camera, and lets the operator pick the featured group and assign a camera
 * per group. The on-camera card shows the featured group's players with their scores, picks the
 * featured player and toggles the player bug graphic. The field card imports the field from a CSV
 * file, adds players by hand and sets the round. Each card's Signature folds the values its Build
 * output shows into one hash.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Sports;

/// <summary>Organize groups → camera.</summary>
internal sealed class GolfGroupsCard : EventCard
{
    public GolfGroupsCard(Studio studio) : base(studio) { }

    private GolfEvent Golf => Settings.Golf;

    /// <summary>
    /// With five groups, two of them assigned a camera, this reads "5 groups · 2 on camera".
    /// </summary>
    public string Summary => L10n.Get("%lld groups · %lld on camera", Golf.Groups.Count, Golf.Groups.Count(g => g.CameraID.HasValue));

    /// <summary>
    /// Each player's count of non-null scores is hashed, so entering a score changes the signature
    /// even when no group field changes.
    /// </summary>
    protected override int Signature()
        => HashCode.Combine(Golf.FeaturedGroup,
            Fold(Golf.Groups.Select(g => HashCode.Combine(g.Number, g.Hole, g.CameraID))),
            Fold(Golf.Players.Select(p => HashCode.Combine(p.Id, p.Scores.Count(x => x is not null)))));

    protected override UIElement Build()
    {
        // With no groups there are no rows, so only the hint is returned.
        if (Golf.Groups.Count == 0)
            return EventUi.Note(L10n.Get("Groups come from the field file's group column."));

        // The button rows reuse the first three widths, so Group, Players and Hole line up under
        // these headings.
        double[] columns = [40, 0, 36, 70];
        var root = Kit.VStack(2,
            EventUi.Row(columns,
                EventUi.Heading(L10n.Get("Group")),
                EventUi.Heading(L10n.Get("Players")),
                EventUi.Heading(L10n.Get("Hole")),
                EventUi.Heading(L10n.Get("Camera"))));

        // Sorting on a bool puts true first, so groups with a camera lead, then by number: groups
        // 1 (no camera), 2 and 3 (camera) list as 2, 3, 1.
        foreach (GolfGroup group in Golf.Groups.OrderByDescending(g => g.CameraID.HasValue).ThenBy(g => g.Number))
        {
            // The number is copied into a local for the click handler below to capture.
            int number = group.Number;
            bool featured = number == Golf.FeaturedGroup;
            // The slowest player's progress decides the label. DefaultIfEmpty(0) keeps Min from
            // throwing on a group with no players. If ThruLabel yields "F", that is shown;
            // otherwise the group's stored hole is shown.
            string thru = GolfScoring.ThruLabel(Golf.PlayersIn(group.Number).Select(GolfScoring.Thru).DefaultIfEmpty(0).Min(), Golf.Holes.Count) == "F"
                ? "F"
                : group.Hole.ToString();

            var select = new Button
            {
                Content = EventUi.Row([40, 0, 36],
                    EventUi.Cell(group.Number.ToString(), 12.5, true, 1, false, true),
                    EventUi.Cell(string.Join(" · ", Golf.PlayersIn(group.Number).Select(p => p.Surname))),
                    EventUi.Cell(thru, 12, false, 1, true, true)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
            };
            ToolTipService.SetToolTip(select, L10n.Get("Make group %lld the featured group", group.Number));
            // Featuring a group changes which row is highlighted, so the card rebuilds right away.
            select.Click += (_, _) => { Events.FeatureGroup(number); Rebuild(); };

            var row = new Grid
            {
                ColumnSpacing = 6,
                Background = featured ? Kit.Hex("#FF453A", 30) : null,
            };
            // The star column lets the select button fill the row, and the auto column sizes to
            // the camera menu.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(select);
            UIElement menu = CameraMenu(group);
            // Grid.SetColumn takes a FrameworkElement, while CameraMenu returns the DropDownButton
            // typed as UIElement.
            Grid.SetColumn((FrameworkElement)menu, 1);
            row.Children.Add(menu);
            root.Children.Add(row);
        }

        root.Children.Add(EventUi.Note(L10n.Get("Tap a group to make it the featured group.")));
        return root;
    }

    private UIElement CameraMenu(GolfGroup group)
    {
        var menu = new MenuFlyout();
        // Each item's handler captures its own camera value and a copy of the group number.
        void Add(string text, Guid? camera)
        {
            var item = new MenuFlyoutItem { Text = text };
            int n = group.Number;
            item.Click += (_, _) => { Events.SetGroupCamera(n, camera); Rebuild(); };
            menu.Items.Add(item);
        }
        // Choosing this item passes null and clears the group's camera.
        Add(L10n.Get("No Camera"), null);
        menu.Items.Add(new MenuFlyoutSeparator());
        foreach ((Guid id, string name) in EventUi.Cameras(Studio))
            Add(name, id);

        // The button shows the assigned camera's name, or a dash when none is set.
        var label = Kit.Label(group.CameraID is Guid c ? EventUi.CameraName(Studio, c) : "–", 11, bold: true);
        var button = new DropDownButton { Content = label, Flyout = menu, MinWidth = 64, Padding = new Thickness(6, 2, 6, 2) };
        ToolTipService.SetToolTip(button, L10n.Get("Which camera has this group"));
        return button;
    }
}

/// <summary>Pick the player.</summary>
internal sealed class GolfOnCameraCard : EventCard
{
    public GolfOnCameraCard(Studio studio) : base(studio) { }

    private GolfEvent Golf => Settings.Golf;

    /// <summary>
    /// Yields "No one featured" when no standing matches FeaturedPlayerID. Otherwise it gives the
    /// name, plus the on-air note while the player bug is showing.
    /// </summary>
    public string Summary
        => GolfScoring.Leaderboard(Golf).FirstOrDefault(r => r.Player.Id == Golf.FeaturedPlayerID) is { } r
            ? r.Player.Name + (Events.IsOn(SportsEventGraphic.GolfPlayerBug) ? L10n.Get(" · bug on air") : "")
            : L10n.Get("No one featured");

    /// <summary>
    /// Hashing each standing's total and thru redraws the card when any score moves, not only the
    /// featured player's.
    /// </summary>
    protected override int Signature()
        => HashCode.Combine(Golf.FeaturedGroup, Golf.FeaturedPlayerID, Events.IsOn(SportsEventGraphic.GolfPlayerBug),
            Fold(GolfScoring.Leaderboard(Golf).Select(r => HashCode.Combine(r.Player.Id, r.Total, r.Thru))));

    protected override UIElement Build()
    {
        // The leaderboard is computed once here and reused for every lookup below.
        var board = GolfScoring.Leaderboard(Golf);
        // With no featured group the list is empty and no player cards are drawn.
        var group = Golf.FeaturedGroup is int n ? Golf.PlayersIn(n) : [];
        var current = board.FirstOrDefault(r => r.Player.Id == Golf.FeaturedPlayerID);
        var root = Kit.VStack(8);

        if (group.Count > 0)
        {
            var cards = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
            foreach (GolfPlayer player in group)
            {
                var line = board.FirstOrDefault(r => r.Player.Id == player.Id);
                bool featured = player.Id == Golf.FeaturedPlayerID;
                // A player missing from the leaderboard gets an empty detail line.
                string detail = line is null ? "" : $"{GolfScoring.ToParLabel(line.Total)} {L10n.Get("thru")} {GolfScoring.ThruLabel(line.Thru, Golf.Holes.Count)}";
                var card = new Button
                {
                    Content = Kit.VStack(1, Kit.Label(player.Surname, 12.5, bold: true), Kit.Label(detail, 10.5, opacity: 0.7)),
                    Padding = new Thickness(10, 6, 10, 6),
                    BorderThickness = new Thickness(featured ? 2 : 1),
                };
                // The featured player's card gets a thicker border in the success colour.
                if (featured) card.BorderBrush = RecordingUi.Brush("SuccessBrush");
                Guid id = player.Id;
                card.Click += (_, _) => { Events.FeaturePlayer(id); Rebuild(); };
                cards.Children.Add(card);
            }
            root.Children.Add(cards);
        }

        // The badge and name tile appear only when the featured player is found in the
        // leaderboard.
        if (current is not null)
        {
            var badge = new Border
            {
                Child = SportsUi.Centered(SportsUi.Big(GolfScoring.ToParLabel(current.Total), 20, "InkBrush")),
                MinWidth = 50, Height = 44, CornerRadius = new CornerRadius(6),
                Background = RecordingUi.Brush(current.Total < 0 ? "LiveBrush" : "InkTertiaryBrush"),
            };
            // The cast requires SportsUi.Centered to return the TextBlock from Big as the badge
            // child; anything else throws InvalidCastException.
            var par = (TextBlock)badge.Child;
            par.HorizontalAlignment = HorizontalAlignment.Center;
            // Opaque white text is forced over both badge backgrounds.
            par.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
            root.Children.Add(SportsUi.Tile(Kit.HStack(10,
                badge,
                Kit.VStack(1,
                    Kit.Label(current.Player.Name.ToUpperInvariant(), 14, bold: true),
                    Kit.Caption((current.Position == 1 ? L10n.Get("Leader · ") : "")
                        + L10n.Get("Thru %@ · Today %@", GolfScoring.ThruLabel(current.Thru, Golf.Holes.Count), GolfScoring.ToParLabel(current.Today)))))));
        }

        bool onAir = Events.IsOn(SportsEventGraphic.GolfPlayerBug);
        var more = new MenuFlyout();
        // The menu lists at most the first 40 standings.
        foreach (GolfStanding row in board.Take(40))
        {
            Guid id = row.Player.Id;
            var item = new MenuFlyoutItem { Text = $"{row.PositionLabel}  {row.Player.Name}  {GolfScoring.ToParLabel(row.Total)}" };
            item.Click += (_, _) => { Events.FeaturePlayer(id); Rebuild(); };
            more.Items.Add(item);
        }
        // Take is disabled until a player is featured. Clear both hides the bug and unsets the
        // featured player.
        root.Children.Add(EventUi.Flow(
            EventUi.Button(onAir ? L10n.Get("Take Off Player Bug") : L10n.Get("Take Player Bug"),
                () => { Events.Toggle(SportsEventGraphic.GolfPlayerBug); Rebuild(); }, enabled: current is not null),
            EventUi.Button(L10n.Get("Clear"), () => { Events.Hide(SportsEventGraphic.GolfPlayerBug); Events.FeaturePlayer(null); Rebuild(); }, primary: false),
            new DropDownButton { Content = Kit.Label(L10n.Get("Other Player…"), 12), Flyout = more }));
        return root;
    }
}

internal sealed class GolfFieldCard : EventCard
{
    /// <summary>
    /// Whether the add-player form is open; toggled by the Add Player button.
    /// </summary>
    private bool _adding;
    /// <summary>
    /// The form's text is kept in fields so it survives the rebuilds that recreate the inputs.
    /// </summary>
    private string _name = "";
    private string _group = "";
    private string _toPar = "";

    public GolfFieldCard(Studio studio) : base(studio) { }

    private GolfEvent Golf => Settings.Golf;
    public string Summary => L10n.Get("%lld players loaded", Golf.Players.Count);

    /// <summary>
    /// Typed form text is left out of the hash, so typing alone does not change the signature.
    /// </summary>
    protected override int Signature()
        => HashCode.Combine(_adding, Golf.Players.Count, Golf.Groups.Count, Golf.SourceFile, Golf.Round, Events.LastMessage);

    protected override UIElement Build()
    {
        var root = Kit.VStack(8);
        // The file line appears only after a source file name has been recorded.
        if (Golf.SourceFile.Length > 0)
            root.Children.Add(EventUi.FileLine("CSV", Golf.SourceFile, L10n.Get("%lld players · %lld pairings", Golf.Players.Count, Golf.Groups.Count)));

        // Import is async; discarding its task lets the click handler return while the picker is
        // open.
        root.Children.Add(EventUi.Flow(
            EventUi.Button(L10n.Get("Load Field…"), () => _ = Import()),
            EventUi.Button(L10n.Get("Add Player"), () => { _adding = !_adding; Rebuild(); }, primary: false),
            EventUi.Button(L10n.Get("Load Sample Event"), () => { Events.LoadSample(); Rebuild(); },
                primary: false, tip: L10n.Get("The Pinecrest Invitational from the mockup"))));

        if (_adding)
        {
            root.Children.Add(Kit.VStack(4,
                Kit.Field(L10n.Get("Name"), _name, v => _name = v),
                Kit.HStack(6,
                    Kit.Field(L10n.Get("Group"), _group, v => _group = v, width: 70),
                    Kit.Field(L10n.Get("To par before today: -7, E"), _toPar, v => _toPar = v)),
                EventUi.Button(L10n.Get("Add Player"), () =>
                {
                    // A blank or whitespace-only name adds nothing and leaves the form as typed.
                    if (string.IsNullOrWhiteSpace(_name)) return;
                    // A group that does not parse as an integer becomes 0. The to-par text is
                    // passed through unparsed.
                    Events.AddGolfPlayer(_name, int.TryParse(_group, out int g) ? g : 0, _toPar);
                    // The group is kept, so several players for one group can be added without
                    // retyping it.
                    _name = ""; _toPar = "";
                    Rebuild();
                })));
        }

        var round = new NumberBox { Value = Golf.Round, Minimum = 1, Maximum = 6, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, SmallChange = 1 };
        // NaN arrives when the box is cleared and is ignored. Truncation and Math.Max keep the
        // round at least 1, so 2.7 stores 2.
        round.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) Events.Edit(x => x.Golf.Round = Math.Max(1, (int)e.NewValue)); };
        root.Children.Add(Kit.HStack(8, Kit.Label(L10n.Get("Round"), 12), round));

        root.Children.Add(EventUi.Divider());
        root.Children.Add(EventUi.Heading(L10n.Get("Other groups")));
        root.Children.Add(EventUi.Note(L10n.Get("Only the featured group is keyed here; other groups' scores come in with the field file, or from a scoring feed once its format is verified.")));
        root.Children.Add(EventUi.Note(L10n.Get("Scoring-feed format: to verify")));
        // Messages such as an import read error recorded through Events.Note appear here.
        if (Events.LastMessage is { } note)
            root.Children.Add(EventUi.Note(note));
        return root;
    }

    private async Task Import()
    {
        // A null path means the picker was cancelled, and nothing changes.
        string? path = await Kit.PickFile(".csv");
        if (path is null) return;
        // Only the file name is kept as the source. An IOException's message goes to Events.Note
        // instead of failing the import silently.
        try { Events.ImportGolfField(await File.ReadAllTextAsync(path), Path.GetFileName(path)); }
        catch (IOException e) { Events.Note(e.Message); }
        // Rebuild runs after both a successful import and a caught read error, so the message or
        // new field shows.
        Rebuild();
    }
}
