using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Web;
using PelvaLia.Core.Scripture;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// Touches the file system. In production this is <see cref="PhysicalScriptureMetricsFileSystem"/>.
/// </summary>
public interface IScriptureMetricsFileSystem
{
    void CreateDirectory(string path);
    bool FileExists(string path);
    /// <summary>Whether a folder exists at this path.</summary>
    bool DirectoryExists(string path);
    /// <summary>Appends <paramref name="text"/> as UTF-8, creating the file when missing.</summary>
    void AppendText(string path, string text);
    /// <summary>Overwrites a file's entire contents with <paramref name="text"/> as UTF-8.</summary>
    void WriteText(string path, string text);
    /// <summary>One name per directory directly inside the directory.</summary>
    IReadOnlyList<string> ListDirectoryNames(string path);
    /// <summary>Whole-file text, or null when missing.</summary>
    string? ReadText(string path);
}

public sealed class PhysicalScriptureMetricsFileSystem : IScriptureMetricsFileSystem
{
    /// <summary>
    /// No byte-order mark is written, so every file begins directly with its text.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public void AppendText(string path, string text) => File.AppendAllText(path, text, Utf8);
    public void WriteText(string path, string text) => File.WriteAllText(path, text, Utf8);

    public string? ReadText(string path)
    {
        // Also returns null when the read fails with an IOException, such as when another process
        // holds the file. Other exceptions propagate.
        try { return File.Exists(path) ? File.ReadAllText(path, Utf8) : null; }
        catch (IOException) { return null; }
    }

    public IReadOnlyList<string> ListDirectoryNames(string path) =>
        Directory.Exists(path) ? Directory.GetDirectories(path).Select(Path.GetFileName).ToList()! : new List<string>();
}

/// <summary>
/// One saved session folder, with its readable and machine-readable reports as read off disk
/// (null when missing).
/// </summary>
public sealed record ScriptureMetricsSessionFolder(string Name, string Path, string? Text, string? Json);

/// <summary>
/// Records a session of scripture display metrics and persists it per session.
///
/// Folder per session, under the root folder:
///   &lt;session start&gt;\
///     events.jsonl   raw event stream
///     report.txt     readable summary
///     report.json    same summary, machine readable
/// and a log across sessions:
///   sessions.csv
/// </summary>
public sealed class ScriptureMetricsRecorder : IScriptureMetricsSink
{
    // Formats the session's start, the same instant as the "started" field inside the folder's
    // own first event, so a folder read off disk pairs with the event inside it by eye.
    public const string FolderDateFormat = "yyyy-MM-dd HH-mm-ss";

    readonly object _gate = new();
    readonly Func<DateTimeOffset> _clock;
    readonly string _rootFolder;
    readonly IScriptureMetricsFileSystem _fs;
    ScriptureMetricsSession? _session;
    DateTimeOffset _sessionClock;
    string? _folder;
    ScriptureMetricsEpisode? _openEpisode;
    ScriptureMetricsArm? _standingArm;
    /// <summary>
    /// When each word of the current partial was first heard, so words banked later keep the
    /// moment they were spoken rather than the moment they were banked.
    /// </summary>
    List<double> _liveWordTimes = new();
    ScriptureMetricsWindowScanner _scanner = new();

    public ScriptureMetricsRecorder(Func<DateTimeOffset> clock, string rootFolder, IScriptureMetricsFileSystem? fileSystem = null)
    {
        _clock = clock;
        _rootFolder = rootFolder;
        _fs = fileSystem ?? new PhysicalScriptureMetricsFileSystem();
        // Gives Now a base before the first session. BeginIfNeeded resets it at each session
        // start.
        _sessionClock = clock();
    }

    public Func<ScriptureMetricsSettings?>? CurrentSettings { get; set; }
    public Func<ScriptureMetricsSession, ScriptureMetricsLookup?>? MakeLookup { get; set; }
    /// <summary>Lookup over an arbitrary word list, for scanning the banked words.</summary>
    public Func<Func<IReadOnlyList<string>, List<ScriptureMetricsVerse>>?>? MakeWindowLookup { get; set; }
    /// <summary>
    /// The words of the current partial that have not yet been banked. Supplied by the host.
    /// </summary>
    public Func<IReadOnlyList<string>?>? PendingSegmentWords { get; set; }
    public int RecentWordWindow { get; set; }

    public string RootFolder => _rootFolder;
    public bool IsRecording { get { lock (_gate) return _session is not null; } }
    /// <summary>When the current session started; null when not recording.</summary>
    public DateTimeOffset? CurrentSessionStartedAt { get { lock (_gate) return _session?.StartedAt; } }
    double Now => (_clock() - _sessionClock).TotalSeconds;

    /// <summary>Seconds rounded to the millisecond, as written to the event log.</summary>
    static double Round(double t) => Math.Round(t * 1000, MidpointRounding.AwayFromZero) / 1000.0;

    void BeginIfNeeded()
    {
        if (_session is not null) return;
        var d = CurrentSettings?.Invoke();
        // A session begins only once settings are available. Until then, the call that would have
        // started it is dropped.
        if (d is null) return;
        _sessionClock = _clock();
        _session = new ScriptureMetricsSession { StartedAt = _sessionClock, SettingsAtStart = d, SettingsAtEnd = d };
        _liveWordTimes = new();
        _openEpisode = null;
        _folder = null;
        // A fresh scanner keeps the previous session's hits out of this session's report.
        _scanner = new();
    }

    /// <summary>Finish the session and write the report. Safe to call repeatedly/empty.</summary>
    public void Finish() => FinishAndReport();

    /// <summary>Off the calling thread, for shutdown.</summary>
    public Task FinishAsync() => Task.Run(FinishAndReport);

    void FinishAndReport()
    {
        // The whole report runs under the gate. The enumerations below walk
        // _session.Transcript and _session.Episodes, and the recording calls that mutate them
        // take the same gate, so holding it here keeps the recognition thread out while the
        // report reads the session.
        lock (_gate)
        {
            // Returns at once when no session is open, which makes repeated calls harmless.
            var s = _session; if (s is null) return;
            // A partial that never finalised would otherwise be dropped from the transcript.
            var pending = PendingSegmentWords?.Invoke();
            // This must run before _session is cleared below, since Bank drops words once no
            // session is open. The gate is re-entrant, so the nested lock inside Bank does not
            // block.
            if (pending is { Count: > 0 }) Bank(pending);

            var now = Now;
            // The open episode is closed by hand, not through CloseOpenEpisode, so no display line
            // goes to events.jsonl for it. It appears only in the reports.
            if (_openEpisode is not null)
            {
                _openEpisode.HiddenAt = now;
                _openEpisode.EndReason = ScriptureMetricsEndReason.SessionEnded;
            }
            s.EndedAt = now;
            var settings = CurrentSettings?.Invoke();
            if (settings is not null) s.SettingsAtEnd = settings;

            // Recording stops here even when nothing is written below. The next recording call
            // starts a new session through BeginIfNeeded.
            _session = null; _openEpisode = null; _standingArm = null;
            _liveWordTimes = new();

            // Nothing recorded: leave no folder behind, and don't append an all-zero row to the log.
            if (s.IsEmpty) return;
            var lookup = MakeLookup?.Invoke(s);
            // Without a lookup, the finished session is discarded unwritten.
            if (lookup is null) return;

            var folder = EnsureFolder(s);
            // No new words are fed here, only the end-of-session trigger words and the verse
            // lookup, before the hits are read.
            _scanner.Feed(Array.Empty<string>(), s.SettingsAtEnd.EffectiveTriggerWords, lookup.VersesContaining);
            var report = ScriptureMetricsAnalysis.Analyze(s, lookup, RecentWordWindow, _scanner.Hits);
            WriteReport(report, folder);
        }
    }

    /// <summary>
    /// A report computed against a fresh snapshot of the session, without touching it.
    /// Episodes still open are closed at the snapshot's clock, exactly as Finish closes them.
    /// </summary>
    public ScriptureMetricsReport? LiveReport()
    {
        lock (_gate)
        {
            var live = _session; if (live is null) return null;
            var lookup = MakeLookup?.Invoke(live); if (lookup is null) return null;
            var now = Now;
            // These are new lists, so Analyze cannot alter the live session, but the arm objects
            // themselves are shared with it.
            var view = new ScriptureMetricsSession
            {
                StartedAt = live.StartedAt,
                SettingsAtStart = live.SettingsAtStart,
                SettingsAtEnd = CurrentSettings?.Invoke() ?? live.SettingsAtEnd,
                NoOverlayFailures = live.NoOverlayFailures,
                EndedAt = now,
            };
            view.Transcript.AddRange(live.Transcript);
            view.Arms.AddRange(live.Arms);
            // Words of the partial not yet finalised are included at the times they were first heard.
            var pending = PendingSegmentWords?.Invoke();
            if (pending is { Count: > 0 })
            {
                var knownAt = _liveWordTimes.Count > 0 ? _liveWordTimes[^1] : now;
                for (var i = 0; i < pending.Count; i++) view.Transcript.Add(new ScriptureMetricsWord(pending[i], i < _liveWordTimes.Count ? _liveWordTimes[i] : knownAt));
            }
            foreach (var e in live.Episodes)
            {
                var copy = new ScriptureMetricsEpisode
                {
                    Verse = e.Verse, Trigger = e.Trigger, ShownAt = e.ShownAt,
                    HiddenAt = e.HiddenAt, EndReason = e.EndReason,
                    TriggerRunLength = e.TriggerRunLength, Arm = e.Arm,
                };
                // Only the copy gets a provisional end. The live episode stays open.
                if (ReferenceEquals(e, _openEpisode))
                {
                    copy.HiddenAt = now;
                    copy.EndReason = ScriptureMetricsEndReason.SessionEnded;
                }
                view.Episodes.Add(copy);
            }
            _scanner.Feed(Array.Empty<string>(), view.SettingsAtEnd.EffectiveTriggerWords, lookup.VersesContaining);
            return ScriptureMetricsAnalysis.Analyze(view, lookup, RecentWordWindow, _scanner.Hits);
        }
    }

    /// <summary>The saved sessions, newest first, each with its report read off disk.</summary>
    public IReadOnlyList<ScriptureMetricsSessionFolder> RecentSessions(int limit) =>
        _fs.ListDirectoryNames(_rootFolder)
           .OrderByDescending(n => n, StringComparer.Ordinal)
           .Take(Math.Max(0, limit))
           .Select(name =>
           {
               var path = Path.Combine(_rootFolder, name);
               return new ScriptureMetricsSessionFolder(name, path,
                   _fs.ReadText(Path.Combine(path, "report.txt")), _fs.ReadText(Path.Combine(path, "report.json")));
           })
           .ToList();

    public string? SessionsCsv() => _fs.ReadText(Path.Combine(_rootFolder, "sessions.csv"));

    public void ObservePartial(IReadOnlyList<string> words)
    {
        lock (_gate)
        {
            BeginIfNeeded();
            if (_session is null) return;
            // The list only grows, so a word keeps the time the partial first reached it. For
            // example, a 2-word partial at 1.0s then a 5-word one at 1.8s gives times 1.0, 1.0,
            // 1.8, 1.8, 1.8. A shorter partial changes nothing.
            var now = Now;
            while (_liveWordTimes.Count < words.Count) _liveWordTimes.Add(now);
        }
    }

    public void Bank(IReadOnlyList<string> words)
    {
        lock (_gate)
        {
            // The timestamps are cleared even when the words are dropped, so the next partial
            // starts its own timings.
            if (_session is null || words.Count == 0) { _liveWordTimes = new(); return; }
            // Words with no timestamp are taken at the last one heard, or now when none was heard.
            var knownAt = _liveWordTimes.Count > 0 ? _liveWordTimes[^1] : Now;
            var banked = new List<ScriptureMetricsWord>(words.Count);
            for (var i = 0; i < words.Count; i++)
                banked.Add(new ScriptureMetricsWord(words[i], i < _liveWordTimes.Count ? _liveWordTimes[i] : knownAt));
            _liveWordTimes = new();
            _session.Transcript.AddRange(banked);
            var settings = CurrentSettings?.Invoke();
            // The scanner sees banked words only while settings are available. A null window
            // lookup is passed through as it is.
            if (settings is not null)
                _scanner.Feed(words, settings.EffectiveTriggerWords, MakeWindowLookup?.Invoke());
            Append(new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["type"] = "words",
                ["words"] = banked.Select(w => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["w"] = w.W, ["t"] = Round(w.T) }).ToList(),
            });
        }
    }

    public void Arm(string book, int chapter, int verse, bool explicitVerse, ScriptureMetricsArmSource source, string? calloutApp)
    {
        lock (_gate)
        {
            BeginIfNeeded();
            if (_session is null) return;
            var arm = new ScriptureMetricsArm(new ScriptureMetricsVerse(book, chapter, verse), explicitVerse, source, Now, calloutApp);
            // The standing arm is attached to every verse shown afterwards until it is replaced or
            // cleared. Clearing it leaves earlier episodes' arms alone.
            _standingArm = arm;
            _session.Arms.Add(arm);
            Append(new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["type"] = "callOut",
                ["verse"] = arm.Verse.Key,
                ["explicitVerse"] = explicitVerse,
                ["source"] = ScriptureMetricsWire.Wire(source),
                ["app"] = calloutApp ?? "",
                ["t"] = Round(arm.T),
            });
        }
    }

    public void ArmCleared() { lock (_gate) _standingArm = null; }

    public void VerseShown(string book, int chapter, int verse, ScriptureMetricsTrigger trigger, int? runLength)
    {
        lock (_gate)
        {
            BeginIfNeeded();
            if (_session is null) return;
            var now = Now;
            // Showing a verse always closes the previous one as Replaced, so at most one episode
            // is open at a time.
            CloseOpenEpisode(now, ScriptureMetricsEndReason.Replaced);
            var ep = new ScriptureMetricsEpisode
            {
                Verse = new ScriptureMetricsVerse(book, chapter, verse),
                Trigger = trigger,
                ShownAt = now,
                TriggerRunLength = runLength,
                Arm = _standingArm,
            };
            _session.Episodes.Add(ep);
            _openEpisode = ep;
        }
    }

    public void VerseHidden(ScriptureMetricsEndReason reason)
    {
        lock (_gate) CloseOpenEpisode(Now, reason);
    }

    public void NoOverlay()
    {
        // Counts only inside a session. Unlike the display calls, it never starts one.
        lock (_gate) if (_session is not null) _session.NoOverlayFailures++;
    }

    /// <summary>
    /// The display event is written at close rather than at show, so each line carries both times.
    /// An episode still open has no line yet.
    /// </summary>
    void CloseOpenEpisode(double t, ScriptureMetricsEndReason reason)
    {
        var ep = _openEpisode; if (ep is null || _session is null) return;
        ep.HiddenAt = t;
        ep.EndReason = reason;
        _openEpisode = null;
        Append(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["type"] = "display",
            ["verse"] = ep.Verse.Key,
            ["trigger"] = ScriptureMetricsWire.Wire(ep.Trigger),
            ["shownAt"] = Round(ep.ShownAt),
            ["hiddenAt"] = Round(t),
            ["ended"] = ScriptureMetricsWire.Wire(reason),
            ["run"] = ep.TriggerRunLength ?? 0,
            ["callOut"] = ep.Arm?.Verse.Key ?? "",
        });
    }

    string EnsureFolder(ScriptureMetricsSession s)
    {
        if (_folder is not null) return _folder;
        // Year-first, zero-padded fields make ordinal name order match start order, which
        // RecentSessions relies on for newest first. The time is the offset's own clock time.
        var dir = Path.Combine(_rootFolder, s.StartedAt.ToString(FolderDateFormat, CultureInfo.InvariantCulture));
        _fs.CreateDirectory(dir);
        _folder = dir;
        // The first event of a session creates the folder and writes this header first, so
        // events.jsonl always opens with the session line.
        var evt = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["type"] = "session",
            ["started"] = ScriptureMetricsAnalysis.Iso(s.StartedAt),
            ["settings"] = SettingsDictionary(s.SettingsAtStart),
        };
        _fs.AppendText(Path.Combine(dir, "events.jsonl"), JsonSerializer.Serialize(evt) + "\n");
        return dir;
    }

    void Append(SortedDictionary<string, object?> evt)
    {
        // Events arriving when no session is open are dropped.
        if (_session is null) return;
        var dir = EnsureFolder(_session);
        _fs.AppendText(Path.Combine(dir, "events.jsonl"), JsonSerializer.Serialize(evt) + "\n");
    }

    /// <summary>
    /// Null properties are left out of report.json entirely.
    /// </summary>
    static readonly JsonSerializerOptions ReportJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new IsoDateConverter() },
    };

    /// <summary>
    /// Every DateTimeOffset on the report serializes the way ScriptureMetricsAnalysis.Iso
    /// writes them by hand.
    /// </summary>
    sealed class IsoDateConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            DateTimeOffset.Parse(reader.GetString()!, CultureInfo.InvariantCulture);
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteStringValue(ScriptureMetricsAnalysis.Iso(value));
    }

    void WriteReport(ScriptureMetricsReport report, string dir)
    {
        // report.json names its keys in ordinal order, whatever order the report's properties
        // are declared in.
        var json = Sorted(JsonSerializer.SerializeToNode(report, ReportJson)!);
        _fs.WriteText(Path.Combine(dir, "report.json"),
            json.ToJsonString(new JsonSerializerOptions { WriteIndented = true, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        _fs.WriteText(Path.Combine(dir, "report.txt"), ScriptureMetricsAnalysis.TextReport(report));

        var csv = Path.Combine(_rootFolder, "sessions.csv");
        _fs.CreateDirectory(_rootFolder);
        var newFile = !_fs.FileExists(csv);
        // The header is written only when the file is missing, so an existing log keeps its old
        // columns. The names must stay in step with ScriptureMetricsAnalysis.CsvRow.
        if (newFile) _fs.WriteText(csv, "started,minutes,triggerWords,armedTriggerWords,requireUnique,fastReferenceDisplay,dwellSeconds,stickyCallOuts,versesDisplayed,readAloud,neverRead,callOuts,callOutsDisplayed,medianPercentHeard,medianLatency,p90Latency,removedWhileBeingRead,flashes,backwardSteps,versesSkipped,percentChronological,missedRecitations,missedWordSets\n");
        _fs.AppendText(csv, ScriptureMetricsAnalysis.CsvRow(report) + "\n");
    }

    /// <summary>
    /// Rebuilds the tree rather than reordering it in place, because a JsonNode can belong to only
    /// one parent. Leaves are deep-cloned before they go into the new objects.
    /// </summary>
    static JsonNode? Sorted(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Sorted(p.Value)))),
        JsonArray a  => new JsonArray(a.Select(Sorted).ToArray()),
        _            => node?.DeepClone(),
    };

    static SortedDictionary<string, object?> SettingsDictionary(ScriptureMetricsSettings s) => new(StringComparer.Ordinal)
    {
        ["triggerWords"] = s.TriggerWords,
        ["armedTriggerWords"] = s.ArmedTriggerWords,
        ["requireUnique"] = s.RequireUnique,
        ["fastReferenceDisplay"] = s.FastReferenceDisplay,
        ["dwellSeconds"] = s.DwellSeconds,
        ["stickyCallOuts"] = s.StickyCallOuts,
        ["autoDisplay"] = s.AutoDisplay,
    };
}
