using System.Globalization;

namespace PelvaLia.Core.Companion.Policy;

/// <summary>
/// The camera's zoom state, as the camera device reports it on
/// `companion.zoomState`.
/// </summary>
/// <remarks>
/// A state is only usable when it says so: `IsSupported` is true only when the
/// payload says "supported" and the range is wider than a single factor.
/// `IsOptical` is deliberately not part of that judgement: it is display
/// information only.
/// </remarks>
public sealed record CompanionZoomState(
    bool IsSupported,
    double Factor,
    double MinFactor,
    double MaxFactor,
    IReadOnlyList<double> LensFactors,
    bool IsOptical)
{
    /// <summary>Decode the `companion.zoomState` event payload. Tolerant: a
    /// missing or garbled number reads as the 1x defaults instead of throwing.</summary>
    public static CompanionZoomState FromPayload(IReadOnlyDictionary<string, string> payload)
    {
        // Invariant culture, so "1.5" parses the same on every host locale.
        double? Num(string k) => payload.TryGetValue(k, out var s)
            && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;

        var min = Num("minFactor") ?? 1.0;
        var max = Num("maxFactor") ?? 1.0;
        // Lens entries that do not parse are dropped, and the rest are sorted ascending. "2,
        // 0.5,x" gives [0.5, 2].
        var lenses = (payload.GetValueOrDefault("lensFactors") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? (double?)d
                : null)
            .Where(d => d is not null)
            .Select(d => d!.Value)
            .OrderBy(d => d)
            .ToList();

        // Both conditions must hold: the flag must be exactly "true", and the range must be wider
        // than one factor. A payload of supported=true with min 1 and max 1 reads as unsupported.
        var supported = payload.GetValueOrDefault("supported") == "true" && max > min;
        // The stored max is raised to at least min, so Clamped never sees an inverted range. min 3
        // with max 2 stores max 3.
        return new CompanionZoomState(
            supported,
            Num("factor") ?? 1.0,
            min,
            Math.Max(min, max),
            lenses,
            payload.GetValueOrDefault("optical") == "true");
    }

    /// <summary>The target clamped into the device's range.</summary>
    public double Clamped(double factor) => Math.Min(MaxFactor, Math.Max(MinFactor, factor));

    /// <summary>The `companion.setZoom` payload: the factor and how long the
    /// slew takes. `seconds` 0 is a jump; a negative value reads as 0.</summary>
    public static Dictionary<string, string> SetZoomPayload(double factor, double seconds) => new()
    {
        ["factor"] = factor.ToString("F3", CultureInfo.InvariantCulture),
        ["seconds"] = Math.Max(0, seconds).ToString("F3", CultureInfo.InvariantCulture)
    };
}
