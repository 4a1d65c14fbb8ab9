using System.Globalization;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Shared colour math for the effect chain.</summary>
public static class EffectColor
{
    /// <summary>#rrggbb → a 0..1 RGB triple (white on a malformed string).</summary>
    public static Vec3 Parse(string hex)
    {
        // Null reads as empty, any leading '#' is dropped, and only the first six hex digits
        // count, so "#ff8000aa" gives (1, 0.502, 0).
        var s = (hex ?? "").TrimStart('#');
        return s.Length >= 6
            && int.TryParse(s.AsSpan(0, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)
            ? new((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0)
            : new(1, 1, 1);
    }
}

/// <summary>
/// Hit latches these on and off; every other kind restarts a timed run.
/// </summary>
public static class ImpactKindInfo
{
    /// <summary>The on/off kinds; the rest are timed (shake, zoom pulse, flash, glitch).</summary>
    public static bool IsToggle(this ImpactKind k) =>
        k is ImpactKind.Freeze or ImpactKind.Mono or ImpactKind.Spotlight or ImpactKind.SpotlightMono or ImpactKind.DipToBlack or ImpactKind.Strobe;

    /// <summary>Case-insensitive parse of a kind's name.</summary>
    public static bool TryParse(string name, out ImpactKind kind) =>
        Enum.TryParse(name?.Trim(), ignoreCase: true, out kind);
}
