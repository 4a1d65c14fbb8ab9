using PelvaLia.Core.Localization;
using PelvaLia.Core.Ministry;
using PelvaLia.Core.Recording;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Ministry;

/// <summary>
/// What the Ministry workspace binds to. It holds the service run sheet built from a
/// recording's transcript and the cue sheet of the loaded profile, and it marks sermon clips.
/// </summary>
public sealed class MinistryPaneViewModel
{
    private readonly Studio _studio;
    private readonly Func<string, bool> _unlocked;

    public MinistryPaneViewModel(Studio studio, Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        // The resolver passed in, if any, decides unlocks on its own. Otherwise each check goes
        // through the studio.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
    }

    public string Title => L10n.Get("Ministry", []);
    public string BannerEyebrow => L10n.Get("Ministry Pack", []);
    public string BannerHeadline => L10n.Get("The Word,", []);
    public string BannerAccent => L10n.Get("right on cue.", []);
    public bool Unlocked => _unlocked("ministry");
    public bool SnapPresenterUnlocked => _unlocked("snapPresenter");

    /// <summary>
    /// The parsed sheet the pane is showing — each piece of the spoken service with
    /// when it happened and how long it lasted. Empty until a transcript is loaded.
    /// </summary>
    public IReadOnlyList<ServiceRunSheet.Segment> Segments { get; private set; } = Array.Empty<ServiceRunSheet.Segment>();

    /// <summary>The recording the sheet was built from, shown beneath the readout.</summary>
    public string? SourceName { get; private set; }

    /// <summary>Why the last load or save failed; null when it succeeded.</summary>
    public string? LastError { get; private set; }

    /// <summary>The readout, with the timings still on it — what the pane shows.</summary>
    public string SheetText => ServiceRunSheet.PlainText(Segments);

    /// <summary>Whether there is a sheet to show at all.</summary>
    public bool HasSheet => Segments.Count > 0;

    /// <summary>The total length of the sheet's segments, empty when there is no sheet.</summary>
    public string? TotalLine =>
        HasSheet ? "Total: " + ServiceRunSheet.Length(ServiceRunSheet.Total(Segments)) : "";

    /// <summary>
    /// Finds the most recently written transcript anywhere under the recording folder,
    /// skipping hidden files. Null when the folder is unset or missing.
    /// </summary>
    public string? LatestTranscript()
    {
        var folder = _studio.Settings.RecordingDirectory;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        // The search includes subfolders. Names starting with a dot are skipped as hidden. On a
        // tie in write time, the first one enumerated wins.
        return Directory.EnumerateFiles(folder, "Transcript-*.txt", SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).StartsWith('.'))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>Runs the split on a recording's transcript and shows the result.</summary>
    public bool Load(string transcriptPath, double? recordingDuration = null)
    {
        // Cleared first so a successful load never keeps the previous error.
        LastError = null;
        string text;
        // Only read and permission failures become a shown error. Other exceptions reach the
        // caller.
        try { text = File.ReadAllText(transcriptPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Fail(e.Message); }

        var rows = RecordingArchiveIndex.ParseRows(text);
        // An unreadable or empty transcript reports the same message as having no transcript at
        // all.
        if (rows.Count == 0) return Fail(L10n.Get("No transcript found.", []));

        Segments = ServiceRunSheet.Segments(RecordingChapters.Chapters(rows), recordingDuration);
        SourceName = RecordingArchiveIndex.RecordingName(Path.GetFileName(transcriptPath));
        return true;
    }

    /// <summary>Loads whatever the latest transcript is, if there is one.</summary>
    public bool LoadLatest()
    {
        var path = LatestTranscript();
        // No recording duration is known here, so the split runs with null.
        return path != null ? Load(path) : Fail(L10n.Get("No transcript found.", []));
    }

    private bool Fail(string message)
    {
        LastError = message;
        // The old sheet is dropped as well, so HasSheet turns false and the pane never shows a
        // stale sheet under a new error.
        Segments = Array.Empty<ServiceRunSheet.Segment>();
        SourceName = null;
        return false;
    }

    // ---- cue sheet ---------------------------------------------------------

    /// <summary>
    /// <para>Is there anything to put on a cue sheet.</para>
    /// <para>
    /// A sheet with no scenes, no overlays and no moves on it is just a set of
    /// headings with nothing under them, so the screens show an empty state rather
    /// than export that.
    /// </para>
    /// </summary>
    public bool CueSheetHasContent =>
        CueSheetBuilder.Sections(
            _studio.Scenes.ToList(),
            _studio.Overlays.ToList(),
            _studio.Movements.Resolved().ToList(),
            null).Count > 0;

    /// <summary>The empty state's title.</summary>
    public string CueSheetEmptyTitle => L10n.Get("There is nothing to put on a cue sheet yet", []);
    public string CueSheetEmptyMessage => L10n.Get(
        "Build a scene, an overlay or a camera move first. The sheet lists what exists in the profile that is loaded.", []);

    /// <summary>
    /// <para>The cue sheet as text — the scenes, the overlays and the camera moves of
    /// the profile that is loaded.</para>
    /// <para>
    /// Built at the moment it is asked for rather than cached, so an edit to the profile
    /// shows the next time the sheet is copied or saved.
    /// </para>
    /// </summary>
    public string CueSheetText() => _studio.CueSheetText(_studio.Movements.Resolved().ToList());

    /// <summary>The proposed file name when saving.</summary>
    public string CueSheetFileName => "Cue Sheet.txt";

    /// <summary>
    /// Writes the cue sheet to a file the operator chose.
    ///
    /// A PDF when the name asks for one, plain text otherwise.
    /// </summary>
    public bool ExportCueSheet(string path)
    {
        try
        {
            // The match ignores case, so "Sheet.PDF" also gets a PDF. A name with no extension, or
            // any other one, gets plain text, which is what the proposed "Cue Sheet.txt" gives.
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                PdfWriter.FromText(L10n.Get("Cue Sheet", []), CueSheetText()).Save(path);
            else
                File.WriteAllText(path, CueSheetText());
            // Cleared on success so an earlier failure no longer shows.
            LastError = null;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A fixed, translated message is shown here instead of the exception's own text,
            // unlike a failed load. Only I/O and access errors are caught; anything else
            // propagates.
            LastError = L10n.Get("Could not save the cue sheet", []);
            return false;
        }
    }

    /// <summary>
    /// Marking needs the running recording's sidecar. Without one, Mark has nothing to write to.
    /// </summary>
    public bool CanMarkClip => _studio.Movie.HasSidecar();

    public string MarkClipHelp => L10n.Get("Start a recording first — clips are marked on it.", []);

    /// <summary>
    /// Drops a clip marker on the recording in progress. False when there is no
    /// recording to mark; the explanation is in the button's help.
    /// </summary>
    public bool MarkSermonClip() =>
        _studio.Movie.Mark(MarkerKind.Clip, L10n.Get("Sermon clip", []), null) != null;
}
