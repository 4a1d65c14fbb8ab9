using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The keyboard picker for one scene's or overlay's shortcut: its own key is shown pressed, keys
/// that another scene or overlay holds or a profile load clears are shown gone, and pressing a free
/// key assigns it.
/// </summary>
public sealed class ShortcutEditorViewModel
{
    private const double KeyWidth = 32;

    /// <summary>The keyboard rows, top to bottom.</summary>
    private static readonly string[] Layout = ["1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM"];

    /// <summary>Each row's left inset, so the keys read as a staircase.</summary>
    public static readonly IReadOnlyList<double> RowIndents = [0, KeyWidth / 2, KeyWidth * 3 / 4, KeyWidth * 5 / 4];

    private readonly Studio _studio;
    private readonly Func<string?> _get;
    private readonly Action<string?> _set;
    private readonly object _owner;

    private ShortcutEditorViewModel(Studio studio, object owner, string name, Func<string?> get, Action<string?> set)
    {
        _studio = studio;
        _owner = owner;
        _get = get;
        _set = set;
        Title = L10n.Get("Keyboard Shortcut");
        Subtitle = L10n.Get("Choose the key that shows %@.", name);
        Rows = BuildRows();
    }

    public static ShortcutEditorViewModel ForOverlay(Studio studio, Overlay overlay) =>
        new(studio, overlay, overlay.Name, () => overlay.KeyboardShortcut, v => overlay.KeyboardShortcut = v);

    public static ShortcutEditorViewModel ForScene(Studio studio, StudioScene scene) =>
        new(studio, scene, scene.Name, () => scene.KeyboardShortcut, v => scene.KeyboardShortcut = v);

    public string Title { get; }
    public string Subtitle { get; }
    public IReadOnlyList<IReadOnlyList<KeyCap>> Rows { get; }

    /// <summary>True once a key was chosen, so the dialog's Clear does not undo it.</summary>
    public bool ShouldClose { get; private set; }

    /// <summary>Assigns a free key; a key held by another scene or overlay, or one a profile load clears, is refused.</summary>
    public bool Press(string key)
    {
        if (OverlayShortcuts.Normalize(key) is not { } k || OwnerOf(k) is not null || Profiles.ProfileLoader.ReservedShortcuts.Contains(k)) return false;
        if (OverlayShortcuts.Normalize(_get()) != k)
        {
            _set(k);
            _studio.TriggerAutosave();
        }
        ShouldClose = true;
        return true;
    }

    /// <summary>Removes the shortcut.</summary>
    public void Clear()
    {
        if (_get() is null) return;
        _set(null);
        _studio.TriggerAutosave();
    }

    /// <summary>
    /// The key a Windows virtual-key code stands for: a letter, a digit (main row or keypad),
    /// F1–F24 or a punctuation key; null for any other key.
    /// </summary>
    public static string? KeyFromVirtualKey(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => ((char)('0' + vk - 0x60)).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        0xBA => ";", 0xBB => "=", 0xBC => ",", 0xBD => "-", 0xBE => ".", 0xBF => "/",
        0xC0 => "`", 0xDB => "[", 0xDC => "\\", 0xDD => "]", 0xDE => "'",
        _ => null,
    };

    /// <summary>The name of the other scene or overlay holding <paramref name="key"/>, or null.</summary>
    private string? OwnerOf(string key)
    {
        foreach (var s in _studio.Scenes)
            if (!ReferenceEquals(s, _owner) && OverlayShortcuts.Normalize(s.KeyboardShortcut) == key) return s.Name;
        foreach (var o in _studio.Overlays)
            if (!ReferenceEquals(o, _owner) && OverlayShortcuts.Normalize(o.KeyboardShortcut) == key) return o.Name;
        return null;
    }

    private IReadOnlyList<IReadOnlyList<KeyCap>> BuildRows()
    {
        var mine = OverlayShortcuts.Normalize(_get());
        return Layout.Select(row => (IReadOnlyList<KeyCap>)row.Select(c =>
        {
            var key = c.ToString();
            if (key == mine) return new KeyCap(key, KeyWidth, KeyCapState.Pressed, L10n.Get("The current shortcut"));
            return OwnerOf(key) is { } owner
                ? new KeyCap(key, KeyWidth, KeyCapState.Gone, L10n.Get("Used by %@", owner))
                : Profiles.ProfileLoader.ReservedShortcuts.Contains(key)
                ? new KeyCap(key, KeyWidth, KeyCapState.Gone, L10n.Get("Reserved: loading a profile clears it"))
                : new KeyCap(key, KeyWidth, KeyCapState.Normal, null!);
        }).ToList()).ToList();
    }
}
