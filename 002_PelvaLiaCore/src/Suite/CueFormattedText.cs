using System.Text.Json.Nodes;

namespace PelvaLia.Core.Suite;

/// <summary>
/// Formatted text handed to a consumer over Suite Cue, carried under <c>CueMessage</c>'s
/// <c>formatting</c> object alongside the plain <c>text</c>.
/// </summary>
/// <param name="Runs">The runs in order; concatenated they are the plain text.</param>
/// <param name="Alignment">A horizontal alignment the producer applied, or null.</param>
public sealed record CueFormattedText(
    IReadOnlyList<CueTextRun> Runs,
    string? Alignment = null)
{
    /// <summary>All runs concatenated — the plain-text equivalent of this object.</summary>
    public string PlainText => string.Concat(Runs.Select(r => r.Text));

    /// <summary>True if every run is plain and no alignment is set.</summary>
    public bool IsPlain => Runs.All(r => r.IsPlain) && Alignment is null;

    /// <summary>
    /// Writes even a plain object; CueMessage leaves it out when IsPlain holds.
    /// </summary>
    public JsonObject ToJson()
    {
        var runs = new JsonArray();
        foreach (var run in Runs)
        {
            var obj = new JsonObject { ["text"] = run.Text };
            // emphasis is only written when true, and the reader takes a missing key as false.
            if (run.IsEmphasised) obj["emphasis"] = true;
            if (run.ColorName is not null) obj["color"] = run.ColorName;
            if (run.Role is not null) obj["role"] = run.Role;
            runs.Add(obj);
        }

        var json = new JsonObject { ["runs"] = runs };
        if (Alignment is not null) json["alignment"] = Alignment;
        return json;
    }

    public static CueFormattedText? FromJson(JsonObject? obj)
    {
        // A null object or a missing runs array means no formatting at all, not an empty one.
        if (obj?["runs"] is not JsonArray arr) return null;
        var runs = new List<CueTextRun>();
        foreach (var node in arr.OfType<JsonObject>())
        {
            var text = Str(node, "text");
            // Runs without a string text are dropped, so PlainText may be shorter than the text
            // that was sent.
            if (text is null) continue;
            runs.Add(new CueTextRun(text,
                node["emphasis"] is JsonValue ev && ev.TryGetValue<bool>(out var e) && e,
                Str(node, "color"),
                Str(node, "role")));
        }
        return new CueFormattedText(runs, Str(obj, "alignment"));
    }

    /// <summary>
    /// Null for a missing key, a JSON null, or a non-string value such as a number.
    /// </summary>
    internal static string? Str(JsonObject o, string key) =>
        (o[key] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
}
