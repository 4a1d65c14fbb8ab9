using System.Globalization;
using System.Text.Json.Nodes;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Pure control-surface helpers: parameter parsing for the auto-switcher actions, and the
/// compact <c>autoswitcher.status</c> JSON view.
/// </summary>
public static class AutoSwitcherControl
{
    // Returns the first of the given keys that holds a value, so callers may use
    // either naming (kind/value/mode or enabled/percentage).
    private static string? Str(JsonObject p, params string[] keys)
    {
        foreach (string k in keys)
        {
            // A missing key, a JSON null, an object or an array is passed over, so the next
            // spelling is tried.
            if (p[k] is not JsonValue v) continue;
            // A string value is returned as its text. A number or boolean comes back as its JSON
            // text, so true, 1 and "on" all reach the parsers below as strings.
            return v.TryGetValue(out string? s) ? s : v.ToString();
        }
        return null;
    }

    public static AwarenessKind? ParseAwarenessKind(string? raw) => raw?.ToLowerInvariant() switch
    {
        "zone" => AwarenessKind.Zone,
        "gap" => AwarenessKind.Gap,
        "music" => AwarenessKind.Music,
        _ => null,
    };

    /// <summary>
    /// Parses {kind|mode, enabled|value} — spelled either way — into a toggle.
    /// null = the payload is missing or malformed.
    /// </summary>
    public static (AwarenessKind Kind, bool Enabled)? ParseAwareness(JsonObject p)
    {
        AwarenessKind? kind = ParseAwarenessKind(Str(p, "kind", "mode"));
        if (kind is null) return null;
        string? raw = Str(p, "enabled", "value");
        // Only these six spellings are accepted, in any case. Anything else, such as "yes", or a
        // missing value makes the whole payload null.
        return raw?.ToLowerInvariant() switch
        {
            "true" or "on" or "1" => (kind.Value, true),
            "false" or "off" or "0" => (kind.Value, false),
            _ => null,
        };
    }

    /// <summary>Parses {group (A-D); percentage|value} → (group, whole-number percentage clamped to 0-100).</summary>
    public static (CameraGroup Group, int Percentage)? ParseGroupMix(JsonObject p)
    {
        string? grp = Str(p, "group")?.Trim().ToUpperInvariant();
        // Trimming and upper-casing let " b " through. The length check ensures only a single
        // letter A to D is accepted.
        if (grp is null || grp.Length != 1 || !"ABCD".Contains(grp)) return null;
        string? raw = Str(p, "percentage", "value");
        // Invariant culture means "50.5" parses the same on every machine. Thousands separators
        // are not allowed.
        if (raw is null || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return null;
        // Math.Round rounds halves to even, so 12.5 gives 12 and 13.5 gives 14. Clamping turns 150
        // into 100 and -3 into 0.
        return (grp.FromLetter(), (int)Math.Clamp(Math.Round(d), 0, 100));
    }

    /// <summary>
    /// The autoswitcher.status payload. <c>groupMix</c> is keyed by group letter;
    /// <c>intervalSeconds</c> is the effective interval in seconds (may be null);
    /// <c>randomTiming</c> tells whether random timing is on.
    /// </summary>
    public static JsonObject Status(AutoSwitcherEngine? e)
    {
        // With no engine, only "running" is reported and every other key is absent.
        if (e is null) return new JsonObject { ["running"] = false };
        AutoSwitcherOverlaySettings s = e.EffectiveSettings;
        double? intervalSeconds = AutoSwitcherEngine.IntervalToSeconds(s.IntervalRawValue);
        return new JsonObject
        {
            ["running"] = e.IsRunning,
            ["paused"] = e.IsPaused,
            ["active"] = G(e.CurrentSourceId),
            ["onDeck"] = G(e.NextSourceId),
            ["secondsToNextCut"] = e.CountdownSeconds,
            ["style"] = s.DirectorStyle ?? "custom",
            ["zoneAwareness"] = s.FaceAwareSwitchingEnabled,
            ["gapAwareness"] = s.SpeechPauseEnabled,
            ["musicAwareness"] = e.MusicAwarenessActive,
            ["intervalSeconds"] = intervalSeconds,
            ["randomTiming"] = s.IsRandomMode,
            ["groupMix"] = new JsonObject
            {
                ["A"] = s.GroupAPercentage,
                ["B"] = s.GroupBPercentage,
                ["C"] = s.GroupCPercentage,
                ["D"] = s.GroupDPercentage,
            },
        };
    }

    /// <summary>
    /// A null id stays null and is written as JSON null.
    /// </summary>
    internal static string? G(Guid? g) => g?.ToString("D").ToUpperInvariant(); // the shared camera GUID form
}
