using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Audio;

/// <summary>A saved tuning for one voice, stored under its name (compared without case): five bands layered onto
/// the device profile by <see cref="ProfileVoiceExtensions.Applying"/>.
///
/// <para>Brightness, Depth and Gain are dB either way; <see cref="SibilanceControl"/> adds 0–6 dB of de-essing and
/// <see cref="Evenness"/> 0–12 dB of compression. A band at zero leaves its setting alone.</para></summary>
public sealed record VoiceAdjustment
{
    /// <summary>
    /// Clamped holds each band to these ranges, and both FromJson and Save clamp, so a value read
    /// back or stored never falls outside them.
    /// </summary>
    public const double BrightnessMin = -6, BrightnessMax = 6;
    public const double DepthMin = -6,      DepthMax = 6;
    public const double GainMin = -6,       GainMax = 6;
    public const double SibilanceMin = 0,   SibilanceMax = 6;
    public const double EvennessMin = 0,    EvennessMax = 12;

    public string Name { get; init; } = "";
    public double Brightness { get; init; } = 0;   // dB of presence gain
    public double Depth { get; init; } = 0;        // dB, moves the low cut one octave per 6 dB
    public double Gain { get; init; } = 0;         // dB of input gain
    public double SibilanceControl { get; init; } = 0;    // dB more de-essing
    public double Evenness { get; init; } = 0;            // dB of compression offset

    /// <summary>
    /// Matches the upper-cased keys used by ReadAll and Save, so names that differ only in case
    /// share one entry.
    /// </summary>
    [JsonIgnore] public string Id => Name.ToUpperInvariant();
    /// <summary>How many bands tell this voice from no change at all.</summary>
    [JsonIgnore] public int ModificationCount =>
        (Brightness == 0 ? 0 : 1) + (Depth == 0 ? 0 : 1) + (Gain == 0 ? 0 : 1)
      + (SibilanceControl == 0 ? 0 : 1) + (Evenness == 0 ? 0 : 1);
    /// <summary>
    /// Bands are compared to exactly zero, so a value such as 0.001 still counts as a change.
    /// </summary>
    [JsonIgnore] public bool IsNeutral => ModificationCount == 0;

    /// <summary>Every band held to its range.</summary>
    public VoiceAdjustment Clamped() => this with
    {
        Brightness  = Math.Clamp(Brightness, BrightnessMin, BrightnessMax),
        Depth       = Math.Clamp(Depth, DepthMin, DepthMax),
        Gain        = Math.Clamp(Gain, GainMin, GainMax),
        SibilanceControl = Math.Clamp(SibilanceControl, SibilanceMin, SibilanceMax),
        Evenness    = Math.Clamp(Evenness, EvennessMin, EvennessMax),
    };

    /// <summary>
    /// The invariant culture keeps the decimal point the same in every locale. The "+0.0;-0.0"
    /// pattern gives a sign either way, so Brightness -2.5 reads "-2.5 dB duller".
    /// </summary>
    static string F(string fmt, double v) => v.ToString(fmt, CultureInfo.InvariantCulture);
    [JsonIgnore] public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (Brightness != 0) parts.Add(Brightness > 0 ? $"{F("+0.0;-0.0", Brightness)} dB brighter" : $"{F("+0.0;-0.0", Brightness)} dB duller");
            if (Depth != 0) parts.Add(Depth > 0 ? $"{F("+0.0;-0.0", Depth)} dB deeper" : $"{F("+0.0;-0.0", Depth)} dB thinner");
            if (Gain != 0) parts.Add($"{F("+0.0;-0.0", Gain)} dB level");
            if (SibilanceControl != 0) parts.Add($"{F("0.0", SibilanceControl)} dB more de-ess");
            if (Evenness != 0) parts.Add($"{F("0.0", Evenness)} dB more even");
            return parts.Count == 0 ? "No change" : string.Join(", ", parts);
        }
    }

    // One document, serialized directly rather than field by field.
    public static VoiceAdjustment? FromJson(JsonElement e)
    { try { return JsonSerializer.Deserialize<VoiceAdjustment>(e, Options)?.Clamped(); } catch (JsonException) { return null; } }
    /// <summary>
    /// FromJson returns null for malformed JSON and for a JSON null. Any value it does return is
    /// clamped.
    /// </summary>
    public JsonElement ToJson() => JsonSerializer.SerializeToElement(this, Options);

    public static Dictionary<string, VoiceAdjustment> ReadAll(AppSettings settings)
    {
        var result = new Dictionary<string, VoiceAdjustment>();
        foreach (var (key, value) in settings.VoiceAdjustments)
        {
            var voice = FromJson(value);
            // Entries that fail to read are dropped. Keys are upper-cased, so two stored keys
            // differing only in case collapse into one, and the later one in enumeration wins.
            if (voice != null) result[key.ToUpperInvariant()] = voice;
        }
        return result;
    }

    /// <summary>
    /// The key comes from Name, so a renamed voice is saved under a new key and the old entry
    /// stays.
    /// </summary>
    public static void Save(AppSettings settings, VoiceAdjustment voice) =>
        settings.VoiceAdjustments[voice.Name.ToUpperInvariant()] = voice.Clamped().ToJson();

    static readonly JsonSerializerOptions Options = SwiftJson.Create(SwiftDateStyle.ReferenceSeconds, false);
}
