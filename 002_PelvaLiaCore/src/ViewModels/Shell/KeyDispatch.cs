namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// Decides what a pressed key MEANS this frame — the pure decision the key handler asks.
/// One decision path, tested pure.
/// Typing wins: while a text field has focus only the camera-mute chords count,
/// so digits and letters in a field type instead of firing.
/// </summary>
public static class KeyDispatch
{
    public const int Escape = 0x1B;
    public const int Space = 0x20;
    public const int Left = 0x25;
    public const int Right = 0x27;
    public const int F1 = 0x70;
    public const int F12 = 0x7B;

    /// <summary>
    /// The table's action key for a pressed key, or null when nothing is bound.
    /// </summary>
    public static string? Resolve(int vk, bool ctrl, bool alt, bool shift, bool textFocused)
    {
        var digit = ShortcutMapper.DigitOf(vk);
        var isZero = vk == 0x30 || vk == 0x60; // VK_0 / VK_NUMPAD0

        // The cross-OS chords — one meaning on Windows and Mac.
        if (ctrl && !alt && digit is { } cam) return $"key.cameraMute.{(shift ? cam + 9 : cam)}";
        // The Ctrl+digit chords above are the only keys that pass while a field has focus. Shift
        // adds 9, so Ctrl+3 gives cameraMute.3 and Ctrl+Shift+3 gives cameraMute.12.
        if (textFocused) return null;

        if (!ctrl && !alt && !shift)
        {
            if (vk == Escape) return "key.escape";
            if (vk == 0xBC) return "key.scripture.previous"; // ,
            if (vk == 0xBE) return "key.scripture.next";     // .
        }
        // Ctrl+Alt only binds digits 1–6. Other Ctrl+Alt digits fall through to the null below.
        if (ctrl && alt && !shift && digit is >= 1 and <= 6) return $"panel.toggle.{digit}";
        if (alt && !ctrl && !shift && digit is { } still) return $"key.still.{still}";
        if (ctrl && !alt && !shift && isZero) return "key.stillProgram";
        // From here on, only plain or Shift-only keys remain.
        if (ctrl || alt) return null;

        // Shift with a non-digit returns null, so shifted letters, F-keys and Space never reach
        // the checks below. Shift+4 gives key.digit.13.
        if (shift) return digit is { } camShift ? $"key.digit.{camShift + 9}" : null;
        if (digit is { } cam2) return $"key.digit.{cam2}";
        if (isZero) return "key.zero";

        if (vk == 0xDB) return "key.markStart";
        if (vk == 0xDD) return "key.markEnd";
        if (vk == 0x4E) return "key.anotherOnDeck";
        // A–D are matched here first, so those four never produce key.letter. The same holds for
        // N, which is matched above.
        if (vk is >= 0x41 and <= 0x44) return $"key.cutToGroup.{(char)vk}";
        if (vk == Space) return "key.space";
        // F1 gives key.fkey.1 and F12 gives key.fkey.12.
        if (vk is >= F1 and <= F12) return $"key.fkey.{vk - F1 + 1}";

        if (vk == Left) return "key.arrow.left";
        if (vk == Right) return "key.arrow.right"; // Right arrow (VK 0x27).
        if (vk is >= 0x41 and <= 0x5A) return $"key.letter.{(char)vk}"; // A–Z: intercepted even without ctrl.

        // Remaining punctuation by value.
        return vk is 0xBA or 0xBB or 0xBD or 0xBF or 0xC0 or 0xDC or 0xDE
            ? $"key.punct.{vk:X2}"
            : null;
    }
}
