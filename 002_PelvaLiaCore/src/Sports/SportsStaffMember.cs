using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>A team staff entry: a name and a role.</summary>
public sealed class SportsStaffMember : ITolerant
{
    /// <summary>
    /// Each new member gets a fresh id. Role starts at the enum's zero value until it is set.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    /// <summary>Which heading the record prints the member under.</summary>
    public SportsStaffRole Role { get; set; }
}
