using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// Registers the overlay commands onto the router: the quick lower third, the lower
/// third toggle, hide/show all, the create commands, and the single-key overlay toggles.
/// </summary>
public static class OverlayCommands
{
    public static void Register(ShellViewModel shell)
    {
        var studio = shell.Studio;
        var reg = shell.Router;

        // Needs at least the "more" control level.
        reg.Register("live.overlays.quickLowerThird", () => QuickLowerThirdViewModel.Open(shell),
            () => shell.Level.IsVisible(ControlLevel.More));
        reg.Register("live.overlays.toggleLowerThird", () => studio.ToggleLowerThirdVisibility(),
            () => shell.Level.IsVisible(ControlLevel.More));
        // Hiding all has no control-level condition and is reachable under two ids, unlike showing
        // all.
        reg.Register("live.overlays.hideAll", () => studio.HideAllOverlays());
        reg.Register("palette.HideAllOverlays", () => studio.HideAllOverlays());
        reg.Register("live.overlays.showAll", () => studio.ShowAllOverlays(),
            () => shell.Level.IsVisible(ControlLevel.More));

        // Create commands: each adds the overlay and opens its editor.
        reg.Register("create.addLowerThird", () => AddAndEdit(shell, NewLowerThird(studio)));
        // The number counts every overlay, not only images: with 3 overlays of any kind this makes
        // "Image 4".
        reg.Register("create.addImage", () => AddAndEdit(shell, FullCanvas(OverlayFactory.Image($"Image {studio.Overlays.Count + 1}", null!))));
        reg.Register("create.addVideo", () => AddAndEdit(shell, FullCanvas(OverlayFactory.Video($"Video {studio.Overlays.Count + 1}", null!))));
        reg.Register("create.addNdiGraphics", () => AddAndEdit(shell, OverlayFactory.NdiGraphics($"NDI Graphics {studio.Overlays.Count + 1}")));
        reg.Register("create.addAutoSwitcher", () => AddAndEdit(shell, OverlayFactory.AutoSwitcher(
            OverlayPresentation.SuggestedName(OverlayType.AutoSwitcher, studio.Overlays), null)));

        // Single-key overlay toggles, skipping any id that is already registered.
        foreach (string id in BareKeyCommandIds())
        {
            // Ids registered earlier keep their handlers, and this loop never replaces them.
            if (reg.IsRegistered(id))
            {
                continue;
            }

            string? key = KeyOfCommand(id);
            if (key is not null)
            {
                // Each closure captures its own key, because key is declared inside the loop.
                reg.Register(id, () => studio.ToggleOverlayByShortcut(key));
            }
        }
    }

    private static Overlay NewLowerThird(Studio studio)
        => OverlayFactory.LowerThird($"Lower Third {studio.Overlays.Count + 1}", "Title", "Subtitle",
            LowerThirdStyle.Classic);

    /// <summary>A new media overlay starts at the full canvas frame.</summary>
    private static Overlay FullCanvas(Overlay overlay)
    {
        overlay.Frame = OverlayFactory.CanvasFrame;
        return overlay;
    }

    /// <summary>
    /// The overlay is added first, so it is already in the studio when its editor opens.
    /// </summary>
    private static void AddAndEdit(ShellViewModel shell, Overlay overlay)
    {
        shell.Studio.AddOverlay(overlay);
        // Opens the new overlay's editor in the tray in place of what was shown.
        shell.Tray.PresentPreempting(TraySurface.OverlayEditor(overlay.Id));
    }

    /// <summary>The single-key shortcut commands: most letters, 0, F1–F12 and seven punctuation keys.</summary>
    public static IEnumerable<string> BareKeyCommandIds()
    {
        // The list skips A–D and N.
        const string letters = "EFGHIJKLMOPQRSTUVWXYZ";
        foreach (char l in letters)
        {
            yield return $"key.letter.{l}";
        }
        yield return "key.zero";
        for (int f = 1; f <= 12; f++)
        {
            yield return $"key.fkey.{f}";
        }
        foreach (int h in new[] { 0xBD, 0xBB, 0xBF, 0xC0, 0xDC, 0xBA, 0xDE })   // - = / ` \ ; '
        {
            // Two uppercase hex digits: 0xBD gives "key.punct.BD".
            yield return $"key.punct.{h:X2}";
        }
    }

    /// <summary>The key a bare-key command toggles ("key.letter.C" -> "C"); null for anything else.</summary>
    public static string? KeyOfCommand(string id)
    {
        if (id == "key.zero")
        {
            return "0";
        }

        if (id.StartsWith("key.letter.", System.StringComparison.Ordinal))
        {
            // The suffix is returned unchecked, so any "key.letter." id maps, even one not in the
            // list.
            return id["key.letter.".Length..];
        }

        // "key.fkey.7" gives "F7"; a non-numeric suffix falls through to null.
        if (id.StartsWith("key.fkey.", System.StringComparison.Ordinal)
            && int.TryParse(id["key.fkey.".Length..], out int f))
        {
            return "F" + f;
        }

        // The suffix is parsed as hex: "BD" becomes 189 before the key lookup.
        if (id.StartsWith("key.punct.", System.StringComparison.Ordinal)
            && int.TryParse(id["key.punct.".Length..], System.Globalization.NumberStyles.HexNumber, null, out int h))
        {
            return ShortcutEditorViewModel.KeyFromVirtualKey(h);
        }

        return null;
    }
}
