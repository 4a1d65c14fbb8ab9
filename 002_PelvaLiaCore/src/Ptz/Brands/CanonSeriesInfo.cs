/*
 * Identifies the Canon CR model family from the camera's reported type string and exposes
 * per-family capabilities: Tv/Av support, gain ceiling, ND read-only status and ND choices.
 * FromTypeString normalises both the reported string and each family's name before a substring
 * match. The tracking record is built from a JSON reply read through BirdDogCamera's helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The CR range, decoded from the <c>c.1.type</c> string the camera reports.
/// <para>
/// The families do not share capabilities, so this table is what gates the UI.
/// </para>
/// </summary>
public static class CanonSeriesInfo
{
    /// <summary>
    /// The discard arm covers CrX500 and any value not listed.
    /// </summary>
    public static string RawValue(this CanonSeries s) => s switch
    {
        CanonSeries.CrN100 => "CR-N100",
        CanonSeries.CrN300 => "CR-N300",
        CanonSeries.CrN350 => "CR-N350",
        CanonSeries.CrN400 => "CR-N400",
        CanonSeries.CrN500 => "CR-N500",
        CanonSeries.CrN700 => "CR-N700",
        CanonSeries.CrX300 => "CR-X300",
        _ => "CR-X500",
    };

    /// <summary>
    /// Example: "CR-N300M r.1" becomes "crn300mr1".
    /// </summary>
    private static string Normalized(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Match on the family, because the full suffix grew between firmware revisions:
    /// <c>CR-N300R</c> → <c>CR-N300E V.___ A.___</c> → <c>CR-N300M r.___ V.___ A.___</c>.
    /// <para>
    /// Both sides are lowercased and reduced to letters and digits before comparing.
    /// </para>
    /// </summary>
    public static CanonSeries? FromTypeString(string typeString)
    {
        static bool contains(string resident, string key)
            => resident.Contains(key, StringComparison.Ordinal);

        var residentType = Normalized(typeString);

        // The first family whose normalised name occurs in the reported string wins, checked in
        // the enum's value order.
        foreach (var series in Enum.GetValues<CanonSeries>())
        {
            var key = Normalized(series.RawValue());
            if (contains(residentType, key)) return series;
        }
        // An unrecognised type string gives null rather than a guessed family.
        return null;
    }

    /// <summary>
    /// False only for CR-N400 and CR-N350.
    /// </summary>
    public static bool HasTvAv(this CanonSeries s) => s is not (CanonSeries.CrN400 or CanonSeries.CrN350);

    /// <summary>The gain ceiling in tenths of dB: 30.0 dB for CR-N350 and CR-N400, 36.0 dB for the rest.</summary>
    public static int MaxGainTenths(this CanonSeries s) => s switch
    {
        CanonSeries.CrN350 or CanonSeries.CrN400 => 300,   // 30.0 dB
        _ => 360,                                          // 36.0 dB
    };

    /// <summary>Whether the ND setting is read-only on this body.</summary>
    public static bool NdIsReadOnly(this CanonSeries s) => s is CanonSeries.CrN100 or CanonSeries.CrN350 or CanonSeries.CrN400;

    /// <summary>The fixed ND filter choices.</summary>
    public static IReadOnlyList<string> NdChoices(this CanonSeries s) => s switch
    {
        CanonSeries.CrN300 => new[] { "0", "1" },
        _ => new[] { "0", "400", "1600", "6400" },
    };
}

/// <summary>The camera's tracking settings. A missing sensitivity reads as 5.</summary>
public sealed record CanonTrackingConfig(
    bool TrackingEnable,
    bool AutoZoomEnable,
    bool TargetSelection,
    bool TiltFixed,
    int Sensitivity)
{
    /// <summary>
    /// Returns null when the data yields no document or an empty object, and also when
    /// trackingEnable is absent.
    /// </summary>
    public static CanonTrackingConfig? FromJson(byte[] data)
    {
        using var doc = BirdDogCamera.ParseObject(data);
        if (doc is null || !doc.RootElement.EnumerateObject().Any())
            return null;

        var root = doc.RootElement;
        // A missing key gives null, which the flags below read as false.
        string? S(string key) => root.TryGetProperty(key, out var el) ? BirdDogCamera.String(el) : null;

        if (S("trackingEnable") is null) return null;   // the one key a reply must carry

        var sensitivity = S("sensitivity");
        // A flag is true only for exactly "1"; "true" or "0" read as false. Sensitivity falls back
        // to 5 when the value is missing or is not a plain integer.
        return new CanonTrackingConfig(
            TrackingEnable: S("trackingEnable") == "1",
            AutoZoomEnable: S("autoZoomEnable") == "1",
            TargetSelection: S("targetSelection") == "1",
            TiltFixed: S("tiltFixed") == "1",
            Sensitivity: sensitivity is not null && int.TryParse(sensitivity,
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,
                out var n) ? n : 5);
    }
}
