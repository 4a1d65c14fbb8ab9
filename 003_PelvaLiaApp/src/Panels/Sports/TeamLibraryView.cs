/*
 * A two-column window for keeping a library of sports teams. The left column lists team buttons
 * with add and delete controls, and the right column edits the selected team's details, logo,
 * roster and staff. The view itself holds only the selected team's id and the last roster-import
 * report; every read and write of team data goes through a view model built from the shell's
 * studio. After a change, handlers call RefreshList or Refresh to rebuild the controls from the
 * view model's current state. A module initializer registers a factory that builds this view when
 * the "teams" window is shown.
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
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.App.Panels.Sports;

/// <summary>The team library: build a team's roster, colors, and names.</summary>
internal sealed class TeamLibraryView : UserControl
{
    private readonly TeamLibraryViewModel _vm;
    private readonly StackPanel _list;
    private readonly ContentControl _editor;
    private readonly TextBlock _problem;
    /// <summary>
    /// Id of the team in the editor, or null when there are no teams; Refresh shows a prompt
    /// whenever the view model finds no team for it.
    /// </summary>
    private Guid? _selected;
    /// <summary>
    /// Report text from the last roster import, shown under the roster. Clicking a team in the list
    /// clears it.
    /// </summary>
    private string? _importReport;

    /// <summary>
    /// Runs when the module loads, so the TeamLibrary factory is set before any caller needs it;
    /// each call builds a new view for the given shell.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() =>
        SportsWindows.TeamLibrary = shell => SportsWindows.Show("teams", L10n.Get("Team Library"),
            (900, 700), () => new TeamLibraryView(shell));

    public TeamLibraryView(Core.ViewModels.Shell.ShellViewModel shell)
    {
        _vm = new TeamLibraryViewModel(shell.Studio);
        _list = Kit.VStack(2);
        _editor = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _problem = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Opens on the first team, if there is one, so the editor is filled from the start.
        _selected = _vm.Teams.FirstOrDefault()?.Id;

        // Column 0 is a fixed 240-wide team list and column 1 takes the remaining width; row 0
        // sizes to the header and row 1 fills the rest.
        Grid Grid = new() { ColumnSpacing = 12, Padding = new Thickness(16) };
        Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        StackPanel Header = Kit.HStack(12, Kit.Label(L10n.Get("Team Library"), 22), _problem);
        // The header spans both columns, so the problem text sits beside the title above the list
        // and the editor.
        Grid.SetColumnSpan(Header, 2);
        Grid.Children.Add(Header);

        // The scrolling list takes the spare height and the add and delete buttons sit in an auto
        // row below it, so they stay in view however long the list grows.
        Grid List = new() { RowSpacing = 6 };
        List.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        List.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        List.Children.Add(RecordingUi.Scroll(_list));
        StackPanel Listing = Kit.HStack(4,
            Kit.IconButton("\uE710", L10n.Get("Add a team"), () => Add(), 12),
            Kit.IconButton("\uE738", L10n.Get("Delete the selected team"), () => Delete(), 12));
        Grid.SetRow(Listing, 1);
        List.Children.Add(Listing);
        Grid.SetRow(List, 1);
        Grid.Children.Add(List);

        ScrollViewer EditorScroll = RecordingUi.Scroll(_editor);
        Grid.SetRow(EditorScroll, 1);
        Grid.SetColumn(EditorScroll, 1);
        Grid.Children.Add(EditorScroll);

        Content = Grid;
        Refresh();
    }

    /// <summary>
    /// Rebuilds both the list and the editor. It is used when items are added or removed or the
    /// selection changes, because the editor's controls are built from a snapshot of the team.
    /// </summary>
    private void Refresh()
    {
        RefreshList();
        _editor.Content = _vm.Team(_selected) is { } team ? Editor(team)
            : Kit.Caption(L10n.Get("Choose a team, or add one."));
    }

    /// <summary>
    /// Rebuilds only the problem text and the team list. Edits that change what a list row shows
    /// call this instead of Refresh, so the editor field being typed in is not replaced.
    /// </summary>
    private void RefreshList()
    {
        _problem.Text = _vm.Problem ?? "";
        _list.Children.Clear();
        foreach (SportsTeam team in _vm.Teams.ToList())
        {
            // A local copy, so each Click handler keeps its own team's id.
            Guid id = team.Id;
            Button Button = new()
            {
                Content = Kit.HStack(8,
                    new Ellipse { Width = 10, Height = 10, Fill = Kit.Hex(team.PrimaryColorHex) },
                    Kit.VStack(1, Kit.Label(_vm.TeamTitle(team), 12), Kit.Mono(_vm.TeamDetail(team), 10, 0.8))),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            // Marks the selected team with the accent style.
            if (_selected == id)
                Button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            // Selecting a team drops the import report, then rebuilds so the editor shows that
            // team.
            Button.Click += (_, _) => { _selected = id; _importReport = null; Refresh(); };
            _list.Children.Add(Button);
        }
    }

    private UIElement Editor(SportsTeam team)
    {
        // Handlers capture the id, not the team object, and apply each change through the view
        // model by that id.
        Guid id = team.Id;
        StackPanel Stack = Kit.VStack(16);

        StackPanel Logo = Kit.HStack(8, Kit.Label(L10n.Get("Logo"), 12, false, 0.8));
        // The logo image appears only when the view model returns a path; that path is turned into
        // a Uri.
        if (_vm.LogoPath(team) is { } path)
            Logo.Children.Add(new Image { Source = new BitmapImage(new Uri(path)), Height = 32 });
        Logo.Children.Add(Kit.TextButton(L10n.Get("Choose…"), async () =>
        {
            string? picked = await Kit.PickFile(Kit.ImageTypes.ToArray());
            if (picked is null) return;
            // Logos are imported with the flag true and headshots with false. The name comes from
            // the id as an upper-case hyphenated GUID, for example
            // 3F2504E0-4F89-11D3-9A0C-0305E82C3301. A null result leaves the team unchanged.
            string? name = _vm.ImportPicture(picked, true, id.ToString("D").ToUpperInvariant());
            if (name is null) return;
            _vm.Change(id, t => t.LogoFilename = name);
            Refresh();
        }));
        if (team.LogoFilename is not null)
            Logo.Children.Add(Kit.TextButton(L10n.Get("Clear"), () => { _vm.Change(id, t => t.LogoFilename = null); Refresh(); }));

        // Name, sport and primary color appear in the list rows, so their handlers also call
        // RefreshList. Short name, organization and secondary color do not.
        Stack.Children.Add(RecordingUi.Group(L10n.Get("Team"),
            Kit.Row(L10n.Get("Name"), Kit.Field(L10n.Get("Name"), team.Name, t =>
            { _vm.Change(id, x => x.Name = t); RefreshList(); }, 240), 0),
            Kit.Row(L10n.Get("Short name"), Kit.Field(L10n.Get("Short name"), team.ShortName, t => _vm.SetShortName(id, t), 120), 0),
            Kit.Row(L10n.Get("Sport"), Kit.Combo(SportDefinition.AllSports, team.Sport,
                s => SportKindInfo.DisplayName(s), s => { _vm.Change(id, t => t.Sport = s); RefreshList(); }, 0), 0),
            Kit.Row(L10n.Get("Organization"), Kit.Field(L10n.Get("Organization"), _vm.OrganizationName(team),
                t => _vm.SetOrganizationName(team, t), 240), 0),
            Kit.ColorField(L10n.Get("Primary color"), team.PrimaryColorHex, c =>
            { _vm.Change(id, t => t.PrimaryColorHex = c); RefreshList(); }),
            Kit.ColorField(L10n.Get("Secondary color"), team.SecondaryColorHex, c => _vm.Change(id, t => t.SecondaryColorHex = c)),
            Logo));

        var Players = new List<UIElement>();
        foreach (SportsPlayer player in team.Players.ToList())
            Players.Add(PlayerRow(id, player));
        Players.Add(Kit.HStack(8,
            Kit.TextButton(L10n.Get("Add Player"), () => { _vm.AddPlayer(id); Refresh(); }),
            Kit.TextButton(L10n.Get("Import Roster CSV…"), async () =>
            {
                string? path = await Kit.PickFile(".csv", ".tsv", ".txt");
                if (path is null) return;
                string? csv = null;
                // If reading fails, csv stays null and is still passed to ImportRoster, whose
                // report replaces the previous one.
                try { csv = await File.ReadAllTextAsync(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                _importReport = _vm.ImportRoster(id, csv);
                Refresh();
            }, tip: L10n.Get("A spreadsheet saved as CSV, with a header row: number, first, last, position, class, hometown, club, consent"))));
        // The report survives later Refresh calls until another team is picked from the list.
        if (_importReport is not null)
            Players.Add(Kit.Mono(_importReport, 11, 0.8));
        Players.Add(Kit.Caption(L10n.Get("Headshots taken in a phone's Headshot Booth are matched by side and jersey number automatically. Consent must be on before a player's clips or details leave this Mac."), 11, 0.7));
        Stack.Children.Add(RecordingUi.Group(L10n.Get("Roster"), Players.ToArray()));

        var People = new List<UIElement>();
        foreach (SportsStaffMember member in team.Staff.ToList())
        {
            // A local copy, so each staff row's handlers target their own member.
            Guid mid = member.Id;
            People.Add(Kit.HStack(6,
                Kit.Field(L10n.Get("Name"), member.Name, t => _vm.ChangeStaff(id, mid, s => s.Name = t), 200),
                Kit.Combo(Enum.GetValues<SportsStaffRole>(), member.Role, SportsStaffRoleInfo.DisplayName,
                    r => _vm.ChangeStaff(id, mid, s => s.Role = r), 0),
                Kit.IconButton("\uE74D", L10n.Get("Remove"), () => { _vm.RemoveStaff(id, mid); Refresh(); }, 12)));
        }
        People.Add(Kit.TextButton(L10n.Get("Add Coach or Official"), () => { _vm.AddStaff(id); Refresh(); }));
        People.Add(Kit.Caption(L10n.Get("Code C1 shows the head coach, C2 the next coach. O1 shows the first official listed on either team."), 11, 0.7));
        Stack.Children.Add(RecordingUi.Group(L10n.Get("Coaches and Officials"), People.ToArray()));
        return Stack;
    }

    /// <summary>
    /// team is the owning team's id; the player row's handlers address the player by both ids.
    /// </summary>
    private UIElement PlayerRow(Guid team, SportsPlayer player)
    {
        Guid pid = player.Id;
        // The glyph depends on whether a headshot is already set.
        Button Headshot = Kit.IconButton(player.HeadshotFilename is null ? "\uE8FA" : "\uE77B",
            L10n.Get("Choose a headshot"), async () =>
            {
                string? picked = await Kit.PickFile(Kit.ImageTypes.ToArray());
                if (picked is null) return;
                // Works the same way as the logo import, but with the flag false and the file
                // named from the player's id.
                string? name = _vm.ImportPicture(picked, false, pid.ToString("D").ToUpperInvariant());
                if (name is null) return;
                _vm.ChangePlayer(team, pid, p => p.HeadshotFilename = name);
                Refresh();
            }, 12);
        // Field and consent edits only write through the view model and rebuild nothing. Removing
        // a player rebuilds the editor.
        return Kit.HStack(6,
            Kit.Field("#", player.Number, t => _vm.ChangePlayer(team, pid, p => p.Number = t), 44),
            Kit.Field(L10n.Get("First"), player.FirstName, t => _vm.ChangePlayer(team, pid, p => p.FirstName = t), 100),
            Kit.Field(L10n.Get("Last"), player.LastName, t => _vm.ChangePlayer(team, pid, p => p.LastName = t), 110),
            Kit.Field(L10n.Get("Position"), player.Position, t => _vm.ChangePlayer(team, pid, p => p.Position = t), 70),
            Kit.Field(L10n.Get("Class"), player.ClassYear, t => _vm.ChangePlayer(team, pid, p => p.ClassYear = t), 54),
            Headshot,
            Kit.Check(L10n.Get("Consent"), player.HasExportConsent,
                on => _vm.ChangePlayer(team, pid, p => p.HasExportConsent = on)),
            Kit.IconButton("\uE74D", L10n.Get("Remove"), () => { _vm.RemovePlayer(team, pid); Refresh(); }, 12));
    }

    private void Add()
    {
        // AddTeam returns the new team's id, which becomes the selection.
        _selected = _vm.AddTeam();
        Refresh();
    }

    private void Delete()
    {
        // With nothing selected there is nothing to delete.
        if (_selected is not { } team) return;
        _vm.DeleteTeam(team);
        // After a deletion the selection moves to the first remaining team, or to null if none are
        // left.
        _selected = _vm.Teams.FirstOrDefault()?.Id;
        Refresh();
    }
}
