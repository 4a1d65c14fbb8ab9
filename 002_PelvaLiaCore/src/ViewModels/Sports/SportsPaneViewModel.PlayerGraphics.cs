/*
 * Drives player graphics on program through the player graphics controller. Typed codes, the teams
 * and box-score toggles, and the per-side roster rows all become code strings. These are handed to
 * the controller's Show along with the scoreboard unlock flag, and Hide takes the graphic down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Sports;

public sealed partial class SportsPaneViewModel
{
  // ---- Player graphics -----------------------------------------------------------

  private PlayerGraphicsController Teams => _studio.SportsTeams;

  public bool PlayerShowing => Teams.IsShowing;

  public string PlayerSummary => PlayerShowing ? L10n.Get("Player graphic on program") : L10n.Get("Nothing on program");

  public string CodePlaceholder => "HL23, AR35, C1, VS, BOX";

  public string CodeHelp => L10n.Get(
    "L23 lower third · R35 full reveal · H or A (V) first picks Home or Away: HL23, AL23 · C1 coach · O1 official · VS teams · VS23-15 two players · BOX box score. Or pick a player from the Roster below.");

  public string? PlayerMessage => Teams.LastMessage;

  /// <summary>
  /// Trims the typed code first, so spaces around " HL23 " don't change what is shown. The returned
  /// bool comes straight from the controller.
  /// </summary>
  public bool ShowCode(string code) => Teams.Show(code.Trim(), HasScoreboard);

  public void HidePlayerGraphic() => Teams.Hide();

  public bool TeamsOn => Teams.IsShowingTeams;
  public bool BoxScoreOn => Teams.IsShowingBoxScore;

  public void ToggleTeams()
  {
    // The toggles reuse the VS and BOX codes listed in CodeHelp, so they follow the same path as a
    // typed code.
    if (TeamsOn) Teams.Hide();
    else Teams.Show("VS", HasScoreboard);
  }

  public void ToggleBoxScore()
  {
    if (BoxScoreOn) Teams.Hide();
    else Teams.Show("BOX", HasScoreboard);
  }

  public string SideTitle(ScoreSide side) => side == ScoreSide.First
    ? L10n.Get("Home · %@", _studio.SportsScoreboardSettings.FirstShortName)
    : L10n.Get("Away · %@", _studio.SportsScoreboardSettings.SecondShortName);

  public IReadOnlyList<PlayerRow> Roster(ScoreSide side)
  {
    // Home reads the first team id and away the second. A side with no matching team gets an empty
    // roster.
    var team = Teams.TeamById(side == ScoreSide.First ? _studio.SportsScoreboardSettings.FirstTeamID : _studio.SportsScoreboardSettings.SecondTeamID);
    if (team is null) return [];
    var letter = side == ScoreSide.First ? "H" : "A";

    // Numbers are strings sorted with numeric ordering in the current culture, so "2" comes before
    // "10". The name is trimmed, so a missing first or last name leaves no stray space. Each row
    // carries its ready codes: home player 23 gets HL23 and HR23.
    return [.. team.Players
      .OrderBy(p => p.Number, StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CompareOptions.NumericOrdering))
      .Select(p => new PlayerRow(p.Number, (p.FirstName + " " + p.LastName).Trim(), side, $"{letter}L{p.Number}", $"{letter}R{p.Number}"))];
  }
}
