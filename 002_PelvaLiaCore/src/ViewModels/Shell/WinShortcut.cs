using System.Collections.Generic;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>Windows keyboard shortcut data and mapping (SHD_spec-newnew carry): platform key events
/// reduce to (ctrl, alt, shift, vk) and match against the single app-wide shortcut source generated
/// from PlatformCommandCatalog. Alt-only bindings dispatch while the alt tab chrome and Alt accelerator
/// surfaces are visible. Command Bar (Ctrl+K) is hardwired in the platform owner, not here.</summary>
public readonly record struct WinShortcut(bool Ctrl, bool Alt, bool Shift, int VirtualKey)
{
    /// <summary>
    /// Modifiers always appear in the order Ctrl, Alt, Shift, followed by the key name. For
    /// example, Ctrl and Shift both held produce "Ctrl+Shift+" then the key name.
    /// </summary>
    public string Display
    {
        get
        {
            var parts = new List<string>();
            if (Ctrl) parts.Add("Ctrl");
            if (Alt) parts.Add("Alt");
            if (Shift) parts.Add("Shift");
            parts.Add(ShortcutMapper.KeyName(VirtualKey));
            return string.Join("+", parts);
        }
    }
}
