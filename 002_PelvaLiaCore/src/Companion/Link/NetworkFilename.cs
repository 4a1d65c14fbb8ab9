using System.Linq;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Names supplied by a device are untrusted bytes and must never become a path.
/// </summary>
public static class NetworkFilename
{
    const string Invalid = "/\\:*?\"<>|";

    static string Replace(string text) =>
        new(text.Select(c => Invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());

    /// <summary>The file's own name with no directory and no '\' '/' ':' components allowed.</summary>
    public static string Sanitized(string raw, string fallback = "clip")
    {
        // Trailing slashes are dropped first so "a/b/" yields "b", not an empty name. Only '/'
        // splits here; '\' and ':' are replaced instead.
        var trailing = raw.TrimEnd('/');
        var slash = trailing.LastIndexOf('/');
        var part = slash >= 0 ? trailing[(slash + 1)..] : trailing;
        // Leading dots are stripped after replacement, so ".." becomes empty and falls back.
        part = Replace(part).TrimStart('.');
        if (part.Length > 200) part = part[..200];
        return part.Length == 0 ? fallback : part;
    }

    /// <summary>Display name turned into a single folder name, one path component deep.</summary>
    public static string DeviceFolderName(string raw, string fallback = "Companion")
    {
        var sanitized = Replace(raw).Trim(' ', '\t').TrimStart('.', ' ');
        if (sanitized.Length > 120) sanitized = sanitized[..120];
        sanitized = sanitized.Trim(' ', '\t');
        return sanitized.Length == 0 ? fallback : sanitized;
    }

    /// <summary>True when `path` resolves to a location inside `directory`.</summary>
    public static bool IsContained(string path, string directory)
    {
        var resolved = System.IO.Path.GetFullPath(directory);
        // The separator is appended so "/clips" never matches "/clips2/x"; the directory itself is
        // not counted as inside. The comparison is case-sensitive.
        var prefix = resolved.EndsWith(System.IO.Path.DirectorySeparatorChar)
            ? resolved
            : resolved + System.IO.Path.DirectorySeparatorChar;
        return System.IO.Path.GetFullPath(path).StartsWith(prefix, StringComparison.Ordinal);
    }
}
