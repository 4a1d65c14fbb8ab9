/*
 * Maps the hardware identifier a companion phone reports to the commercial name shown for it,
 * using one fixed lookup table.
 */
namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>Commercial names for the hardware identifiers a companion phone reports
/// (<c>iPhone15,2</c> is an iPhone 14 Pro). Null for an identifier not in the table.</summary>
public static class DeviceModelNames
{
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so "iphone15,2" misses. Several names are
    /// listed under two identifiers, such as iPhone 8 under both iPhone10,1 and iPhone10,4.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["iPhone10,1"] = "iPhone 8", ["iPhone10,4"] = "iPhone 8",
        ["iPhone10,2"] = "iPhone 8 Plus", ["iPhone10,5"] = "iPhone 8 Plus",
        ["iPhone10,3"] = "iPhone X", ["iPhone10,6"] = "iPhone X",
        ["iPhone11,2"] = "iPhone XS", ["iPhone11,4"] = "iPhone XS Max", ["iPhone11,6"] = "iPhone XS Max",
        ["iPhone11,8"] = "iPhone XR",
        ["iPhone12,1"] = "iPhone 11", ["iPhone12,3"] = "iPhone 11 Pro", ["iPhone12,5"] = "iPhone 11 Pro Max",
        ["iPhone12,8"] = "iPhone SE (2nd generation)",
        ["iPhone13,1"] = "iPhone 12 mini", ["iPhone13,2"] = "iPhone 12", ["iPhone13,3"] = "iPhone 12 Pro",
        ["iPhone13,4"] = "iPhone 12 Pro Max",
        ["iPhone14,4"] = "iPhone 13 mini", ["iPhone14,5"] = "iPhone 13", ["iPhone14,2"] = "iPhone 13 Pro",
        ["iPhone14,3"] = "iPhone 13 Pro Max", ["iPhone14,6"] = "iPhone SE (3rd generation)",
        ["iPhone14,7"] = "iPhone 14", ["iPhone14,8"] = "iPhone 14 Plus",
        ["iPhone15,2"] = "iPhone 14 Pro", ["iPhone15,3"] = "iPhone 14 Pro Max",
        ["iPhone15,4"] = "iPhone 15", ["iPhone15,5"] = "iPhone 15 Plus",
        ["iPhone16,1"] = "iPhone 15 Pro", ["iPhone16,2"] = "iPhone 15 Pro Max",
        ["iPhone17,1"] = "iPhone 16 Pro", ["iPhone17,2"] = "iPhone 16 Pro Max",
        ["iPhone17,3"] = "iPhone 16", ["iPhone17,4"] = "iPhone 16 Plus", ["iPhone17,5"] = "iPhone 16e",
    };

    /// <summary>
    /// Null or empty input returns null before any lookup. Otherwise surrounding whitespace is
    /// trimmed first, so " iPhone15,2 " still finds iPhone 14 Pro. Whitespace-only input trims to
    /// an empty key, misses the table and returns null.
    /// </summary>
    public static string? DisplayName(string? identifier) =>
        identifier is { Length: > 0 } id && Names.TryGetValue(id.Trim(), out var name) ? name : null;
}
