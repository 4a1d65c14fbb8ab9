using System.Globalization;
using System.Text;

namespace PelvaLia.Core.Recording;

/// <summary>Makes source names safe and predictable for exported media and its companion assets.</summary>
public static class ExportFilename
{
    /// <summary>
    /// Counted in UTF-8 bytes, not characters, so a title in a multi-byte script keeps fewer
    /// characters than a Latin one of the same length.
    /// </summary>
    public const int DefaultMaxComponentBytes = 200;

    private static readonly HashSet<char> Forbidden = new("/:\\*?\"<>|");

    /// <summary>
    /// Removes path and control characters, collapses whitespace and trims dot/space endings without
    /// changing how non-Latin titles read.
    /// </summary>
    public static string SanitizedComponent(string raw, string fallback = "Untitled", int maxBytes = DefaultMaxComponentBytes)
    {
        // Control characters include tab and newline, so those are dropped here rather than turned
        // into spaces.
        var kept = new string(raw.Where(c => !Forbidden.Contains(c) && !char.IsControl(c)).ToArray());
        // A null separator splits on any whitespace, and dropping empty entries collapses each run
        // to one space.
        var collapsed = string.Join(" ", kept.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var trimmed = collapsed.Trim(' ', '.');
        // A zero or negative byte limit is treated as 1.
        return trimmed.Length == 0 ? fallback : TruncatedToBytes(trimmed, Math.Max(1, maxBytes));
    }

    /// <summary>Truncates text to at most <paramref name="maxBytes"/> UTF-8 bytes.</summary>
    private static string TruncatedToBytes(string s, int maxBytes)
    {
        if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
        var result = new StringBuilder();
        var used = 0;
        // Walking text elements keeps an accented letter or a multi-code-point emoji whole instead
        // of cutting it mid-sequence.
        var iterator = StringInfo.GetTextElementEnumerator(s);
        while (iterator.MoveNext())
        {
            var element = (string)iterator.Current;
            var byteCount = Encoding.UTF8.GetByteCount(element);
            // Stops at the first element that does not fit, so the result is always a prefix of
            // the input.
            if (used + byteCount > maxBytes) break;
            result.Append(element);
            used += byteCount;
        }
        return result.ToString();
    }

    /// <summary>Appends " 2", " 3", … until <paramref name="baseName"/> + extension collides with nothing in <paramref name="existing"/> (case-insensitive).</summary>
    public static string UniqueName(string baseName, string extension, ISet<string> existing)
    {
        // Names in existing must carry their extension to count as a collision.
        var taken = new HashSet<string>(existing.Select(n => n.ToLowerInvariant()));
        string Named(string n) => string.IsNullOrEmpty(extension) ? n : (n + "." + extension);
        var candidate = baseName;
        var number = 1;
        // The bare name is tried first, so the first suffix is " 2". With taken {"sunday.mp4",
        // "Sunday 2.mp4"}, "Sunday" + "mp4" gives "Sunday 3.mp4".
        while (taken.Contains(Named(candidate).ToLowerInvariant()))
        {
            number++;
            candidate = $"{baseName} {number}";
        }
        return Named(candidate);
    }

    /// <summary>Sanitizes, then <see cref="UniqueName(string, string, ISet{string})"/>s in one call.</summary>
    public static string SafeUniqueName(string raw, string? extension = null, ISet<string>? existing = null, string fallback = "Untitled", int maxBytes = DefaultMaxComponentBytes)
        => UniqueName(SanitizedComponent(raw, fallback, maxBytes), extension!, existing ?? new HashSet<string>());

    /// <summary>Builds the candidate names for a title, in order of preference.</summary>
    public static IReadOnlyList<string> Candidates(string? title, string? date = null, int? sequence = null, string fallback = "Untitled")
    {
        // An empty fallback lets a title made only of forbidden characters count as no title,
        // instead of becoming "Untitled".
        var normalized = title is null ? null : SanitizedComponent(title, fallback: "", maxBytes: DefaultMaxComponentBytes);
        var hasTitle = !string.IsNullOrEmpty(normalized);
        var candidates = new List<string>();
        if (hasTitle && date is not null) candidates.Add(date + " " + normalized);
        if (hasTitle) candidates.Add(normalized!);
        if (date is not null) candidates.Add(date);
        if (sequence is not null) candidates.Add($"{fallback} {sequence}");
        if (candidates.Count == 0) candidates.Add(fallback);
        // Drops repeats while keeping order. With no title or date and sequence 3, the only
        // candidate is "Untitled 3".
        return candidates.Distinct().ToList();
    }
}
