using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// An organization in the team library: a school, a club, a league.
/// </summary>
public sealed class SportsOrganization : ITolerant
{
    /// <summary>
    /// Each new organization gets a fresh id, and teams refer to it through OrganizationID.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";
}

/// <summary>
/// A roster entry.  HeadshotFilename is relative to the team library's folder.
/// </summary>
public sealed class SportsPlayer : ITolerant
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string FirstName { get; set; } = "";

    public string LastName { get; set; } = "";

    /// <summary>The jersey number, as text.</summary>
    public string Number { get; set; } = "";

    public string Position { get; set; } = "";

    /// <summary>"FR"/"SO"/"JR"/"SR", or free text.</summary>
    public string ClassYear { get; set; } = "";

    public string Hometown { get; set; } = "";

    /// <summary>The player's club; empty where unused.</summary>
    public string Club { get; set; } = "";

    /// <summary>
    /// Null means no headshot.
    /// </summary>
    public string? HeadshotFilename { get; set; }

    /// <summary>
    /// DisplayName is derived and never stored. Empty parts are skipped, so a first name alone
    /// gives no trailing space.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.Join(" ", new[] { FirstName, LastName }.Where(s => s.Length > 0));

    /// <summary>
    /// Consent defaults to false.
    /// </summary>
    public bool HasExportConsent { get; set; }
}

/// <summary>Display names for staff roles.</summary>
public static class SportsStaffRoleInfo
{
    /// <summary>The heading both the record and the editor's column render — one phrase, decided once.</summary>
    public static string DisplayName(this SportsStaffRole r) => L10n.Get(r switch
    {
        SportsStaffRole.HeadCoach => "Head Coach",
        SportsStaffRole.AssistantCoach => "Assistant Coach",
        SportsStaffRole.Official => "Official",
        _ => "Trainer",
    });
}
