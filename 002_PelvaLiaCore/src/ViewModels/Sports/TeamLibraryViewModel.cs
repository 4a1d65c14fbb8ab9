/*
 * Edits the sports team library that the studio's team controller holds: teams, their
 * organization, players, coaching staff, logos and headshots. Each change to library records goes
 * through Players.Edit with a lambda that changes the library. Change narrows that to one team
 * found by id and does nothing when no team has the id. Reads come straight from Players.Library.
 * Picture imports copy files into the controller's folders and keep the latest copy failure for
 * PictureProblem, while roster imports parse CSV text and merge it into one team's players.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>The team and roster library under Scoreboard. Everything written lands
/// in the shared library.</summary>
public sealed class TeamLibraryViewModel
{
    private readonly Studio _studio;
    private PlayerGraphicsController Players => _studio.SportsTeams;

    public TeamLibraryViewModel(Studio studio) => _studio = studio;

    /// <summary>Why the library is unavailable, when there is a reason.</summary>
    public string? Problem => Players.LibraryProblem ?? Players.LastMessage;

    public IReadOnlyList<SportsTeam> Teams => Players.Library.Teams;
    public SportsTeam? Team(Guid? id) => Players.TeamById(id);

    /// <summary>
    /// The localized "New Team" is only shown for an empty name; the stored name stays empty.
    /// </summary>
    public string TeamTitle(SportsTeam team) => team.Name.Length == 0
        ? L10n.Get("New Team") : team.Name;

    public string TeamDetail(SportsTeam team) =>
        L10n.Get("%@ · %lld players", SportKindInfo.DisplayName(team.Sport), team.Players.Count);

    public Guid AddTeam()
    {
        // The id is made outside the edit lambda so it can be returned to the caller.
        var id = Guid.NewGuid();
        Players.Edit(lib =>
        {
            // A team needs an organization id, so an empty library first gets a default
            // organization, and a new team always joins the first organization in the list.
            if (lib.Organizations.Count == 0)
                lib.Organizations.Add(new SportsOrganization { Name = L10n.Get("My School") });
            lib.Teams.Add(new SportsTeam
            {
                Id = id,
                OrganizationID = lib.Organizations[0].Id,
                Sport = _studio.SportsScoreboardSettings.Sport,
                PrimaryColorHex = "#1E3A8A",
                SecondaryColorHex = "#FFFFFF",
            });
        });
        return id;
    }

    /// <summary>
    /// An unknown id removes nothing.
    /// </summary>
    public void DeleteTeam(Guid id) => Players.Edit(lib => lib.Teams.RemoveAll(t => t.Id == id));

    public void Change(Guid team, Action<SportsTeam> change) => Players.Edit(lib =>
    {
        if (lib.Teams.FirstOrDefault(t => t.Id == team) is { } t) change(t);
    });

    // --- Organization: shared across the school's teams ----------------------

    public string OrganizationName(SportsTeam team) =>
        Players.Library.Organizations.FirstOrDefault(o => o.Id == team.OrganizationID)?.Name ?? "";

    /// <summary>
    /// Organizations are shared, so this renames it for every team pointing at it; a team whose
    /// organization id matches none is left unchanged.
    /// </summary>
    public void SetOrganizationName(SportsTeam team, string name) => Players.Edit(lib =>
    {
        if (lib.Organizations.FirstOrDefault(o => o.Id == team.OrganizationID) is { } org) org.Name = name;
    });

    /// <summary>
    /// Keeps at most the first 15 characters, upper-cased: "Westfield Wildcats" becomes "WESTFIELD
    /// WILDC".
    /// </summary>
    public void SetShortName(Guid team, string text) =>
        Change(team, t => t.ShortName = text[..Math.Min(text.Length, 15)].ToUpperInvariant());

    // --- Logos and headshots --------------------------------------------------

    public string? LogoPath(SportsTeam team) => Players.LogoPath(team);

    public string? HeadshotPath(SportsPlayer player)
    {
        // Null when the player has no headshot name or the named file is no longer in the folder.
        if (player.HeadshotFilename is not { } name) return null;
        var path = Path.Combine(Players.HeadshotsFolder, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Copies a picture into the library's folder for it and returns the
    /// file name the team record points at. Copies, rather than linking: a logo
    /// must keep working on a machine that has none of the source folder.</summary>
    public string? ImportPicture(string source, bool logo, string baseName)
    {
        var folder = logo ? Players.LogosFolder : Players.HeadshotsFolder;
        // The extension is lower-cased without its dot, and "png" is used when the source has
        // none, so "Crest.JPG" with base name "team1" becomes "team1.jpg".
        var ext = Path.GetExtension(source).TrimStart('.').ToLowerInvariant();
        var name = baseName + "." + (ext.Length == 0 ? "png" : ext);
        try
        {
            Directory.CreateDirectory(folder);
            // Importing again under the same base name replaces the earlier file.
            File.Copy(source, Path.Combine(folder, name), overwrite: true);
            return name;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are caught here; a later successful import does not
            // clear this message.
            _lastPictureProblem = L10n.Get("The picture could not be copied: %@", e.Message);
            return null;
        }
    }

    private string? _lastPictureProblem;
    public string? PictureProblem => _lastPictureProblem;

    // --- Players -------------------------------------------------------------

    public void AddPlayer(Guid team) => Change(team, t => t.Players.Add(new SportsPlayer()));

    public void ChangePlayer(Guid team, Guid player, Action<SportsPlayer> change) =>
        Change(team, t =>
        {
            if (t.Players.FirstOrDefault(p => p.Id == player) is { } p) change(p);
        });

    public void RemovePlayer(Guid team, Guid player) =>
        Change(team, t => t.Players.RemoveAll(p => p.Id == player));

    /// <summary>Merges a roster spreadsheet into the team: rows match a player by
    /// number plus last name, so re-importing a season's file updates it rather
    /// than doubling the squad.</summary>
    public string ImportRoster(Guid team, string csv)
    {
        if (csv is null) return L10n.Get("That file could not be read.");
        var imported = RosterCsv.Parse(csv);
        if (imported.Count == 0) return L10n.Get("No players found. The first row must name the columns, such as number, first, last.");
        var added = 0; var updated = 0;
        Change(team, t =>
        {
            foreach (var player in imported)
            {
                // Matching is an exact string compare, so "7" and "07" differ, and a row without a
                // number never matches and is always added.
                var existing = player.Number.Length > 0
                    ? t.Players.FindIndex(p => p.Number == player.Number && p.LastName == player.LastName)
                    : -1;
                if (existing >= 0)
                {
                    // Keep the headshot and consent already gathered;
                    // the file does not carry either.
                    var current = t.Players[existing];
                    // Taking the existing id keeps anything that refers to the player by id
                    // pointing at the updated entry; consent stays granted if either side had it.
                    player.Id = current.Id;
                    player.HeadshotFilename = current.HeadshotFilename;
                    player.HasExportConsent = player.HasExportConsent || current.HasExportConsent;
                    // Every other field now comes from the imported row.
                    t.Players[existing] = player;
                    updated++;
                }
                else { t.Players.Add(player); added++; }
            }
        });
        // When no team has that id, the merge step never runs and the message reads 0 added, 0
        // updated.
        return L10n.Get("%lld players added, %lld updated.", added, updated);
    }

    // --- Coaching staff ------------------------------------------------------

    public void AddStaff(Guid team) => Change(team,
        t => t.Staff.Add(new SportsStaffMember { Role = SportsStaffRole.HeadCoach }));

    public void ChangeStaff(Guid team, Guid member, Action<SportsStaffMember> change) =>
        Change(team, t =>
        {
            if (t.Staff.FirstOrDefault(s => s.Id == member) is { } s) change(s);
        });

    public void RemoveStaff(Guid team, Guid member) =>
        Change(team, t => t.Staff.RemoveAll(s => s.Id == member));
}
