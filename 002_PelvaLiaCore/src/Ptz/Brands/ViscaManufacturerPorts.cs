/*
 * Maps a device name to the VISCA-over-IP TCP and UDP ports its manufacturer commonly uses.
 * MatchFor scans Table in order for the first row with a key contained in the lowercased name.
 * DefaultTcpPort and DefaultUdpPort fall back to 52381 when no row matches. ExtractHost separately
 * strips a port or IPv6 brackets from a typed address.
 */
using System.Linq;
namespace PelvaLia.Core.Ptz.Brands;
/// <summary>Well-known VISCA-over-IP port pairs by manufacturer.</summary>
public static class ViscaManufacturerPorts
{
    public sealed record Match(string Manufacturer, int Tcp, int Udp);

    /// <summary>Specification fallback port (VISCA-over-IP).</summary>
    public const int FallbackTcp = 52381;
    public const int FallbackUdp = 52381;

    /// <summary>
    /// Keys must be lowercase, because they are compared ordinally against the lowercased name.
    /// Rows are checked top to bottom, so a name containing keys from two rows takes the earlier
    /// row.
    /// </summary>
    private static readonly (string[] Keys, int Tcp, int Udp, string Manufacturer)[] Table =
    [
        (["jalrilia"],                      5678, 1259, "JalriLia"),
        (["lumens"],                         5678, 1259, "Lumens"),
        (["datavideo", "ptc-"],              5678, 1259, "Datavideo"),
        (["bzbgear"],                        5678, 1259, "BZBGEAR"),
        (["huddlecamhd", "huddlecam"],       5678, 1259, "HuddleCamHD"),
        (["telycam"],                        5678, 1259, "Telycam"),
        (["minrray"],                        5678, 1259, "Minrray"),
        (["micam"],                          5678, 1259, "MiCams"),
        (["feelworld"],                      5678, 1259, "Feelworld"),
        (["osee"],                           5678, 1259, "Osee"),
        (["smtek"],                          5678, 1259, "SMTEK"),
        (["sony", "srg-", "brc-", "fr7"],   52381, 52381, "Sony"),
        (["panasonic", "aw-he", "aw-ue"],   52381, 52381, "Panasonic"),
        (["canon cr-", "canon xu-"],         52381, 52381, "Canon"),
        (["jvc", "ky-pz"],                   52381, 52381, "JVC"),
        (["marshall cv-"],                   52381, 52381, "Marshall"),
        (["aver cam", "aver ptz"],           52381, 52381, "AVer"),
        (["birddog"],                        52381, 52381, "BirdDog"),
        (["vaddio", "roboshot"],             52381, 52381, "Vaddio"),
        (["pelco"],                          52381, 52381, "Pelco"),
        (["avonic"],                         52381, 52381, "Avonic"),
        (["zowietek"],                       52381, 52381, "Zowietek"),
        (["obsbot", "tail 2", "tail air"],   52381, 52381, "OBSBOT"),
        (["pixelics"],                       52381, 52381, "Pixelics"),
        (["videoswitchcraft"],               52381, 52381, "VideoSwitchcraft"),
    ];

    /// <summary>Substring match against the lower-cased device name. First match wins.</summary>
    public static Match? MatchFor(string sourceName)
    {
        // Example: "Sony BRC-X400" lowercases to "sony brc-x400" and hits the Sony row, giving TCP
        // 52381 and UDP 52381. A name matching no key returns null.
        var lower = sourceName.ToLowerInvariant();
        foreach (var row in Table)
            if (row.Keys.Any(k => lower.Contains(k, StringComparison.Ordinal)))
                return new Match(row.Manufacturer, row.Tcp, row.Udp);
        return null;
    }

    /// <summary>Default TCP port: manufacturer-specific, otherwise 52381.</summary>
    public static int DefaultTcpPort(string sourceName) => MatchFor(sourceName)?.Tcp ?? FallbackTcp;

    /// <summary>Default UDP port: manufacturer-specific, otherwise 52381.</summary>
    public static int DefaultUdpPort(string sourceName) => MatchFor(sourceName)?.Udp ?? FallbackUdp;

    /// <summary>Host portion of a URL address (without port). <see langword="null"/> when empty.</summary>
    public static string? ExtractHost(string urlAddress)
    {
        var trimmed = urlAddress.Trim();
        if (trimmed.Length == 0) return null;
        // Bracketed form: "[::1]:80" yields "::1". A missing closing bracket or empty brackets
        // yield null.
        if (trimmed.StartsWith('['))
        {
            var close = trimmed.IndexOf(']');
            if (close < 0) return null;
            var inner = trimmed.Substring(1, close - 1);
            return inner.Length == 0 ? null : inner;
        }
        var lastColon = trimmed.LastIndexOf(':');
        // Digits after the last colon are taken as a port: "cam.local:5678" yields "cam.local". A
        // trailing colon with nothing after it is stripped too, since All is true on an empty
        // string.
        if (lastColon >= 0 && trimmed.Substring(lastColon + 1).All(char.IsAsciiDigit))
        {
            var host = trimmed.Substring(0, lastColon);
            return host.Length == 0 ? null : host;
        }
        // Without a port suffix the trimmed text is returned as it stands.
        return trimmed;
    }
}
