using System.Globalization;

namespace PelvaLia.Core.Updates;

/// <summary>
/// The user-facing version of a build: its leading numeric components only.
///
/// Everything from the first character that is neither a digit nor a dot is a build suffix and is ignored,
/// as is a leading 'v'.
///
/// Written by hand rather than as a <see cref="Version"/> parse, because it has to be total: a manifest is
/// remote text and may carry anything, and nothing that reads it gets to throw.
/// </summary>
public readonly struct AppVersion : IComparable<AppVersion>, IEquatable<AppVersion>
{
    /// <summary>The leading numeric components, in order. Empty when there were none.</summary>
    public IReadOnlyList<int> Components { get; }

    public AppVersion(string raw)
    {
        // Lower-casing first lets TrimStart drop a leading 'V' as well, so "V1.2.3-beta4" becomes
        // "1.2.3-beta4" before the suffix is cut.
        string head = (raw ?? "").Trim().ToLowerInvariant().TrimStart('v');

        // Everything after the first non-numeric character is a build suffix, not part of the version.
        int end = 0;
        while (end < head.Length && (char.IsAsciiDigit(head[end]) || head[end] == '.')) end++;

        // Empty entries vanish, so "1..2" reads as [1, 2] and a trailing dot adds nothing.
        // NumberStyles.None rejects signs and spaces.
        Components = head[..end].Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? (int?)n : null)
            .Where(n => n is not null)
            .Select(n => n!.Value)
            .ToArray();
    }

    /// <summary>A value that could not be read. It never compares greater than anything, and nothing that reads it gets to throw.</summary>
    public bool IsEmpty => Components is null || Components.Count == 0;

    public int CompareTo(AppVersion other)
    {
        // A default(AppVersion) has null Components; it is treated as empty here rather than
        // throwing.
        IReadOnlyList<int> a = Components ?? Array.Empty<int>();
        IReadOnlyList<int> b = other.Components ?? Array.Empty<int>();
        for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
        {
            // Missing components count as zero, so 1.2 equals 1.2.0 and an empty version equals
            // 0.0.
            int x = i < a.Count ? a[i] : 0;
            int y = i < b.Count ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    public bool Equals(AppVersion other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is AppVersion other && Equals(other);

    // Normalised so 0.3, 0.3.0 and 0.3.0.0 hash alike, the same way they compare alike.
    public override int GetHashCode() => string.Join('.', (Components ?? Array.Empty<int>())
        .Reverse().SkipWhile(c => c == 0).Reverse()).GetHashCode(StringComparison.Ordinal);

    public override string ToString() => string.Join('.', Components ?? Array.Empty<int>());

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;
    public static bool operator ==(AppVersion a, AppVersion b) => a.Equals(b);
    public static bool operator !=(AppVersion a, AppVersion b) => !a.Equals(b);
}
