using System;
using System.Linq;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Raw string form of <see cref="MarkerKind"/>: the member name with its
/// first letter lowercased, and the lookup back from that form.
/// </summary>
public static class MarkerKinds
{
    public static string Raw(this MarkerKind k)
    {
        return char.ToLowerInvariant(k.ToString()[0]) + k.ToString().Substring(1);
    }

    public static MarkerKind? FromRaw(string raw)
    {
        // The nullable cast makes an unknown string return null rather than the enum's zero value;
        // matching is case-sensitive.
        return Enum.GetValues<MarkerKind>().Cast<MarkerKind?>()
            .FirstOrDefault(k => k!.Value.Raw() == raw);
    }
}
