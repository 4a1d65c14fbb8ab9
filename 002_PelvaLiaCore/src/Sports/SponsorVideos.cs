using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Where a commercial's poster frame is taken from, and the file it is cached as.
/// </summary>
public static class CommercialThumbnail
{
    /// <summary>
    /// Where the frame is taken from, as a fraction of the video's length: a tenth
    /// in, past the opening seconds and short of the end.
    /// </summary>
    public const double PositionFraction = 0.1;

    /// <summary>
    /// For example, a 30-second video gives 3 seconds. A non-finite or non-positive length gives 0.
    /// </summary>
    public static double PosterSeconds(double duration) =>
        !double.IsFinite(duration) || duration <= 0
            ? 0
            : Math.Min(duration, Math.Max(0, duration * PositionFraction));

    /// <summary>
    /// The same upper-case "D" form as the commercial's own file name, so the video and its
    /// thumbnail share a base name.
    /// </summary>
    public static string Filename(Guid commercialId) =>
        commercialId.ToString("D").ToUpperInvariant() + ".png";
}

/// <summary>One unbroken stretch for which a placement of a sponsor was on air.</summary>
public sealed class SponsorExposure
{
    public Guid SponsorID { get; set; }
    public string SponsorName { get; set; } = "";
    public SponsorPlacement Placement { get; set; }
    public DateTime StartedAt { get; set; }
    public double Seconds { get; set; }

    public SponsorExposure() { }

    public SponsorExposure(Guid sponsorId, string sponsorName, SponsorPlacement placement, DateTime startedAt, double seconds)
    {
        SponsorID = sponsorId;
        SponsorName = sponsorName;
        Placement = placement;
        StartedAt = startedAt;
        Seconds = seconds;
    }
}
