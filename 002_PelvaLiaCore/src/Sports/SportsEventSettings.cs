using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>One per show, shared by every level of that show: which event each
/// sport is, and the event stores themselves — the tournament bracket, the field
/// meet, the golf event.</summary>
public sealed class SportsEventSettings
{
    /// <summary>Sport raw ("formWrestling") -> its event shape.</summary>
    public Dictionary<string, SportEventShape> Shapes { get; set; } = [];

    /// <summary>The shared event stores.</summary>
    public FieldMeet Meet { get; set; } = new();
    public GolfEvent Golf { get; set; } = new();
    public SportsTournament Tournament { get; set; } = new();

    /// <summary>Default ON.</summary>
    public bool ResultsAtLastTouch { get; set; } = true;

    /// <summary>Shows the ticker's match record line. ON by default.</summary>
    public bool ShowRecordLine { get; set; } = true;

    /// <summary>How many recent results the ticker shows. 10 by default.</summary>
    public int TickerCount { get; set; } = 10;

    /// <summary>This sport's event — a missing or unsupported shape falls back to
    /// the sport's default.</summary>
    public SportEventShape ShapeFor(SportKind sport) =>
        Shapes.TryGetValue(SportsReplaySettings.SportRaw(sport), out var shape) &&
        SportEventInfo.EventShapes(sport).Contains(shape) ? shape : SportEventInfo.DefaultEventShape(sport);

    public void SetShape(SportEventShape shape, SportKind sport)
    {
        // An unsupported shape for this sport is ignored, and any stored shape is kept.
        if (SportEventInfo.EventShapes(sport).Contains(shape))
            Shapes[SportsReplaySettings.SportRaw(sport)] = shape;
    }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>Reads member by member via TryGetProperty — a member that fails to
    /// deserialize keeps its default, not the whole settings object.</summary>
    public static SportsEventSettings FromJson(JsonElement? e)
    {
        var settings = new SportsEventSettings();
        // Null or non-object input gives all defaults.
        if (e is not { ValueKind: JsonValueKind.Object } root)
            return settings;

        T Field<T>(string key, T fallback)
        {
            // A missing member or an explicit null keeps the fallback.
            if (!root.TryGetProperty(key, out var el) || el.ValueKind == JsonValueKind.Null)
                return fallback;
            // Only JsonException is caught; any other exception from deserializing escapes
            // FromJson.
            try { return JsonSerializer.Deserialize<T>(el, TolerantJson.Options) ?? fallback; }
            catch (JsonException) { return fallback; }
        }

        // Each member is read on its own, so a bad "golf" still loads "meet" and the rest. The
        // fallback is the constructor default.
        settings.Shapes = Field("shapes", settings.Shapes);
        settings.Meet = Field("meet", settings.Meet);
        settings.Golf = Field("golf", settings.Golf);
        settings.Tournament = Field("tournament", settings.Tournament);
        settings.ResultsAtLastTouch = Field("resultsAtLastTouch", settings.ResultsAtLastTouch);
        settings.ShowRecordLine = Field("showRecordLine", settings.ShowRecordLine);
        // The count is taken as stored, with no range check here.
        settings.TickerCount = Field("tickerCount", settings.TickerCount);
        // Keys this type does not declare go to Extra, so ToJson writes them back unchanged.
        string[] known = ["shapes", "meet", "golf", "tournament", "resultsAtLastTouch", "showRecordLine", "tickerCount"];
        foreach (var property in root.EnumerateObject())
            if (!known.Contains(property.Name)) (settings.Extra ??= [])[property.Name] = property.Value.Clone();
        return settings;
    }

    public JsonElement ToJson() => TolerantJson.ToJson(this);
}
