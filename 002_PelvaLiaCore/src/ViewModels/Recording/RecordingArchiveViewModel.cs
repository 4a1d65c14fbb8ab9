/*
 * Backs a searchable archive of past recordings. RebuildAsync runs the scan function on a
 * background thread, keeps the entries it returns and records the folder of each one. State,
 * Results, Tags and Newest are then derived from those entries and Query each time they are read.
 * The per-row tools (recap, vertical cut, thumbnail, silence) go through RecordingHub.Tools. Recap
 * and vertical cut go through Run, which allows one job at a time and reports through BusyId and
 * the Status properties. Changed tells the view that state has moved.
 */
using System.Globalization;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.ViewModels.Recording;

/// <summary>One recording, ready to show.</summary>
public sealed record ArchiveRow(
    RecordingArchive.Entry Entry,
    string Folder,
    string DateText,
    string LengthText,
    bool HasTranscript,
    /// <summary>What a search matched, in the words that matched. Browsing shows none.</summary>
    string? Matched);

public sealed class RecordingArchiveViewModel
{
    public const int NewestShown = 8;
    public const int TagsShown = 24;

    /// <summary>The lengths a recap can be built to, in seconds.</summary>
    public static readonly IReadOnlyList<double> RecapLengths = [30, 60, 90, 180];

    private readonly Studio _studio;
    /// <summary>
    /// Both level and scan can be passed in. Without them the level is Full and scanning uses
    /// RecordingArchiveIndex.Scan.
    /// </summary>
    private readonly Func<ControlLevel> _level;
    private readonly Func<string, IReadOnlyList<RecordingArchive.Entry>> _scan;
    private readonly StreamingPreferences _prefs;

    public RecordingArchiveViewModel(
        Studio studio,
        Func<ControlLevel>? level = null,
        Func<string, IReadOnlyList<RecordingArchive.Entry>>? scan = null)
    {
        _studio = studio;
        _level = level ?? (() => ControlLevel.Full);
        _scan = scan ?? RecordingArchiveIndex.Scan;
        // RecapSeconds reads and writes through this wrapper over the studio's preferences.
        _prefs = new StreamingPreferences(studio.Preferences);
    }

    public event Action? Changed;

    /// <summary>
    /// The level is asked for again on each read, so a change shows without a rebuild.
    /// </summary>
    public bool IsMore => _level() >= ControlLevel.More;
    public bool IsFull => _level() >= ControlLevel.Full;

    /// <summary>Where the recordings live, from the preference itself, so the answer is never
    /// stale. Empty when there is nothing to search.</summary>
    public string Root => _studio.Settings.RecordingDirectory;

    public bool IsBuilding { get; private set; }

    // MARK: Words

    public string Title => L10n.Get("Find a Recording");
    public string Subtitle => L10n.Get("Search past services by what was said in them.");
    public string RefreshHelp => L10n.Get("Read the recordings folder again");
    public string SearchPlaceholder => L10n.Get("prodigal son");
    public string ClearHelp => L10n.Get("Clear the search");

    public async Task RebuildAsync()
    {
        // A call made while a build is running returns at once and does not wait for that build.
        if (IsBuilding) return;
        IsBuilding = true;
        Changed?.Invoke();
        var root = Root;
        try
        {
            // Only a blank root is caught here. A folder that does not exist is left for the scan
            // function to handle.
            _entries = string.IsNullOrWhiteSpace(root)
                ? Array.Empty<RecordingArchive.Entry>()
                : await Task.Run(() => _scan(root));

            // The map is cleared before it is refilled, so ids from an earlier scan cannot keep a
            // stale folder.
            _folders.Clear();
            foreach (var e in _entries) _folders[e.Id] = FolderOf(root, e);
        }
        finally
        {
            IsBuilding = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Entries do not know which folder they came from, so the UI asks here instead. A
    /// plain dictionary rather than mutating the returned objects.</summary>
    private static string FolderOf(string root, RecordingArchive.Entry e)
    {
        // Looks in the root first and then in each direct subfolder for that entry's transcript
        // file, and the first match wins. An entry without a transcript falls back to the root.
        foreach (var dir in new[] { root }.Concat(
                     Directory.Exists(root) ? Directory.EnumerateDirectories(root) : Array.Empty<string>()))
        {
            if (File.Exists(Path.Combine(dir, "Transcript-" + e.Name + ".txt"))) return dir;
        }
        return root;
    }

    private readonly Dictionary<Guid, string> _folders = new();
    private IReadOnlyList<RecordingArchive.Entry> _entries = Array.Empty<RecordingArchive.Entry>();

    public string Query { get; set; } = "";

    public int Count => _entries.Count;
    /// <summary>
    /// Counts only the entries that have words, which is what Coverage treats as searchable.
    /// </summary>
    public int Searchable => _entries.Count(e => e.Words.Count > 0);

    /// <summary>"What it covers", so a short index is understood as such rather than as a bad
    /// search. The reader has to know going in how many recordings carry transcripts.</summary>
    public string Coverage => Searchable == Count
        ? L10n.Get("%lld recordings, all searchable by what was said.", Count)
        : L10n.Get("%lld recordings. %lld can be searched by what was said; %lld have no " +
                   "transcript and are findable by name only.", Count, Searchable, Count - Searchable);

    // MARK: Four states

    public ArchiveState State
    {
        get
        {
            // Building shows only while nothing is loaded. During a refresh the old entries stay
            // visible under their usual state.
            if (IsBuilding && _entries.Count == 0) return ArchiveState.Building;
            if (_entries.Count == 0) return ArchiveState.Empty;
            if (string.IsNullOrWhiteSpace(Query)) return ArchiveState.Browse;
            // Reading Results here runs the search again, as does each read of ResultCount.
            return Results.Count == 0 ? ArchiveState.NoHits : ArchiveState.Results;
        }
    }

    public IReadOnlyList<ArchiveRow> Results =>
        RecordingArchive.Search(Query, _entries).Select(h => Row(h.Entry, string.Join(", ", h.Matched))).ToList();

    public string ResultCount => Results.Count == 1
        ? L10n.Get("1 recording")
        : L10n.Get("%lld recordings", Results.Count);

    public IReadOnlyList<(string Tag, int Uses)> Tags => RecordingArchive.TagCloud(_entries, TagsShown);

    public IReadOnlyList<ArchiveRow> Newest =>
        _entries.OrderByDescending(e => e.RecordedAt).Take(NewestShown)
                .Select(e => Row(e, null)).ToList();

    private ArchiveRow Row(RecordingArchive.Entry e, string? matched) => new(
        e,
        _folders.GetValueOrDefault(e.Id, Root),
        e.RecordedAt.ToString("d", CultureInfo.CurrentCulture),
        Length(e.Duration),
        e.Words.Count > 0,
        matched is { Length: > 0 } ? L10n.Get("matched: %@", matched) : null);

    public static string Length(double seconds)
    {
        // Whole minutes are truncated. For example, 3725 s gives 62 minutes and shows "1h 2m",
        // while 59.9 s shows "0m".
        int whole = (int)(seconds / 60);
        return whole < 60 ? $"{whole}m" : $"{whole / 60}h {whole % 60}m";
    }

    /// <summary>
    /// Only sets the query. The next reads of State and Results then run the search.
    /// </summary>
    public void SearchTag(string tag) { Query = tag; Changed?.Invoke(); }

    // MARK: Recap, vertical cut, thumbnails, gaps, and the folder they live in

    public double RecapSeconds
    {
        get => _prefs.RecapTargetSeconds;
        set { _prefs.RecapTargetSeconds = value; Changed?.Invoke(); }
    }

    /// <summary>
    /// Any value of 180 or more shows as "3m". Smaller values show whole seconds, for example 90
    /// gives "90s".
    /// </summary>
    public static string RecapName(double s) => s >= 180 ? "3m" : $"{s:0}s";

    /// <summary>What the recap button offers, or why there is nothing to build a recap from.</summary>
    public string RecapHelp(ArchiveRow r) => r.HasTranscript
        ? L10n.Get("Build a %lld-second recap from this service", (long)RecapSeconds)
        : L10n.Get("No transcript, so there is nothing to choose recap moments from");

    public string VerticalHelp => L10n.Get("Build a vertical 9:16 cut that follows the speaker");
    public string ThumbnailHelp => L10n.Get("Pick a thumbnail from the best frames in this recording");
    public string SilenceHelp => L10n.Get("Find the gaps in this recording that were measurably quiet");
    public string FolderHelp => L10n.Get("Show this recording in the Finder");

    public bool ToolsAvailable => RecordingHub.Tools is not null;

    public Guid? BusyId { get; private set; }
    public string? StatusText { get; private set; }
    public string? StatusPath { get; private set; }
    public bool StatusIsError { get; private set; }

    private async Task Run(ArchiveRow row, Func<IRecordingTools, Task<ToolResult>> work, string savedKey)
    {
        var tools = RecordingHub.Tools;
        // No tools, or a job already running on any row, makes the call return without doing
        // anything or updating status.
        if (tools is null || BusyId is not null) return;
        BusyId = row.Entry.Id;
        // Only the text is cleared here. StatusPath and StatusIsError keep their earlier values
        // until this job's result arrives.
        StatusText = null;
        Changed?.Invoke();
        try
        {
            var result = await work(tools);
            StatusPath = result.Path;
            StatusIsError = result.Error is not null;
            // An error is shown as given. A success shows the localized saved message passed in.
            StatusText = result.Error ?? L10n.Get(savedKey);
        }
        finally
        {
            // The finally block frees the busy slot even when the work throws. In that case the
            // exception propagates and the status fields are not updated.
            BusyId = null;
            Changed?.Invoke();
        }
    }

    public Task BuildRecapAsync(ArchiveRow row, CancellationToken ct = default)
        => row.HasTranscript
            ? Run(row, t => t.BuildRecapAsync(row.Folder, row.Entry.Name, Math.Max(5, RecapSeconds), ct),
                  "Recap saved — click to show it")
            : Task.CompletedTask;

    public Task BuildVerticalAsync(ArchiveRow row, CancellationToken ct = default)
        => Run(row, t => t.BuildVerticalCutAsync(row.Folder, row.Entry.Name, ct),
               "Vertical cut saved — click to show it");

    public Task<IReadOnlyList<ThumbnailChoice>> ShortlistAsync(ArchiveRow row, CancellationToken ct = default)
        => RecordingHub.Tools?.ThumbnailShortlistAsync(row.Folder, row.Entry.Name, ct)
           ?? Task.FromResult<IReadOnlyList<ThumbnailChoice>>(Array.Empty<ThumbnailChoice>());

    public async Task<string?> SaveThumbnailAsync(ArchiveRow row, ThumbnailChoice choice, CancellationToken ct = default)
    {
        var tools = RecordingHub.Tools;
        if (tools is null) return null;
        // This call does not go through Run, so it leaves BusyId and the status fields untouched
        // and returns the saved path.
        return (await tools.SaveThumbnailAsync(row.Folder, row.Entry.Name, choice, ct)).Path;
    }

    public Task<SilenceReport> SilenceAsync(ArchiveRow row, CancellationToken ct = default)
        => RecordingHub.Tools?.SilenceReviewAsync(row.Folder, row.Entry.Name, ct)
           ?? Task.FromResult(new SilenceReport(Array.Empty<RecordingSilence.Stretch>(), null));

    /// <summary>
    /// Does nothing when no reveal action is registered.
    /// </summary>
    public void Reveal(string path) => RecordingHub.Reveal?.Invoke(path);
}
