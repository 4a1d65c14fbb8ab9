/*
 * Builds the players card from SportsPaneViewModel: a code box that shows a player graphic, Teams
 * and Box Score toggles, an expandable roster for both sides with per-player lower-third and
 * reveal buttons, and, when allowed, an add-player form. Two fields hold UI state that Build does
 * not get from the view model, the roster's open state and the side picked for a new player, so
 * both survive each Rebuild.
 */
namespace PelvaLia.App.Panels.Sports;

using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Sports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using Windows.Foundation;

/// <summary>Players and teams: codes, the rosters, and adding a player.</summary>
sealed class PlayersCard : SignatureCard
{
    readonly SportsPaneViewModel _vm;
    bool _rosterOpen;
    ScoreSide _addSide = ScoreSide.First;

    public PlayersCard(SportsPaneViewModel vm) => _vm = vm;

    /// <summary>
    /// Rosters enter the hash only as their counts for the two sides.
    /// </summary>
    protected override int Signature()
        => HashCode.Combine(_vm.PlayerShowing, _vm.TeamsOn, _vm.BoxScoreOn, _vm.PlayerMessage,
                            _vm.Roster(ScoreSide.First).Count, _vm.Roster(ScoreSide.Second).Count);

    protected override UIElement Build()
    {
        var panel = Kit.VStack(8);

        Microsoft.UI.Xaml.Controls.TextBox code = new()
        {
            PlaceholderText = _vm.CodePlaceholder,
            FontFamily      = (FontFamily)Application.Current.Resources["MonoFont"],
            MinWidth        = 150,
        };

        // Clears the box only when the view model accepts the code, so a rejected code stays for
        // editing; Rebuild runs either way so the card shows the view model's new state.
        void ShowCode()
        {
            if (_vm.ShowCode(code.Text))
                code.Text = "";
            Rebuild();
        }

        ToolTipService.SetToolTip(code, _vm.CodeHelp);
        // Pressing Enter in the box does the same as the Show pill.
        code.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) ShowCode(); };

        StackPanel pageBar = Kit.HStack(6, code,
            SportsUi.Pill(L10n.Get("Show"), ShowCode, true));
        // The take-off button exists only while a player graphic is showing.
        if (_vm.PlayerShowing)
            pageBar.Children.Add(Kit.IconButton("\uE894", L10n.Get("Take the player graphic off program"),
                () => { _vm.HidePlayerGraphic(); Rebuild(); }));
        panel.Children.Add(pageBar);

        panel.Children.Add(SportsUi.Flow(
            SportsUi.Pill(L10n.Get("Teams"), () => { _vm.ToggleTeams(); Rebuild(); }, _vm.TeamsOn),
            SportsUi.Pill(L10n.Get("Box Score"), () => { _vm.ToggleBoxScore(); Rebuild(); }, _vm.BoxScoreOn)));

        if (_vm.PlayerMessage is { } message)
            panel.Children.Add(RecordingUi.Colored(message, "WarningBrush", 11, true));

        panel.Children.Add(Roster());
        if (_vm.ShowsAddPlayer)
            panel.Children.Add(AddPlayer());

        return panel;
    }

    UIElement Roster()
    {
        var list = Kit.VStack(8);
        foreach (var side in new[] { ScoreSide.First, ScoreSide.Second })
        {
            list.Children.Add(Kit.Label(_vm.SideTitle(side), 11, bold: true, opacity: 1));
            foreach (var player in _vm.Roster(side))
            {
                // Each button sends that player's own code to ShowCode; its tip combines the first
                // character of the code with the player's number.
                var row = Kit.HStack(8,
                    Kit.Mono("#" + player.Number, 10, 0.8),
                    Kit.Label(player.Name, 12, opacity: 1),
                    SportsUi.Pill(L10n.Get("Lower Third"), () => { _vm.ShowCode(player.LowerThirdCode); Rebuild(); },
                        tip: L10n.Get("Show code %@L%@", player.LowerThirdCode[..1], player.Number)),
                    SportsUi.Pill(L10n.Get("Reveal"), () => { _vm.ShowCode(player.RevealCode); Rebuild(); },
                        tip: L10n.Get("Show code %@R%@", player.RevealCode[..1], player.Number)));
                list.Children.Add(row);
            }
        }
        // Remembered per card, so rebuilding the card does not snap the roster shut.
        Expander expander = new()
        {
            Header = Kit.Label(L10n.Get("Roster"), 12, opacity: 1),
            Content = new ScrollViewer { Content = list, MaxHeight = 220 },
            IsExpanded = _rosterOpen,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Expanding and Collapsed keep _rosterOpen in step with the user, and IsExpanded reads it
        // back on the next build.
        expander.Expanding += (_, _) => _rosterOpen = true;
        expander.Collapsed += (_, _) => _rosterOpen = false;
        return expander;
    }

    UIElement AddPlayer()
    {
        // The combo writes the chosen side to _addSide without a Rebuild, and the next build
        // starts from it.
        var side = Kit.Combo(new[] { ScoreSide.First, ScoreSide.Second }, _addSide, _vm.SideTitle,
                             s => _addSide = s);
        // The fields' change handlers do nothing; the Add pill reads their text directly when
        // pressed.
        Microsoft.UI.Xaml.Controls.TextBox number = Kit.Field("#", "", _ => { }, width: 50);
        ToolTipService.SetToolTip(number, L10n.Get("Jersey number"));
        Microsoft.UI.Xaml.Controls.TextBox position = Kit.Field(L10n.Get("Position"), "", _ => { }, width: 90);
        Microsoft.UI.Xaml.Controls.TextBox first    = Kit.Field(L10n.Get("First name"), "", _ => { }, width: 100);
        Microsoft.UI.Xaml.Controls.TextBox last     = Kit.Field(L10n.Get("Last name"), "", _ => { }, width: 100);
        var add = SportsUi.Pill(L10n.Get("Add"), () =>
        {
            // Fields are cleared and the card rebuilt only when AddPlayer returns true; otherwise
            // the typed values stay in place.
            if (_vm.AddPlayer(_addSide, number.Text, first.Text, last.Text, position.Text))
            {
                number.Text = position.Text = first.Text = last.Text = "";
                Rebuild();
            }
        }, tip: L10n.Get("Add this player to the team's roster in the Team Library"));

        return Kit.VStack(6,
            Kit.Label(L10n.Get("Add Player"), 11, bold: true, opacity: 1),
            side,
            SportsUi.Flow(number, position, first, last, add));
    }
}
