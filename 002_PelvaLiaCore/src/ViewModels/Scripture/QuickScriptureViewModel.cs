/*
 * Turns a typed scripture reference into a verse range that can be shown now or saved for later.
 * Each read of Parsed re-parses Input, and Target clamps the result to the chapter and verse
 * counts the book reports. ParsedReference, Preview, CanShow and both actions all work from
 * Target. Nothing derived is cached, so every setter and action raises change notifications for
 * the values that depend on it. Version and the display scene are written back to the service's
 * store whenever they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Scripture;

/// <summary>
/// The Quick Scripture quick-entry tray: type a reference with abbreviations ("Jn", "Rom",
/// "Ps", ...), see it autocorrect and preview the text, then Show it now or Prepare it for later.
/// </summary>
public sealed partial class QuickScriptureViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly ScriptureService _service;

    public QuickScriptureViewModel(ShellViewModel shell, ScriptureService service)
    {
        _shell = shell;
        _service = service;
        // The backing fields are assigned directly, so the generated change hooks do not run here
        // and do not write these values straight back to the store.
        _version = service.Store.QuickVersion;
        // A target must point at a scene that still exists; none otherwise.
        _displaySceneId = service.Store.DisplaySceneId is { } id && shell.Studio.SceneById(id) != null
            ? id : null;
    }

    [ObservableProperty] private string _input = "";
    [ObservableProperty] private string _version;
    [ObservableProperty] private Guid? _displaySceneId;

    /// <summary>
    /// Each derived property is recomputed on every read, so any new property that depends on Input
    /// must also be notified here or the view will show a stale value.
    /// </summary>
    partial void OnInputChanged(string value)
    {
        OnPropertyChanged(nameof(Parsed));
        OnPropertyChanged(nameof(IsParsed));
        OnPropertyChanged(nameof(Suggestions));
        OnPropertyChanged(nameof(IsError));
        OnPropertyChanged(nameof(ParsedReference));
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(CanShow));
        OnPropertyChanged(nameof(ShowsPrepared));
    }

    partial void OnVersionChanged(string value)
    {
        _service.Store.QuickVersion = value;
        // Preview depends on both Input and Version, so it is raised from both hooks.
        OnPropertyChanged(nameof(Preview));
    }

    partial void OnDisplaySceneIdChanged(Guid? value) => _service.Store.DisplaySceneId = value;

    private bool IsMore => _shell.Level.IsVisible(ControlLevel.More);

    // ── Copy ──────────────────────────────────────────────────────────

    public string Title => L10n.Get("Quick Scripture Entry");
    public string Placeholder => L10n.Get("John 3:16, Jn 3:16, Rom 8:28...");
    public string Caption => L10n.Get("Type a reference using abbreviations (Jn, Rom, Ps) or full names");
    public string ErrorText => L10n.Get("Can't read that reference — check the spelling, e.g. \"Jn 3:16\".");
    public bool ShowsPrepared => IsMore && Prepared.Count > 0;
    public bool ShowsRecentClear => IsMore;
    public bool ShowsDisplayTarget => IsMore;
    public bool ShowsPrepare => IsMore;
    public string DisplayLabel => L10n.Get("action.display");
    public string PrepareHelp => L10n.Get("Save this reference for later — does not display it now");
    public string ShowNowHelp => L10n.Get("Display on program output now");

    // ── Parsing & autocorrect ──────────────────────────────────────────

    public ParsedReference? Parsed => BibleData.ParseQuickInput(Input);
    public bool IsParsed => Parsed != null;

    /// <summary>
    /// A reference past the book's end is pulled back inside it. For example, chapter 99 of a
    /// 21-chapter book becomes chapter 21. A verse range of 16 to 10 becomes 16 to 16, because the
    /// end verse is clamped up to the start verse. If a chapter reports 0 verses, Math.Max still
    /// gives a range of 1 to 1.
    /// </summary>
    private (BibleBook Book, int Chapter, int Verse, int EndVerse)? Target
    {
        get
        {
            if (Parsed is not { } p) return null;
            int chapter = Math.Clamp(p.Chapter, 1, p.Book.ChapterCount);
            int count = Math.Max(1, p.Book.VerseCount(chapter));
            int verse = Math.Clamp(p.Verse, 1, count);
            return (p.Book, chapter, verse, Math.Clamp(p.EndVerse, verse, count));
        }
    }

    /// <summary>Book names offered for the word currently being typed (autocorrect), else empty.</summary>
    public IReadOnlyList<BibleBook> Suggestions =>
        IsParsed || string.IsNullOrWhiteSpace(Input) ? [] : BibleData.Suggestions(Input, 6);

    /// <summary>
    /// Input that is only partly typed but still matches some book names is not treated as an
    /// error.
    /// </summary>
    public bool IsError => !string.IsNullOrWhiteSpace(Input) && !IsParsed && Suggestions.Count == 0;

    /// <summary>
    /// The trailing space lets the user go straight on to typing the chapter. Assigning Input
    /// raises the full set of notifications.
    /// </summary>
    public void PickSuggestion(BibleBook book) => Input = book.Name + " ";

    public string ParsedReference => Target is { } t
        ? ScriptureService.Reference(t.Book, t.Chapter, t.Verse, t.EndVerse) : "";

    public string Preview => Target is { } t
        ? _service.VerseText(t.Book, t.Chapter, t.Verse, t.EndVerse, Version) : "";

    /// <summary>
    /// A new list is built from the service on every read.
    /// </summary>
    public IReadOnlyList<string> Versions => _service.Bible.AvailableVersions().Select(v => v.Id).ToList();

    // ── Prepared & recents ────────────────────────────────────────────

    public IReadOnlyList<ScriptureReference> Prepared => _service.Store.Prepared;
    public IReadOnlyList<ScriptureReference> Recents => _service.Store.Recents;

    /// <summary>The scenes a prepared entry can be shown on, plus "overlay only".</summary>
    public IReadOnlyList<(Guid? Id, string Label)> DisplayTargets =>
        new (Guid? Id, string Label)[] { (null, L10n.Get("as Overlay Only")) }
            .Concat(_shell.Studio.Scenes.Select(s => ((Guid?)s.Id, L10n.Get("in %@", s.Name))))
            .ToList();

    /// <summary>Reload a recent reference's text and version into the field.</summary>
    public void Load(ScriptureReference r)
    {
        // Version is set before Input, so the preview raised by the Input change already uses the
        // loaded version.
        Version = r.Version;
        Input = r.DisplayReference;
    }

    public void RemovePrepared(string id)
    {
        // Prepared reads the store's list directly, so the view only learns about the removal from
        // these notifications.
        _service.Store.RemovePrepared(id);
        OnPropertyChanged(nameof(Prepared));
        OnPropertyChanged(nameof(ShowsPrepared));
    }

    public void ClearRecents()
    {
        _service.Store.ClearRecents();
        OnPropertyChanged(nameof(Recents));
    }

    // ── Actions ───────────────────────────────────────────────────────

    /// <summary>Whether Show and Prepare have a reference to act on.</summary>
    public bool CanShow => Target is not null;

    /// <summary>Show now: display it on program output and close the tray.</summary>
    public bool ShowNow()
    {
        if (Target is not { } t) return false;
        // If the service declines to show the reference, the tray stays open and false is
        // returned. A null scene id matches the "overlay only" entry in DisplayTargets.
        if (!_service.ShowNow(t.Book, t.Chapter, t.Verse, t.EndVerse, Version, DisplaySceneId)) return false;
        _shell.Tray.Dismiss();
        return true;
    }

    /// <summary>Prepare: keep it for later without displaying it.</summary>
    public bool Prepare()
    {
        if (Target is not { } t) return false;
        _service.Prepare(t.Book, t.Chapter, t.Verse, t.EndVerse, Version);
        // Clearing Input raises ShowsPrepared, but it does not raise Prepared, so both are raised
        // explicitly below.
        Input = "";
        OnPropertyChanged(nameof(Prepared));
        OnPropertyChanged(nameof(ShowsPrepared));
        return true;
    }

    /// <summary>
    /// Dismissing the tray leaves Input, the version and the store as they are.
    /// </summary>
    public void Cancel() => _shell.Tray.Dismiss();
}
