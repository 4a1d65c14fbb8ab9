using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports;

/// <summary>A saved scoreboard: the camera, its regions and calibration.</summary>
/// <remarks>A venue is bound to a camera that does not move; when it does,
/// <see cref="ShiftBoxes"/> carries its boxes and the calibration baseline
/// along with it.</remarks>
public sealed class BoardVenue : ITolerant, ITolerantFixup
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    /// <summary>The camera this venue reads.</summary>
    /// <remarks>Empty means no camera was bound.</remarks>
    public Guid? CameraID { get; set; }

    public List<BoardRegion> Regions { get; set; } = [];

    /// <summary>The still that identifies the venue.</summary>
    public BoardAnchor? Anchor { get; set; }

    /// <summary>The lamps, calibrated when they were seen at rest.</summary>
    /// <remarks>Keyed by lamp. Stored as a flat pair list on the
    /// layout — see <c>FlatPairDictionaryConverter</c>.</remarks>
    [JsonConverter(typeof(FlatPairDictionaryConverter<BoardField, double>))]
    public Dictionary<BoardField, double> LampBaseline { get; set; } = [];

    /// <summary>
    /// The first region with this field wins; null when the venue has none for it.
    /// </summary>
    public RectD? Region(BoardField field) => Regions.FirstOrDefault(r => r.Field == field)?.Rect;

    /// <summary>Moves the boxes by <c>(dx, dy)</c> fractions, clamped into
    /// the frame.</summary>
    public void ShiftBoxes(double dx, double dy)
    {
        // Each box is clamped by BoardRegion.Shifted, so a box already at an edge can move less
        // than the others.
        foreach (var box in Regions)
            box.Rect = BoardRegion.Shifted(box.Rect, dx, dy);
        // The anchor's box moves by the same fractions as the regions.
        if (Anchor is not null)
            Anchor.Rect = BoardRegion.Shifted(Anchor.Rect, dx, dy);
    }

    /// <summary>Drops regions that cannot be read, keeping the rest.</summary>
    /// <remarks>A region this build cannot read is dropped; the venue and
    /// every other region survive.</remarks>
    public void AfterRead(JsonElement source)
    {
        // With no "regions" array the list is left as the serializer built it.
        if (!source.TryGetProperty("regions", out var regions) || regions.ValueKind != JsonValueKind.Array)
            return;

        // Regions is rebuilt from the raw JSON and replaces whatever the normal read produced.
        var kept = new List<BoardRegion>();
        foreach (var item in regions.EnumerateArray())
        {
            try
            {
                // A region with no field or no rectangle is skipped.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("field", out _)
                    || !item.TryGetProperty("rect", out _))
                    continue;
                // A region that deserializes to null is skipped as well.
                if (JsonSerializer.Deserialize<BoardRegion>(item, TolerantJson.Options) is { } region)
                    kept.Add(region);
            }
            catch (JsonException)
            {
                // A region that cannot be read is dropped.
            }
        }
        // Assigned only after the whole array has been walked; an empty array leaves the venue
        // with no regions.
        Regions = kept;
    }
}
