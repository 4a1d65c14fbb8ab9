namespace PelvaLia.Core.Media;

/// <summary>
/// Dressing a filename and a device name that arrived over the network into
/// something safe to hang on the media folder: a sender controls both names,
/// and left raw either could climb out of the folder or forge a path.
///
/// <para>A separator, control and invalid-for-Windows characters all become
/// `_`, on every platform.</para>
/// </summary>
public static class NetworkFilename
{
    private static readonly char[] Invalid = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    private static string Replace(string raw) => new(raw.Select(c =>
        Invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());

    /// <summary>A received filename reduced to a safe leaf: the last component
    /// of whatever path it claims to be, with everything unsafe replaced.</summary>
    public static string Sanitized(string raw, string fallback = "clip")
    {
        // Only the text after the last slash of either kind is kept, so "../../x.png" and
        // "a\\b\\x.png" both become "x.png".
        int slash = raw.LastIndexOfAny(['/', '\\']);
        // Leading dots go after replacement, so the leaf can be neither "." nor "..".
        string name = Replace(slash >= 0 ? raw[(slash + 1)..] : raw).TrimStart('.');
        if (name.Length > 200)
        {
            name = name[..200];
        }
        // Trimming follows the cut to 200, since the cut can leave dots or spaces at the end.
        name = name.TrimEnd('.', ' ');
        return name.Length == 0 ? fallback : name;
    }

    /// <summary>A device name that arrived in a device greeting, made into a
    /// folder name: unsafe characters replaced, so a sender can't reach out
    /// of the media folder, and leading dots and spaces dropped.</summary>
    public static string DeviceFolderName(string raw, string fallback = "Companion")
    {
        // Separators were already replaced, so the result is always a single path component.
        string name = Replace(raw).Trim().TrimStart('.', ' ');
        if (name.Length > 120)
        {
            name = name[..120];
        }
        name = name.Trim().TrimEnd('.');
        return name.Length == 0 ? fallback : name;
    }

    /// <summary>Whether <paramref name="path"/> resolves to somewhere inside
    /// <paramref name="directory"/> — the belt under
    /// <see cref="Sanitized"/>'s braces, for every file name assembled from a
    /// network one.</summary>
    public static bool IsContained(string path, string directory)
    {
        // The trailing separator stops a sibling such as "StillsX" from passing as inside
        // "Stills".
        string dir = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }
}
