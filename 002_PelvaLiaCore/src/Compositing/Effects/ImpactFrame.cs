using System;
using System.Text.Json;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The per-frame output block an "impact" effect returns.
///
/// This type is the "what does this impact contribute" block. It is
/// flat and idempotent: building it twice from the same input produces
/// identical values.
/// </summary>
public sealed record ImpactFrame
{
    /// <summary>
    /// True when this frame's owning impact cue requests renderer-level
    /// time freeze for stacked effects. This is a frame output, not an
    /// effect parameter : the effect may animate while asserting freeze.
    /// </summary>
    public bool Freeze { get; init; }

    /// <summary>
    /// Shake offsets, in logical pixels, added to the source / effect
    /// translation. Zero on either axis means "no shake on that
    /// axis."
    /// </summary>
    public double ShakeDx { get; init; }
    public double ShakeDy { get; init; }

    /// <summary>
    /// Multiplier applied to the source draw size. 1.0 = no zoom.
    /// </summary>
    public double Scale { get; init; } = 1.0;

    /// <summary>Desaturate every channel to grayscale.</summary>
    public bool Mono { get; init; }

    /// <summary>
    /// When true, the spotlight fields below describe a vignette that
    /// dims the outside of <see cref="SpotlightRadius"/> around the
    /// layer center.
    /// </summary>
    public bool Spotlight { get; init; }
    /// <summary>
    /// These defaults hold even when Spotlight is false, and IsIdentity never reads them.
    /// </summary>
    public double SpotlightRadius { get; init; } = 0.45;
    public double SpotlightStrength { get; init; } = 0.75;

    /// <summary>
    /// Horizontal channel split applied to the source bitmap. 0 = no split.
    /// </summary>
    public double GlitchSplit { get; init; }

    /// <summary>
    /// Black wash applied across the composition, 0..1 alpha.
    /// </summary>
    public double DipAlpha { get; init; }

    /// <summary>
    /// Whitened strobe pulse, 0..1 intensity.
    /// </summary>
    public double StrobeAlpha { get; init; }

    /// <summary>
    /// White flash overlay alpha, 0..1.
    /// </summary>
    public double FlashAlpha { get; init; }

    /// <summary>
    /// TV Glitch frame output.
    /// Desaturate mirrors monochrome but with Glitch's own intensity.
    /// Tint* fields define a one-frame overlay color and alpha fraction.
    /// </summary>
    public double Desaturate { get; init; }
    public double TintR { get; init; }
    public double TintG { get; init; }
    public double TintB { get; init; }
    public double TintAlpha { get; init; }

    /// <summary>
    /// True when this ImpactFrame contributes nothing. Callers can
    /// skip work when no impact is active.
    /// </summary>
    public bool IsIdentity =>
        !Freeze
        && ShakeDx == 0 && ShakeDy == 0 && Scale == 1
        && !Mono
        && !Spotlight
        && GlitchSplit == 0
        && DipAlpha == 0 && StrobeAlpha == 0 && FlashAlpha == 0;
}

/// <summary>
/// Tiny helper for navigating the params-JsonElement structures that
/// every effect receives: reads a typed param with a default.
/// </summary>
internal static class J
{
    /// <summary>
    /// Returns a value only when both the input and the named property are JSON objects, so nested
    /// reads like Num(Obj(p, "a"), "b", d) fall back instead of throwing. Property names match
    /// case-sensitively.
    /// </summary>
    public static JsonElement? Obj(JsonElement? e, string key)
        => e is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    /// <summary>
    /// Only JSON numbers count; a quoted "1.5" or a null returns the fallback rather than being
    /// parsed.
    /// </summary>
    public static double Num(JsonElement? e, string key, double fallback)
        => e is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : fallback;

    /// <summary>
    /// Only literal true or false count; "true" as a string or 1 returns the fallback.
    /// </summary>
    public static bool Bool(JsonElement? e, string key, bool fallback = false)
        => e is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : fallback;

    public static string? Str(JsonElement? e, string key, string? fallback = null)
        => e is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : fallback;

    public static T Enum<T>(JsonElement? e, string key, T fallback) where T : struct, System.Enum
    {
        // A missing key or a non-string value gives null here, which selects the fallback.
        var s = Str(e, key);
        // Matching ignores case, and numeric strings also parse, even ones that name no defined
        // member, so "3" is accepted here.
        return s != null && System.Enum.TryParse<T>(s, ignoreCase: true, out var parsed)
            ? parsed
            : fallback;
    }
}
