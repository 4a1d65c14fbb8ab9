using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Display labels for <see cref="SponsorPlacement"/>.
/// </summary>
public static class SponsorPlacementInfo
{
    /// <summary>
    /// Every placement not listed, Commercial included, shows as "Commercials".
    /// </summary>
    public static string DisplayName(this SponsorPlacement p) => p switch
    {
        SponsorPlacement.Card => L10n.Get("Presented By"),
        SponsorPlacement.Bug => L10n.Get("Sponsor Bug"),
        SponsorPlacement.BreakSlide => L10n.Get("Break Slide"),
        _ => L10n.Get("Commercials"),
    };
}

/// <summary>
/// A sponsor video. <see cref="Filename"/> names the copy in the library's
/// commercials folder.
/// </summary>
public sealed class SponsorCommercial : ITolerant
{
    /// <summary>
    /// A commercial read from JSON without an Id still gets a unique one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Filename { get; set; } = "";
    public string Title { get; set; } = "";
    public double DurationSeconds { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Null means there is no cached poster frame.
    /// </summary>
    public string? ThumbnailFilename { get; set; }

    public SponsorCommercial() { }

    public SponsorCommercial(Guid id, string filename, string title, double durationSeconds,
        bool isActive = true, string? thumbnailFilename = null)
    {
        Id = id;
        Filename = filename;
        Title = title;
        DurationSeconds = durationSeconds;
        IsActive = isActive;
        ThumbnailFilename = thumbnailFilename;
    }
}

/// <summary>
/// One sponsor. <see cref="Placements"/> is a HashSet, so duplicates collapse.
/// </summary>
public sealed class Sponsor : ITolerant
{
    /// <summary>
    /// A sponsor added by hand, or read from JSON without an Id, gets a unique one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? LogoFilename { get; set; }
    public string? Tagline { get; set; }
    public int GuaranteedPerGame { get; set; }
    public double Weight { get; set; }
    public HashSet<SponsorPlacement> Placements { get; set; } = new();
    public bool IsActive { get; set; }
    public List<SponsorCommercial> Commercials { get; set; } = new();

    /// <summary>
    /// JSON properties this type does not declare are kept here, so they survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
