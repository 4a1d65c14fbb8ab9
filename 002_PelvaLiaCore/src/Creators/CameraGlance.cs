namespace PelvaLia.Core.Creators;

using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;

/// <summary>Where a camera sits in the room, how high, and which way it
/// faces, in degrees.</summary>
public sealed record CameraPlacement
{
    /// <summary>
    /// These JSON names are fixed, so renaming a property leaves the saved format unchanged. A key
    /// missing from the file keeps the initializer's default.
    /// </summary>
    [JsonPropertyName("sourceName")]
    public string SourceName { get; init; } = "";
    [JsonPropertyName("x")]
    public double X { get; init; }
    [JsonPropertyName("y")]
    public double Y { get; init; } = 2.0;
    [JsonPropertyName("height")]
    public double Height { get; init; } = 1.5;
    [JsonPropertyName("facingDegrees")]
    public double FacingDegrees { get; init; } = 180;
    /// <summary>
    /// The stored key is "isPTZ", whatever the property's own casing.
    /// </summary>
    [JsonPropertyName("isPTZ")]
    public bool IsPtz { get; init; }
    /// <summary>The speaker's own spoken word for this camera. Empty until set.</summary>
    [JsonPropertyName("customCue")]
    public string CustomCue { get; init; } = "";
}

/// <summary>Where the presenter is in the room, their eye height and which
/// way they face.</summary>
public sealed record PresenterPlacement
{
    [JsonPropertyName("x")]
    public double X { get; init; }
    [JsonPropertyName("y")]
    public double Y { get; init; } = 4.0;
    [JsonPropertyName("eyeHeight")]
    public double EyeHeight { get; init; } = 1.6;
    [JsonPropertyName("facingDegrees")]
    public double FacingDegrees { get; init; } = 180;
}

/// <summary>A direction to look in — "look left", "straight ahead, up" —
/// with an optional elevation.</summary>
public sealed record CameraGlance(GlanceDirection Direction, GlanceElevation Elevation)
{
    /// <summary>The directional phrase alone, in the active UI language —
    /// "Look left", "Slightly right", "Behind you".</summary>
    public static string Cue(GlanceDirection d) => d switch
    {
        GlanceDirection.StraightAhead => L10n.Get("Straight ahead"),
        GlanceDirection.SlightLeft => L10n.Get("Slightly left"),
        GlanceDirection.Left => L10n.Get("Look left"),
        GlanceDirection.HardLeft => L10n.Get("Hard left"),
        GlanceDirection.SlightRight => L10n.Get("Slightly right"),
        GlanceDirection.Right => L10n.Get("Look right"),
        GlanceDirection.HardRight => L10n.Get("Hard right"),
        _ => L10n.Get("Behind you"),
    };

    /// <summary>The spoken phrase — direction, then elevation if the glance goes
    /// up or down ("Look left", "Straight ahead, up").</summary>
    public string Phrase =>
        Elevation == GlanceElevation.Level
            ? Cue(Direction)
            : Direction == GlanceDirection.StraightAhead
                ? L10n.Get(Elevation == GlanceElevation.Above ? "Straight ahead, up" : "Straight ahead, down")
                : Cue(Direction) + " and " + (Elevation == GlanceElevation.Above ? L10n.Get("up") : L10n.Get("down"));

    /// <summary>The direction's name with its first letter lowercased
    /// ("left", "hardRight"), independent of elevation.</summary>
    public string DirectionRaw
    {
        // Enum names are never empty, so name[0] is in range. "HardRight" becomes "hardRight", and
        // an undefined value prints as digits, unchanged.
        get { var name = Direction.ToString(); return char.ToLowerInvariant(name[0]) + name[1..]; }
    }
}
