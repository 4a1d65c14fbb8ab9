using System.Text.Json;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Suite;

/// <summary>
/// The lyric templates a SnapPresenter part's designer carries, and the built-ins a show gets before
/// it has any of its own: three role colours, a palette, and the font scale, alignment and an
/// upper-case switch that make up the template.
/// </summary>
/// <remarks>
/// Values are held as the JsonElements the PelvaLia designer reads and writes, so a custom template
/// round-trips exactly. Each carries id, name, textColor, backgroundColor, emphasisColor, fontScale,
/// alignment, uppercase, roleColors per role and palette per colour token.
/// </remarks>
public static class LyricTemplates
{
    /// <summary>One template as the designer stores it, built from its plain values.</summary>
    private static JsonElement Make(string name, string text, string background, string emphasis, double scale,
        string alignment, bool uppercase, string choir, string accent, string gold, string soft) =>
        JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["id"] = Guid.NewGuid().ToString().ToUpperInvariant(),
            ["name"] = name,
            ["textColor"] = text,
            ["backgroundColor"] = background,
            ["emphasisColor"] = emphasis,
            ["fontScale"] = scale,
            ["alignment"] = alignment,
            ["uppercase"] = uppercase,
            ["roleColors"] = new Dictionary<string, string>
            {
                // The leader line follows the template's text colour.
                ["LEADER"] = text,
                ["CHOIR"] = choir,
                // Congregation lines use one fixed warm yellow in every template.
                ["CONGREGATION"] = "#FFE9A8",
            },
            ["palette"] = new Dictionary<string, string> { ["ACCENT"] = accent, ["GOLD"] = gold, ["SOFT"] = soft },
        });

    /// <summary>The four built-in templates: Verse, Chorus, Bridge and Tag.</summary>
    public static IReadOnlyList<JsonElement> BuiltIn() =>
    [
        Make("VERSE", "#FFFFFF", "#000000CC", "#F5C542", 1, "left", false, "#BFD7FF", "#4FA3FF", "#F5C542", "#D9D9D9"),
        Make("CHORUS", "#FFFFFF", "#1B2A4ACC", "#F5C542", 1.15, "center", true, "#BFD7FF", "#4FA3FF", "#F5C542", "#D9D9D9"),
        Make("BRIDGE", "#E6E6E6", "#00000099", "#9FD4FF", 0.95, "center", false, "#BFD7FF", "#9FD4FF", "#E8C66A", "#C8C8C8"),
        Make("TAG", "#FFFFFF", "#3A1B4ACC", "#F5C542", 1.1, "center", true, "#E3C8FF", "#C08BFF", "#F5C542", "#D9D9D9"),
    ];

    /// <summary>The templates in effect: the show's own, or the built-ins when it has none.</summary>
    public static IReadOnlyList<JsonElement> Effective(AppSettings s) =>
        s.LyricTemplates.Count > 0 ? s.LyricTemplates : BuiltIn();

    /// <summary>A template's name, or null when the value is not one.</summary>
    public static string? Name(JsonElement t) =>
        t.ValueKind == JsonValueKind.Object && t.TryGetProperty("name", out var n)
        && n.ValueKind == JsonValueKind.String ? n.GetString() : null;

    /// <summary>The template with this name (Verse, Chorus, Bridge and Tag in the built-ins).</summary>
    public static JsonElement? Named(AppSettings s, string name)
    {
        // When the show has no templates of its own, Effective builds the built-ins afresh on
        // every call, each with a new id. Templates are therefore looked up by name, never by id.
        foreach (var t in Effective(s))
        {
            // The match ignores case, so "Verse" finds the built-in "VERSE". When several
            // templates share a name, the first in list order wins.
            if (string.Equals(Name(t), name, StringComparison.OrdinalIgnoreCase))
            {
                return t;
            }
        }
        // Also returned when the show has its own templates but none with this name. The built-ins
        // are not consulted once a show has any of its own.
        return null;
    }

    /// <summary>Template names in order, for populating a chooser.</summary>
    public static IReadOnlyList<string> Names(AppSettings s) =>
        Effective(s).Select(Name).OfType<string>().ToList();
}
