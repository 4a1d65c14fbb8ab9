using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// A team: name, abbreviation, colours, roster.
/// </summary>
public sealed class SportsTeam : ITolerant
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The default is a fresh id that matches no organization, so TeamsIn finds the team nowhere
    /// until this is set.
    /// </summary>
    public Guid OrganizationID { get; set; } = Guid.NewGuid();

    /// <summary>Which sport this team plays.</summary>
    public SportKind Sport { get; set; }

    public string Name { get; set; } = "";

    public string ShortName { get; set; } = "";

    public string? LogoFilename { get; set; }

    /// <summary>
    /// Colours are "#RRGGBB" text.
    /// </summary>
    public string PrimaryColorHex { get; set; } = "#1E3A8A";

    public string SecondaryColorHex { get; set; } = "#FFFFFF";

    public System.Collections.Generic.List<SportsPlayer> Players { get; set; } = new();

    public System.Collections.Generic.List<SportsStaffMember> Staff { get; set; } = new();

    /// <summary>The players wearing a number, in roster order.</summary>
    public System.Collections.Generic.IReadOnlyList<SportsPlayer> PlayersWearing(string number)
    {
        // Only spaces and tabs are trimmed, and only from the query. The comparison is exact and
        // ordinal, so "7" and "07" differ, and all duplicates are returned.
        var wanted = number.Trim(' ', '\t');
        return Players.Where(p => p.Number == wanted).ToList();
    }
}

/// <summary>The organization and team library — one JSON document.</summary>
public sealed class TeamLibrary : ITolerant
{
    public System.Collections.Generic.List<SportsOrganization> Organizations { get; set; } = new();

    public System.Collections.Generic.List<SportsTeam> Teams { get; set; } = new();

    /// <summary>The teams in an organization, in library order.</summary>
    public System.Collections.Generic.IReadOnlyList<SportsTeam> TeamsIn(Guid organizationId) =>
        Teams.Where(t => t.OrganizationID == organizationId).ToList();

    /// <summary>The teams of a sport, in library order.</summary>
    public System.Collections.Generic.IReadOnlyList<SportsTeam> TeamsPlaying(SportKind sport) =>
        Teams.Where(t => t.Sport == sport).ToList();
}

/// <summary>
/// Persistence for the library.  One document; a missing file is an empty library.
/// </summary>
public sealed class TeamLibraryStore(string fileName)
{
    /// <summary>The library's default file under the app data directory.</summary>
    public static string DefaultPath(string appDataDirectory) =>
        Path.Combine(appDataDirectory, "Sports", "TeamLibrary.json");

    public string FileName { get; } = fileName;

    /// <summary>The library read from disk.  A decode failure propagates: the editor decides.</summary>
    public TeamLibrary Load()
    {
        // A missing file gives an empty library. A root that is present but not an object, such as
        // an array, throws.
        if (SportsFiles.LoadElement(FileName) is not { } root) return new();
        return root.ValueKind == JsonValueKind.Object
            ? TolerantJson.Read<TeamLibrary>(root)
            : throw new JsonException("The team library is not a JSON object.");
    }

    public void Save(TeamLibrary library) => SportsFiles.Save(FileName, library);
}
