namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>Turns the catalog's Mac key chords ("⇧⌘S", or "cmd-shift-s") into Windows shortcuts
/// and names Windows virtual keys: ⌘ and ⌃ become Ctrl, ⌥ becomes Alt, ⇧ stays Shift.</summary>
public static class ShortcutMapper
{
    private static readonly Dictionary<string, int> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["return"] = 0x0D, ["enter"] = 0x0D, ["esc"] = 0x1B, ["escape"] = 0x1B, ["space"] = 0x20,
        ["tab"] = 0x09, ["delete"] = 0x08, ["backspace"] = 0x08, ["left"] = 0x25, ["up"] = 0x26,
        ["right"] = 0x27, ["down"] = 0x28, ["home"] = 0x24, ["end"] = 0x23,
        [","] = 0xBC, ["."] = 0xBE, ["/"] = 0xBF, ["?"] = 0xBF, [";"] = 0xBA, ["'"] = 0xDE,
        ["["] = 0xDB, ["]"] = 0xDD, ["\\"] = 0xDC, ["-"] = 0xBD, ["="] = 0xBB, ["+"] = 0xBB, ["`"] = 0xC0,
    };

    /// <summary>The Windows shortcut for a Mac chord; null for none, "none" or an unknown key.</summary>
    public static WinShortcut? ToWindows(string? chord)
    {
        if (string.IsNullOrWhiteSpace(chord) || chord.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
        var s = chord.Trim();
        bool ctrl = false, alt = false, shift = false;
        if (s.Length > 1 && s.Contains('-') && "⌘⌃⌥⇧".IndexOf(s[0]) < 0)
        {
            // Text form: modifiers joined by '-', the key last ("cmd-shift--" ends in the minus key).
            var parts = s.Split('-').ToList();
            string key;
            if (s.EndsWith("--", StringComparison.Ordinal)) { key = "-"; parts.RemoveRange(parts.Count - 2, 2); }
            else { key = parts[^1]; parts.RemoveAt(parts.Count - 1); }
            foreach (var m in parts)
            {
                switch (m.ToLowerInvariant())
                {
                    case "cmd" or "command" or "ctrl" or "control": ctrl = true; break;
                    case "opt" or "option" or "alt": alt = true; break;
                    case "shift": shift = true; break;
                    default: return null;
                }
            }
            return VirtualKeyOf(key) is { } vk ? new WinShortcut(ctrl, alt, shift, vk) : null;
        }
        // Glyph form: modifier glyphs, then the key.
        int i = 0;
        for (; i < s.Length; i++)
        {
            switch (s[i])
            {
                case '⌘' or '⌃': ctrl = true; continue;
                case '⌥': alt = true; continue;
                case '⇧': shift = true; continue;
            }
            break;
        }
        return i < s.Length && VirtualKeyOf(s[i..]) is { } k ? new WinShortcut(ctrl, alt, shift, k) : null;
    }

    /// <summary>The virtual key for a key name: a letter, a digit, F1–F24, punctuation or a named key.</summary>
    public static int? VirtualKeyOf(string key)
    {
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0])) return char.ToUpperInvariant(key[0]);
        if (NamedKeys.TryGetValue(key, out var named)) return named;
        if (key.Length >= 2 && (key[0] is 'F' or 'f') && int.TryParse(key[1..], out var f) && f is >= 1 and <= 24)
            return 0x70 + f - 1;
        return null;
    }

    /// <summary>The digit 1–9 a key stands for, on the top row or the number pad; null otherwise.</summary>
    public static int? DigitOf(int vk) => vk switch
    {
        >= 0x31 and <= 0x39 => vk - 0x30,
        >= 0x61 and <= 0x69 => vk - 0x60,
        _ => null,
    };

    /// <summary>How a key is written in a shortcut label ("S", "F5", ",", "Enter").</summary>
    public static string KeyName(int vk)
    {
        if (vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A) return ((char)vk).ToString();
        if (vk is >= 0x60 and <= 0x69) return "Num " + (vk - 0x60);
        if (vk is >= 0x70 and <= 0x87) return "F" + (vk - 0x6F);
        return vk switch
        {
            0x0D => "Enter", 0x1B => "Esc", 0x20 => "Space", 0x09 => "Tab", 0x08 => "Backspace",
            0x25 => "Left", 0x26 => "Up", 0x27 => "Right", 0x28 => "Down", 0x24 => "Home", 0x23 => "End",
            0xBC => ",", 0xBE => ".", 0xBF => "/", 0xBA => ";", 0xDE => "'", 0xDB => "[", 0xDD => "]",
            0xDC => "\\", 0xBD => "-", 0xBB => "=", 0xC0 => "`",
            _ => $"0x{vk:X2}",
        };
    }
}
