/*
 * Finds recorded takes in the recording folder and compares any two of them. RebuildAsync scans on
 * a background thread and pairs each recording's transcript file with its markers file under one
 * shared key. It then points the two picks at the newest and the second-newest take. Differences,
 * Gaps and Verdict are worked out again on every read from the current FirstIndex and SecondIndex.
 * Changed fires once when a rebuild starts and once when it ends, even if the scan throws.
 */
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Recording;

public sealed class CompareTakesViewModel
{
    private readonly Studio _studio;

    public IReadOnlyList<TakeChoice> Choices { get; private set; } = System.Array.Empty<TakeChoice>();
    public CompareTakesViewModel(Studio studio) => _studio = studio;
    public event System.Action? Changed;
    public bool IsBuilding { get; private set; }

    public int FirstIndex { get; set; }
    public int SecondIndex { get; set; }

    public string Title => L10n.Get("Compare Takes");
    public string Subtitle => L10n.Get("What is actually different between two recordings.");

    public async Task RebuildAsync()
    {
        IsBuilding = true; Changed?.Invoke();
        var root = _studio.Settings.RecordingDirectory;
        try
        {
            // A blank root or a folder that does not exist gives an empty list, and no scan runs.
            Choices = string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)
                ? System.Array.Empty<TakeChoice>()
                : await Task.Run(() => Scan(root));
            // Scan sorts newest first, so index 0 is the newest take and index 1 the one before
            // it. With a single take both picks are 0, which makes SameChoice true.
            SecondIndex = 0;
            FirstIndex = Choices.Count > 1 ? 1 : 0;
        }
        finally { IsBuilding = false; Changed?.Invoke(); }
    }

    public static IReadOnlyList<TakeChoice> Scan(string root)
    {
        // Keyed by recording name. Each value holds the transcript path, the markers path and the
        // earliest creation time seen among that recording's files.
        var found = new Dictionary<string, (string? Words, string? Cues, System.DateTime At)>();
        var roots = new List<string> { root };
        // Only the root and its direct subfolders are read, not deeper ones. Folders whose names
        // start with a dot are skipped.
        roots.AddRange(Directory.EnumerateDirectories(root).Where(d => !Path.GetFileName(d).StartsWith('.')));

        foreach (var folder in roots)
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            string name = Path.GetFileName(file);
            // kind 1 is a transcript, kind 2 is a markers file, and 0 is any other file, which
            // keeps a null key and is skipped below.
            string? key = null; int kind = 0;
            if (name.StartsWith("Transcript-", System.StringComparison.Ordinal) && name.EndsWith(".txt", System.StringComparison.Ordinal))
            { key = RecordingArchiveIndex.RecordingName(name); kind = 1; }
            else if (name.EndsWith(".markers.json", System.StringComparison.Ordinal))
            { key = name[..^".markers.json".Length]; kind = 2; }
            if (string.IsNullOrEmpty(key) || name.StartsWith('.')) continue;
            // MaxValue as the starting time makes sure the first file's creation time always wins
            // the minimum.
            var existing = found.GetValueOrDefault(key, (null, null, System.DateTime.MaxValue));
            var at = File.GetCreationTime(file);
            // Each kind overwrites only its own slot. Example: a markers file created at 10:00 and
            // a transcript created at 10:05 give one entry whose time is 10:00.
            found[key] = (kind == 1 ? file : existing.Words,
                          kind == 2 ? file : existing.Cues,
                          at < existing.At ? at : existing.At);
        }

        return found.OrderByDescending(kv => kv.Value.At)
            .Select(kv =>
            {
                // The files are read here, on the thread that Task.Run started, so the UI thread
                // does no file reads.
                var words = kv.Value.Words is null ? null : File.ReadAllText(kv.Value.Words);
                var cues = kv.Value.Cues is null ? null : File.ReadAllText(kv.Value.Cues);
                var take = TakeComparison.BuildTake(kv.Key, words, cues);
                // The label names what the take carries, for example "name  (words)" when it has
                // transcript rows but no cues.
                string have = take.Rows.Count > 0 && take.Cues.Count > 0 ? L10n.Get("words + cues")
                            : take.Rows.Count > 0 ? L10n.Get("words")
                            : take.Cues.Count > 0 ? L10n.Get("cues") : L10n.Get("length only");
                return new TakeChoice(kv.Key, kv.Value.At, kv.Key + "  (" + have + ")", take);
            })
            .ToList();
    }

    public string EmptyTitle => L10n.Get(Choices.Count == 0 ? "No recordings found yet"
                                                            : "Only one recording found");
    public bool CanCompare => Choices.Count >= 2;
    public bool SameChoice => FirstIndex == SecondIndex;
    public string PickTwo => L10n.Get("Pick two different recordings.");

    /// <summary>
    /// Each read compares the two takes again. Verdict reads this and may read Gaps as well, so
    /// each comparison can run more than once.
    /// </summary>
    public IReadOnlyList<string> Differences =>
        CanCompare && !SameChoice
            ? TakeComparison.Differences(Choices[FirstIndex].Take, Choices[SecondIndex].Take)
                .Select(TakeComparison.Describe).ToList()
            : System.Array.Empty<string>();

    public IReadOnlyList<string> Gaps =>
        CanCompare && !SameChoice
            ? TakeComparison.Gaps(Choices[FirstIndex].Take, Choices[SecondIndex].Take)
            : System.Array.Empty<string>();

    public string Verdict
    {
        get
        {
            int count = Differences.Count;
            // Zero differences gives one of two messages, depending on whether Gaps reports
            // anything missing from either take.
            return count switch
            {
                0 when Gaps.Count > 0 => L10n.Get("No differences found in what was recorded."),
                0 => L10n.Get("No differences found. Everything that was recorded matches."),
                1 => L10n.Get("1 difference"),
                _ => L10n.Get("%lld differences", count),
            };
        }
    }
}
