using PelvaLia.Core.Models;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Scripture;

public sealed record ScriptureShown(
    ScriptureReference Reference,
    string Text,
    Overlay? Overlay,
    ScriptureShownKind Kind = ScriptureShownKind.ShowNow);

/// <summary>
/// The Scripture Display Layer's write-side behavior: writes references into
/// the Scripture Layer, places it on scenes, steps verses and switches versions.
/// </summary>
public sealed class ScriptureService
{
    private readonly Studio _studio;

    public ScriptureService(Studio studio, BibleLoader? bible = null, ScriptureAutoDetector? detector = null)
    {
        _studio = studio;
        Bible = bible ?? new BibleLoader(null, null);
        Detector = detector;
        Store = new ScriptureStore(studio.Preferences);
    }

    public BibleLoader Bible { get; }
    public ScriptureAutoDetector? Detector { get; set; }
    public ScriptureStore Store { get; }

    public event Action<ScriptureShown>? Shown;

    /// <summary>
    /// Chapter 3, verses 16 to 16 give "&lt;name&gt; 3:16"; 16 to 18 give "&lt;name&gt; 3:16-18".
    /// </summary>
    public static string Reference(BibleBook book, int chapter, int start, int end)
        => start == end ? $"{book.Name} {chapter}:{start}" : $"{book.Name} {chapter}:{start}-{end}";

    /// <summary>The text of a verse or verse range in the given version.</summary>
    public string? VerseText(BibleBook book, int chapter, int start, int end, string version)
        => start == end
            ? Bible.GetVerseText(book, chapter, start, version)
            : Bible.GetFormattedVerseRange(book, chapter, start, end, version);

    /// <summary>
    /// Announce that a Scripture Layer's content changed without rewriting it — a
    /// live scroll reposition or a font change. Recents and the live-canvas preview
    /// listen and pick up the overlay's current text and scroll.
    /// </summary>
    public void Announce(Overlay overlay, ScriptureReference reference, string text)
        => Shown?.Invoke(new ScriptureShown(reference, text, overlay, ScriptureShownKind.Edit));

    public bool ShowNow(BibleBook book, int chapter, int start, int end, string version, Guid? displaySceneId)
    {
        var text = VerseText(book, chapter, start, end, version);
        // Missing or empty text returns false before any overlay, recent, prepared entry or scene
        // is touched.
        if (string.IsNullOrEmpty(text)) return false;

        var reference = Reference(book, chapter, start, end);
        var recentRef = new ScriptureReference(book.Name, book.Abbreviation, chapter, start, end, version);

        // Write into the Scripture Layer on the active scene and on the display
        // scene, if any, and place it visible there. No scene is ever created.
        var targetScenes = new List<StudioScene>();
        if (_studio.ActiveScene is { } active) targetScenes.Add(active);
        // The display scene is added only if it exists and is not the active scene, so no scene is
        // written twice.
        if (displaySceneId is { } sceneId && _studio.SceneById(sceneId) is { } display && !targetScenes.Contains(display))
            targetScenes.Add(display);

        var updated = new List<Overlay>();
        void Write(Overlay o)
        {
            // One overlay placed on both scenes is written once, so the reserved shortcut is also
            // handled only once.
            if (updated.Contains(o)) return;
            updated.Add(o);
            o.ScriptureReference = reference;
            o.ScriptureText = text;
            o.ScriptureVersion = version;
            o.ScriptureBookAbbreviation = book.Abbreviation;
            o.ScriptureChapter = chapter;
            o.ScriptureStartVerse = start;
            o.ScriptureEndVerse = end;
            // Resets stepping to the first verse of the new range.
            o.ScriptureCurrentVerseIndex = 0;
            o.IsVisible = true;
            // An overlay that already has a shortcut keeps it; only an unbound one takes the
            // reserved "S".
            if (string.IsNullOrEmpty(o.KeyboardShortcut)) ScriptureOverlays.AssignReservedShortcut(_studio, o);
        }

        Overlay? written = null;
        // With no scene to target, the text is still written to a layer, but nothing is placed.
        if (targetScenes.Count == 0) { written = ScriptureOverlays.First(_studio) ?? _studio.AddOverlay(NewScripture(reference, text)); Write(written); }
        foreach (var scene in targetScenes)
        {
            // Prefers a Scripture overlay already placed on this scene, whatever its visibility,
            // then the first in the studio. A layer created for the first scene is found by First
            // for the second.
            var overlay = scene.Overlays.Select(p => _studio.OverlayById(p.OverlayId))
                .FirstOrDefault(o => o?.Type == OverlayType.Scripture)
                ?? ScriptureOverlays.First(_studio)
                ?? _studio.AddOverlay(NewScripture(reference, text));
            Write(overlay);
            ScriptureOverlays.Place(_studio, scene, overlay, visible: true, forceVisibleWhenPresent: true);
            written = overlay;
        }

        // Runs after all placements are added so new placements are included.
        _studio.EnforceOverlayPriorityOrder();
        Store.AddRecent(recentRef);
        // A shown reference moves into Recents and leaves Prepared, matched by Id.
        Store.RemovePrepared(recentRef.Id);
        // Switching scenes happens after the text is written, so the display scene shows the new
        // verse when it becomes active.
        if (displaySceneId is { } id) _studio.ActivateScene(id);
        _studio.TriggerAutosave();
        // With two target scenes, the event carries the overlay written for the last one.
        Shown?.Invoke(new ScriptureShown(recentRef, text, written, ScriptureShownKind.ShowNow));
        return true;
    }

    private static Overlay NewScripture(string reference, string text)
    {
        var overlay = OverlayFactory.Scripture(reference);
        overlay.ScriptureText = text;
        return overlay;
    }

    /// <summary>
    /// False when a reference with the same Id is already prepared.
    /// </summary>
    public bool Prepare(BibleBook book, int chapter, int start, int end, string version)
        => Store.AddPrepared(new ScriptureReference(book.Name, book.Abbreviation, chapter, start, end, version));

    /// <summary>Verse-by-verse step within the current chapter.</summary>
    public bool Navigate(int direction)
    {
        var overlay = ScriptureOverlays.Visible(_studio);
        if (overlay?.ScriptureBookAbbreviation is not { } abbrev
            || BibleData.BookByAbbreviation(abbrev) is not { } book
            || overlay.ScriptureChapter is not { } chapter) return false;

        var start = overlay.ScriptureStartVerse ?? 1;
        var end = overlay.ScriptureEndVerse ?? start;
        var index = overlay.ScriptureCurrentVerseIndex;
        var current = start + index;
        var version = overlay.ScriptureVersion ?? "KJV";

        // With verses 5 to 7 and index 0, a forward step moves the index to 1, giving verse 6. At
        // index 2 (verse 7) it shifts the window to 6 to 8 and keeps index 2, giving verse 8.
        var insideRange = direction > 0 ? index < end - start : index > 0;
        if (direction > 0)
        {
            // Stepping stops at the chapter's last verse and never crosses into the next chapter.
            if (current >= book.VerseCount(chapter)) return false;
            if (insideRange) index++; else { start++; end++; }
        }
        else
        {
            // Stepping back stops at verse 1.
            if (current <= 1) return false;
            if (insideRange) index--; else { start--; end--; }
        }
        current = start + index;

        overlay.ScriptureStartVerse = start;
        overlay.ScriptureEndVerse = end;
        overlay.ScriptureCurrentVerseIndex = index;
        overlay.ScriptureReference = $"{book.Name} {chapter}:{current}";
        // The range is kept, but the text becomes only the current verse.
        overlay.ScriptureText = Bible.GetVerseText(book, chapter, current, version);
        // Keeps auto-detection in step with the manually chosen verse.
        Detector?.AdoptManualNavigation(book, chapter, current);
        _studio.TriggerAutosave();
        Shown?.Invoke(new ScriptureShown(
            new ScriptureReference(book.Name, book.Abbreviation, chapter, current, current, version),
            overlay.ScriptureText, overlay, ScriptureShownKind.Step));
        return true;
    }

    /// <summary>
    /// Toggles the Bible Layer on the active Scene, or its shared visibility
    /// when there is no active Scene.
    /// </summary>
    public string ToggleBibleLayer()
    {
        if (ScriptureOverlays.First(_studio) is not { } overlay) return "No Bible Layer is configured";
        var shown = _studio.ToggleOverlayInActiveScene(overlay).IsVisible;
        // A null visibility means there is no active Scene to toggle through.
        if (shown is null)
        {
            // No active Scene to toggle through; flip the shared visibility.
            overlay.IsVisible = !overlay.IsVisible;
            _studio.TriggerAutosave();
            return overlay.IsVisible ? "Bible Layer shown" : "Bible Layer hidden";
        }
        return shown != true ? "Bible Layer hidden" : "Bible Layer shown";
    }

    /// <summary>
    /// Changes the visible reference's translation without changing its range or
    /// scroll position.
    /// </summary>
    public bool SetVisibleVersion(string version)
    {
        var overlay = ScriptureOverlays.Visible(_studio);
        if (overlay?.ScriptureBookAbbreviation is not { } abbreviation
            || BibleData.BookByAbbreviation(abbreviation) is not { } book
            || overlay.ScriptureChapter is not { } chapter) return false;
        var start = overlay.ScriptureStartVerse ?? 1;
        var end = overlay.ScriptureEndVerse ?? start;
        overlay.ScriptureVersion = version;
        // An unstepped range shows the whole range; after stepping, only the current verse, matching
        // Navigate.
        overlay.ScriptureText = overlay.ScriptureCurrentVerseIndex == 0
            && overlay.ScriptureReference == Reference(book, chapter, start, end)
            ? Bible.GetVerseTextRange(book, chapter, start, end, version)
            : Bible.GetVerseText(book, chapter, start + overlay.ScriptureCurrentVerseIndex, version);
        _studio.TriggerAutosave();
        // Raises no Shown event and leaves Recents unchanged.
        return true;
    }
}

/// <summary>How a passage came to be shown, so listeners can tell a fresh show from a live edit.</summary>
public enum ScriptureShownKind
{
    /// <summary>Shown now from the console.</summary>
    ShowNow,
    /// <summary>The showing overlay's content changed in place (scroll, font).</summary>
    Edit,
    /// <summary>Stepped to the next or previous verse.</summary>
    Step,
    /// <summary>A whole passage asked for elsewhere, not placed on an overlay here.</summary>
    Passage,
    /// <summary>An overlay's own scripture text changed.</summary>
    Overlay,
}
