using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>Single-key shortcuts shared by scenes and overlays: one key, one owner.</summary>
public static class OverlayShortcuts
{
    /// <summary>The keys handed out in order by <see cref="NextFree"/>.</summary>
    private const string Order = "1234567890ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>One key, upper-cased: a letter, digit or punctuation character, or F1–F24; null for anything else.</summary>
    public static string? Normalize(string? shortcut)
    {
        var s = shortcut?.Trim().ToUpperInvariant();
        if (s is { Length: 1 } && (char.IsAsciiLetterOrDigit(s[0]) || char.IsPunctuation(s[0]) || char.IsSymbol(s[0])))
            return s;
        return s is { Length: 2 or 3 } && s[0] == 'F' && int.TryParse(s[1..], out var n) && n is >= 1 and <= 24 && s[1] != '0'
            ? s : null;
    }

    /// <summary>
    /// The name of the scene, else the overlay, that already uses <paramref name="key"/>;
    /// <paramref name="except"/> is not counted. Null when the key is free.
    /// </summary>
    public static string? OwnerName(string key, IEnumerable<StudioScene> scenes, IEnumerable<Overlay> overlays, Overlay? except)
    {
        var k = Normalize(key) ?? key;
        if (scenes.FirstOrDefault(s => Normalize(s.KeyboardShortcut) == k) is { } scene) return scene.Name;
        return overlays.FirstOrDefault(o => !ReferenceEquals(o, except) && Normalize(o.KeyboardShortcut) == k)?.Name;
    }

    /// <summary>The first key no scene or overlay uses and a profile load keeps (digits first, then letters); null when all are taken.</summary>
    public static string? NextFree(IEnumerable<StudioScene> scenes, IEnumerable<Overlay> overlays)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in scenes) if (Normalize(s.KeyboardShortcut) is { } k) used.Add(k);
        foreach (var o in overlays) if (Normalize(o.KeyboardShortcut) is { } k) used.Add(k);
        foreach (var c in Order)
            if (!used.Contains(c.ToString()) && !Profiles.ProfileLoader.ReservedShortcuts.Contains(c.ToString())) return c.ToString();
        return null;
    }
}
