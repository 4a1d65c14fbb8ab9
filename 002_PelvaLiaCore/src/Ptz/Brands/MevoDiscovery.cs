/*
 * Turns the key/value pairs of a Mevo mDNS TXT record into typed metadata, pairs that metadata
 * with an announced instance under an id joined from service type and instance name, and picks
 * which discovered camera a source name refers to. Parse fills each record; Match then searches
 * the cameras in order, and MatchWithFallback tries Match before accepting a lone camera.
 */
using System.Globalization;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Complete Mevo metadata from an mDNS TXT record.</summary>
public sealed record MevoTxtInfo
{
    public string Name { get; init; } = "";
    public string Model { get; init; } = "";
    public string Serial { get; init; } = "";
    public string Firmware { get; init; } = "";
    public int? BatteryPercent { get; init; }
    public bool? Charging { get; init; }
    public string NdiMode { get; init; } = "";

    /// <summary>
    /// Parses the TXT record. Every field defaults to ""/null when absent. Numeric
    /// fields that don't parse are ALSO null (never 0). Battery is clamped to [0,100].
    /// </summary>
    public static MevoTxtInfo Parse(IReadOnlyDictionary<string, string> txt)
    {
        string Get(string k) => txt.TryGetValue(k, out var v) ? v : "";

        // Spaces and tabs are trimmed from both ends and only a leading sign is allowed, so values
        // such as "12%" or "1.5" give null instead of a number.
        int? Num(string k) => txt.TryGetValue(k, out var v)
            && int.TryParse(v.Trim(' ', '\t'),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)
            ? n : null;

        var info = new MevoTxtInfo
        {
            Name = Get("camera_name"),
            Model = Get("model"),
            Serial = Get("serial_number"),
            Firmware = Get("fw_version"),
            NdiMode = Get("ndi_mode"),
        };
        var charge = Num("camera_charge");
        // Out-of-range charges are clamped: "150" gives 100, "-5" gives 0, and a missing or
        // unparsable value stays null.
        info = info with { BatteryPercent = charge is { } c ? Math.Clamp(c, 0, 100) : null };
        var ps = Num("power_status");
        // Any nonzero power_status counts as charging, so "2" gives true and "0" gives false.
        info = info with { Charging = ps is { } b ? b != 0 : null };
        return info;
    }
}

/// <summary>A Mevo instance announced by mDNS.</summary>
public sealed record MevoDiscoveredCamera(
    string Id,
    string Instance,
    string Host,
    int? Port,
    MevoTxtInfo Txt)
{
    /// <summary>
    /// For example, service type "a" and instance "b" give the id "a/b".
    /// </summary>
    public static string MakeId(string serviceType, string instance)
        => serviceType + "/" + instance;
}

/// <summary>
/// Matches a Mevo source name to a discovered camera:
/// case-insensitive containment in either direction over instance/name/serial.
/// </summary>
public static class MevoDiscoveryMatch
{
    /// <summary>
    /// First discovered camera whose instance/name/serial contains, or is contained in,
    /// the source name, case-insensitively. Null when the source name is null/empty.
    /// </summary>
    public static MevoDiscoveredCamera? Match(
        IEnumerable<MevoDiscoveredCamera> cameras, string? sourceName)
    {
        var source = sourceName?.ToLowerInvariant();
        if (string.IsNullOrEmpty(source))
        {
            return null;
        }
        // Empty fields are skipped because an empty string is contained in every source and would
        // match any camera. The first camera in enumeration order wins, so "studio abc" matches an
        // instance "abc".
        return cameras.FirstOrDefault(c =>
            new[] { c.Instance, c.Txt.Name, c.Txt.Serial }
                .Select(s => s.ToLowerInvariant())
                .Any(s => s.Length > 0 &&
                    (source.Contains(s, StringComparison.Ordinal) ||
                     s.Contains(source, StringComparison.Ordinal))));
    }

    /// <summary>
    /// mDNS winner matched to a source name, else the lone camera if no host is bound yet, else null.
    /// </summary>
    public static MevoDiscoveredCamera? MatchWithFallback(
        IReadOnlyList<MevoDiscoveredCamera> cameras, string sourceName, string fallbackHost)
        => Match(cameras, sourceName)
            ?? (string.IsNullOrEmpty(fallbackHost) && cameras.Count == 1 ? cameras[0] : null);
}
