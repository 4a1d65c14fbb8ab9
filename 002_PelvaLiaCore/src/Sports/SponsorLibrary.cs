namespace PelvaLia.Core.Sports;

/// <summary>
/// The operator's sponsors.
/// </summary>
public sealed class SponsorLibrary : ITolerant
{
    /// <summary>
    /// Starts empty, so a new library or JSON without this property gives an empty list rather than
    /// null.
    /// </summary>
    public List<Sponsor> Sponsors { get; set; } = [];
}
