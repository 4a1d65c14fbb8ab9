using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Settings;
namespace PelvaLia.Core.Audio;
/// <summary>
/// Typed view of a per-device audio profile — the JSON dict we keep per
/// microphone. All fields are nullable: a profile only specifies the
/// values the user has explicitly set, everything else stays at the
/// device's defaults.
///
/// Stored as raw <see cref="JsonElement"/> on the settings object (so
/// unknown future keys round-trip cleanly); this type just knows how to
/// project the JSON onto a strongly-typed shape for the UI.
/// </summary>
public sealed record DeviceAudioProfile
{
    public static readonly DeviceAudioProfile Empty = new();

    public float? InputGain { get; init; }

    public bool? EchoCancellationEnabled { get; init; }
    public bool? LowCutEnabled { get; init; }
    public float? LowCutFrequency { get; init; }
    public bool? NoiseGateEnabled { get; init; }
    public float? NoiseGateThreshold { get; init; }
    public bool? CompressorEnabled { get; init; }
    public float? CompressorThreshold { get; init; }
    public float? CompressorRatio { get; init; }
    public bool? DeEsserEnabled { get; init; }
    public float? DeEsserFrequency { get; init; }
    public float? DeEsserReduction { get; init; }
    public bool? PresenceEnabled { get; init; }
    public float? PresenceFrequency { get; init; }
    public float? PresenceGain { get; init; }
    public bool? LimiterEnabled { get; init; }
    public float? LimiterPreGain { get; init; }
    public bool? ReverbEnabled { get; init; }
    public float? ReverbWetDryMix { get; init; }
    public int? ReverbPreset { get; init; }

    /// <summary>
    /// Forward-compat: any keys we don't recognise land here so they
    /// can be written back unchanged on the next save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>
    /// Excluded from serialisation so the count is never stored. It counts only explicit true
    /// values, so unset effects add nothing; the result ranges from 0 to 8.
    /// </summary>
    [JsonIgnore]
    public int EnabledEffectCount =>
        (LowCutEnabled == true      ? 1 : 0)
      + (NoiseGateEnabled == true   ? 1 : 0)
      + (CompressorEnabled == true  ? 1 : 0)
      + (DeEsserEnabled == true     ? 1 : 0)
      + (PresenceEnabled == true    ? 1 : 0)
      + (LimiterEnabled == true     ? 1 : 0)
      + (ReverbEnabled == true      ? 1 : 0)
      + (EchoCancellationEnabled == true ? 1 : 0);

    /// <summary>
    /// De-esser reduction is a cut; older profiles persisted it as a
    /// positive dB amount. Normalise once at the boundary so every caller
    /// sees the negative convention the pipeline expects.
    /// </summary>
    public static float? NormalizedDeEsserCut(float? value)
        => value is > 0f ? -value : value;

    private static readonly JsonSerializerOptions Options = Make();

    private static JsonSerializerOptions Make()
        => SwiftJson.Create(SwiftDateStyle.ReferenceSeconds, false);

    /// <summary>Parse from a stored JSON dict. Returns <see cref="Empty"/> on shape mismatch.</summary>
    public static DeviceAudioProfile FromJson(JsonElement? element)
    {
        // A missing element, or one that is not a JSON object, yields Empty rather than null. Get
        // therefore returns null only when the device has no entry at all.
        if (element is not { ValueKind: JsonValueKind.Object }) return Empty;
        try
        {
            // Any field of the wrong JSON type throws here, and the whole profile falls back to
            // Empty, dropping every other field and Extra too.
            var parsed = JsonSerializer.Deserialize<DeviceAudioProfile>(element!.Value, Options) ?? Empty;
            // Stored positive reductions come back negative, so 6 becomes -6 while -4, 0 and null
            // pass through unchanged. ToJson writes the negative value, so the next save rewrites
            // the stored form.
            return parsed with { DeEsserReduction = NormalizedDeEsserCut(parsed.DeEsserReduction) };
        }
        catch (JsonException) { return Empty; }
    }

    /// <summary>Serialise to the on-disk JSON shape.</summary>
    public JsonElement ToJson()
        => JsonSerializer.SerializeToElement(this, Options);

    /// <summary>Look up the profile for a given device; returns <c>null</c> if none stored.</summary>
    public static DeviceAudioProfile? Get(AppSettings settings, string deviceName)
        => settings.AudioProfilesByDevice.TryGetValue(deviceName, out var el)
            ? FromJson(el)
            : null;

    /// <summary>Persist a device's profile. Caller is responsible for <c>AppSettingsStore.Save</c>.</summary>
    public static void Set(AppSettings settings, string deviceName, DeviceAudioProfile profile)
        => settings.AudioProfilesByDevice[deviceName] = profile.ToJson();
}
