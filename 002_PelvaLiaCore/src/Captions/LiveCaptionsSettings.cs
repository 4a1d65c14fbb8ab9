/*
 * Decodes the live-captions settings JSON into a mutable settings object whose property
 * initializers are the defaults. FromJson starts from those defaults and walks the top-level
 * object once. Each key listed in Known goes through a switch that uses the Str, Num and Bool
 * helpers, which accept only the matching JSON kind; every other key is kept in Extra as a cloned
 * JsonElement. Non-nullable settings keep their current value when the value has the wrong kind,
 * while nullable ones are overwritten with null. The Effective and BakesIntoRecording properties
 * turn the nullable translation and recording fields into usable values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace PelvaLia.Core.Captions;

/// Live caption settings, decoded from the settings JSON.
/// Keys the decoder does not know are held as raw JSON in Extra.
internal sealed class LiveCaptionsSettings
{
    /// Font and style.
    public string FontFamily { get; set; }
    public double FontSize { get; set; } = 42;
    public int FontWeightRaw { get; set; } = 2;
    public bool IsItalic { get; set; }
    public string ForegroundHex { get; set; } = "#FFFFFF";
    public string Style { get; set; } = "broadcastCard";
    /// <summary>
    /// No initializer, so it is null unless the JSON holds a string; a non-string value clears it
    /// back to null.
    /// </summary>
    public string? LayoutPreset { get; set; }

    /// Engine settings.
    public bool IsEngineEnabled { get; set; } = true;
    public string Locale { get; set; } = "en-US";
    public bool PreferOnDevice { get; set; } = true;
    public int MaxVisibleLines { get; set; } = 2;
    public double AutoFadeAfterSilenceSeconds { get; set; } = 4;
    public int StabilizationDelayMs { get; set; } = 200;
    public double ReadingSpeed { get; set; } = 1;
    public bool RollingPartialText { get; set; }
    public double MinimumConfidence { get; set; }
    public bool AddsPunctuationAutomatically { get; set; }
    public bool FiltersProfanity { get; set; }
    public string CustomVocabulary { get; set; } = "";

    /// Position and geometry.
    public string Position { get; set; } = "lowerBand";
    public double WidthFraction { get; set; } = 0.8;
    public double OutlineThickness { get; set; } = 2;

    /// The caption's outline color.
    public string OutlineHex { get; set; } = "#000000";
    public double CardOpacity { get; set; } = 0.55;
    public double CardCornerRadius { get; set; } = 8;
    public double CardPadding { get; set; } = 14;

    /// Transcript. Write a transcript file for the session while live captions runs.
    public bool SaveTranscriptToDisk { get; set; }

    /// Bake the caption into the session's recording.
    public bool? BakeIntoRecording { get; set; }

    /// The hotkey that toggles the caption, as its display string.
    public string? HideShowShortcut { get; set; }

    /// Translate settings. Code of the caption target language, or null for the original-language track only.
    public string? TranslateTarget { get; set; }

    /// How a translated caption shows relative to the original.
    public CaptionTranslationDisplay? TranslationDisplay { get; set; }

    /// <summary>
    /// Stays null when the key is absent, when its value is JSON null, or when it is not a JSON
    /// boolean; no effective fallback is defined for it here.
    /// </summary>
    public bool? TranslatePartials { get; set; }

    /// <summary>
    /// Holds the raw value; readers take EffectiveTranslationDebounceMs, which substitutes 300 when
    /// this is null.
    /// </summary>
    public int? TranslationDebounceMs { get; set; }

    /// Effective values. Absent keys fall back to their defaults.
    public CaptionTranslationDisplay EffectiveTranslationDisplay =>
        TranslationDisplay ?? CaptionTranslationDisplay.OriginalAndTranslated;
    /// <summary>
    /// Only null falls back, so a stored 0 gives 0 and a stored 1500 gives 1500.
    /// </summary>
    public int EffectiveTranslationDebounceMs => TranslationDebounceMs ?? 300;

    /// True only when baking into the recording is explicitly on.
    public bool BakesIntoRecording => BakeIntoRecording == true;

    /// Keys the decoder does not know, kept verbatim. Key name to its JSON value.
    public Dictionary<string, JsonElement> Extra { get; } = new();

    /// Decodes settings.json
    /// A known key with the wrong type keeps its default.
    /// invalid JSON yields the defaults
    public static LiveCaptionsSettings FromJson(string json)
    {
        // Created before parsing so every early return still hands back a fully defaulted object.
        var settings = new LiveCaptionsSettings();
        JsonDocument document;
        // Only JsonException is caught, so text such as "{ bad" returns the defaults with Extra
        // empty.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return settings; }
        // The document is disposed when this block ends, which is why unknown values are cloned
        // before being stored.
        using (document)
        {
            // A root that is not an object, such as [1,2] or 42, returns the defaults and ignores
            // its content.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return settings;
            // Properties are visited in document order, so for a duplicated key the later
            // occurrence wins, for known keys and Extra alike.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Matching is ordinal and case-sensitive, so "FontSize" lands in Extra. Clone
                // detaches the value from the document that is about to be disposed. Known and the
                // switch must list the same names: a name present only in the switch is never
                // reached.
                if (!Known.Contains(property.Name)) { settings.Extra[property.Name] = property.Value.Clone(); continue; }
                var value = property.Value;
                switch (property.Name)
                {
                    // Non-nullable pattern: when the helper returns null the current value is
                    // kept, so "fontSize": "large" leaves FontSize at 42.
                    case "fontFamily": settings.FontFamily = Str(value) ?? settings.FontFamily; break;
                    case "fontSize": settings.FontSize = Num(value) ?? settings.FontSize; break;
                    // The cast truncates toward zero, so 2.9 becomes 2 and -0.5 becomes 0.
                    case "fontWeightRaw": settings.FontWeightRaw = (int?)Num(value) ?? settings.FontWeightRaw; break;
                    case "isItalic": settings.IsItalic = Bool(value) ?? settings.IsItalic; break;
                    case "foregroundHex": settings.ForegroundHex = Str(value) ?? settings.ForegroundHex; break;
                    case "style": settings.Style = Str(value) ?? settings.Style; break;
                    // Nullable pattern: assigned directly, so a number or JSON null here sets
                    // LayoutPreset to null, even after an earlier valid value.
                    case "layoutPreset": settings.LayoutPreset = Str(value); break;
                    case "isEngineEnabled": settings.IsEngineEnabled = Bool(value) ?? settings.IsEngineEnabled; break;
                    case "locale": settings.Locale = Str(value) ?? settings.Locale; break;
                    case "preferOnDevice": settings.PreferOnDevice = Bool(value) ?? settings.PreferOnDevice; break;
                    case "maxVisibleLines": settings.MaxVisibleLines = (int?)Num(value) ?? settings.MaxVisibleLines; break;
                    case "autoFadeAfterSilenceSeconds": settings.AutoFadeAfterSilenceSeconds = Num(value) ?? settings.AutoFadeAfterSilenceSeconds; break;
                    case "stabilizationDelayMs": settings.StabilizationDelayMs = (int?)Num(value) ?? settings.StabilizationDelayMs; break;
                    case "readingSpeed": settings.ReadingSpeed = Num(value) ?? settings.ReadingSpeed; break;
                    case "rollingPartialText": settings.RollingPartialText = Bool(value) ?? settings.RollingPartialText; break;
                    case "minimumConfidence": settings.MinimumConfidence = Num(value) ?? settings.MinimumConfidence; break;
                    case "addsPunctuationAutomatically": settings.AddsPunctuationAutomatically = Bool(value) ?? settings.AddsPunctuationAutomatically; break;
                    case "filtersProfanity": settings.FiltersProfanity = Bool(value) ?? settings.FiltersProfanity; break;
                    case "customVocabulary": settings.CustomVocabulary = Str(value) ?? settings.CustomVocabulary; break;
                    case "position": settings.Position = Str(value) ?? settings.Position; break;
                    case "widthFraction": settings.WidthFraction = Num(value) ?? settings.WidthFraction; break;
                    case "outlineThickness": settings.OutlineThickness = Num(value) ?? settings.OutlineThickness; break;
                    case "outlineHex": settings.OutlineHex = Str(value) ?? settings.OutlineHex; break;
                    case "cardOpacity": settings.CardOpacity = Num(value) ?? settings.CardOpacity; break;
                    case "cardCornerRadius": settings.CardCornerRadius = Num(value) ?? settings.CardCornerRadius; break;
                    case "cardPadding": settings.CardPadding = Num(value) ?? settings.CardPadding; break;
                    case "saveTranscriptToDisk": settings.SaveTranscriptToDisk = Bool(value) ?? settings.SaveTranscriptToDisk; break;
                    // A missing or non-boolean value leaves null, which BakesIntoRecording treats
                    // as off.
                    case "bakeIntoRecording": settings.BakeIntoRecording = Bool(value); break;
                    case "hideShowShortcut": settings.HideShowShortcut = Str(value); break;
                    case "translateTarget": settings.TranslateTarget = Str(value); break;
                    // A non-string value reaches Parse as null; the stored result is whatever
                    // Parse returns for that input.
                    case "translationDisplay": settings.TranslationDisplay = CaptionTranslationDisplayNames.Parse(Str(value)); break;
                    case "translatePartials": settings.TranslatePartials = Bool(value); break;
                    // Truncated like the other integer fields, e.g. 250.9 becomes 250; a
                    // non-number stores null, so the effective value becomes 300.
                    case "translationDebounceMs": settings.TranslationDebounceMs = (int?)Num(value); break;
                }
            }
        }
        return settings;
    }

    // Known keys
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "fontFamily", "fontSize", "fontWeightRaw", "isItalic", "foregroundHex", "style", "layoutPreset",
        "isEngineEnabled", "locale", "preferOnDevice", "maxVisibleLines", "autoFadeAfterSilenceSeconds",
        "stabilizationDelayMs", "readingSpeed", "rollingPartialText", "minimumConfidence",
        "addsPunctuationAutomatically", "filtersProfanity", "customVocabulary", "position", "widthFraction", "outlineThickness",
        "outlineHex", "cardOpacity", "cardCornerRadius", "cardPadding", "saveTranscriptToDisk",
        "bakeIntoRecording", "hideShowShortcut", "translateTarget", "translationDisplay", "translatePartials", "translationDebounceMs",
    };

    // Helpers
    private static string? Str(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    /// <summary>
    /// Only JSON numbers are accepted; the string "42" yields null, so the caller keeps or clears
    /// the setting by its own pattern.
    /// </summary>
    private static double? Num(JsonElement e) => e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d) ? d : null;
    /// <summary>
    /// Only the true and false literals count; the string "true" or the number 1 yields null.
    /// </summary>
    private static bool? Bool(JsonElement e) => e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : null;
}
