using System.Security.Cryptography;
using PelvaLia.Core.TranscriptFinding;
using System.Text;
using System.Text.RegularExpressions;

namespace PelvaLia.Core.Recording;

/// <summary>Builds archive entries from the artifacts <c>RecordingLibrary</c> already
/// writes, and scans the library directory into an index. The index is derived, so a stale
/// or missing one is rebuilt rather than fatal (`steps.md` H3a).</summary>
public static class RecordingArchiveIndex
{
    public const string TopicsHeading = "TOPICS";

    /// <summary>A committed transcript line: `[HH:MM:SS] Words`.</summary>
    private static readonly Regex RowPattern = new(@"^\[(\d{2}):(\d{2}):(\d{2})\]\s*(.*)$", RegexOptions.Compiled);

    /// <summary>The timestamped lines of a transcript, committed rows only; a `[partial]`
    /// streaming line is the engine's guess, not the transcript (`steps.md` J2).</summary>
    public static IReadOnlyList<TranscriptRow> ParseRows(string text)
    {
        var rows = new List<TranscriptRow>();
        // Splitting on '\n' and then trimming '\r' from each line accepts both LF and CRLF
        // transcripts.
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.TrimEnd('\r');
            var match = RowPattern.Match(line);
            if (!match.Success) continue;
            var words = match.Groups[4].Value.Trim(' ', '\t');
            if (words.StartsWith("[partial]", StringComparison.Ordinal) || words.Length == 0) continue;
            // Hours are two digits, so a start never exceeds 99:59:59 = 359999 seconds. For
            // example, [01:02:03] gives 3723.
            var hours = int.Parse(match.Groups[1].Value);
            var start = hours * 3600 + int.Parse(match.Groups[2].Value) * 60 + int.Parse(match.Groups[3].Value);
            rows.Add(new TranscriptRow(start, words));
        }
        return rows;
    }

    /// <summary>Tokenizes a transcript the same way the recorder writes it: `[HH:MM:SS] Words`
    /// per committed line, partials skipped. Words keep their order and repeats.</summary>
    public static (IReadOnlyList<string> Words, double Duration, int Line) ParseTranscript(string text)
    {
        var rows = ParseRows(text);
        var words = rows.SelectMany(r => StopWords.Tokens(r.Text)).ToList();
        // Rows need not be in time order, so Max takes the latest start. DefaultIfEmpty makes an
        // empty transcript give 0 instead of throwing.
        var duration = rows.Select(r => (double)r.Start).DefaultIfEmpty(0).Max();
        return (words, duration, rows.Count);
    }

    /// <summary>The tag list from a Service Notes file: the line after `TOPICS`, split on
    /// commas. Empty when the notes carry no tags.</summary>
    public static IReadOnlyList<string> ParseTags(string serviceNotes)
    {
        var lines = serviceNotes.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // Only the first line starting with the heading counts. A longer word such as TOPICSX also
        // matches.
        var left = lines.FindIndex(l => l.StartsWith(TopicsHeading, StringComparison.Ordinal));
        // A heading on the last line has no tag line after it, so the result is no tags.
        if (left < 0 || left + 1 >= lines.Count) return Array.Empty<string>();
        // Tags are lowercased and blank ones dropped. Duplicates within the line are kept.
        return lines[left + 1].Split(',')
            .Select(t => t.Trim().ToLowerInvariant())
            .Where(t => t.Length > 0)
            .ToList();
    }

    /// <summary>The recording name `Transcript-{Name}.txt` -> `{Name}`; null for a file that
    /// is not a recording.</summary>
    public static string? RecordingName(string transcriptFileName)
    {
        var stem = Path.GetFileNameWithoutExtension(transcriptFileName);
        if (!stem.StartsWith("Transcript-", StringComparison.Ordinal)) return null;
        var name = stem["Transcript-".Length..];
        // An empty name, as in "Transcript-.txt", also means no recording. "Transcript-Demo.txt"
        // gives "Demo".
        return name.Length == 0 ? null : name;
    }

    /// <summary>
    /// The whole stem is kept, so "Transcript-Demo.txt" pairs with "Service
    /// Notes-Transcript-Demo.txt".
    /// </summary>
    public static string ServiceNotesFileName(string transcriptFileName) =>
        "Service Notes-" + Path.GetFileNameWithoutExtension(transcriptFileName) + ".txt";

    /// <summary>Builds one entry from its artifacts; the transcript is required, notes are
    /// not (`steps.md` H3a). <c>recordedAt</c> is the recording's creation time.</summary>
    public static RecordingArchive.Entry Entry(
        Guid id, string name, DateTime recordedAt, string? transcript, string? serviceNotes)
    {
        // Without a transcript the entry has no words and zero duration. The row count is not
        // used.
        var (words, duration, _) = transcript != null
            ? ParseTranscript(transcript)
            : (new List<string>(), 0d, 0);
        return new RecordingArchive.Entry(
            id, name, recordedAt, duration, words,
            serviceNotes == null ? Array.Empty<string>() : ParseTags(serviceNotes));
    }

    /// <summary>A recording's id is stable across rescans: SHA-256 of its transcript path,
    /// truncated to 16 bytes in version-5 GUID form. Path keyed, so a rename changes it.</summary>
    public static Guid StableId(string path) => StableIdFor("recording:" + path);

    /// <summary>A fallback id for a transcript row with no recording behind it yet (history
    /// browsed before its recording was indexed): the same stable-id scheme, under a key
    /// that cannot collide with a path key.</summary>
    public static Guid StableIdFor(string key)
    {
        var full = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // SHA-256 yields 32 bytes, and only the first 16 fit in a GUID.
        var bytes = full.Take(16).ToArray();
        // The high nibble of byte 6 becomes 5, the version field.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        // The top two bits of byte 8 become 10, the RFC 4122 variant.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // Parsing hex text keeps the bytes in printed order. new Guid(byte[]) would read the first
        // three groups little-endian and move the version nibble out of its printed position.
        var hex = Convert.ToHexString(bytes);
        return Guid.Parse(
            $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}");
    }

    /// <summary>Indexes every recording artifact set under <c>root</c> - each transcript and
    /// whatever companions it has. A directory's hidden files are the user's library hygiene
    /// and stay unindexed. The library is a bounded hierarchy (root plus one level of
    /// workspace folders), walked one level at a time because .NET's enumeration does not
    /// declare symlinks unsearchable, so a recursive search could escape the library.</summary>
    public static IReadOnlyList<RecordingArchive.Entry> Scan(string root)
    {
        var entries = new List<RecordingArchive.Entry>();
        // A missing library yields an empty index, not an error.
        if (!Directory.Exists(root)) return entries;

        var folders = new List<string> { root };
        // Only the direct subfolders are listed here. Dot-named workspace folders are skipped like
        // hidden files.
        folders.AddRange(Directory.EnumerateDirectories(root).Where(d => !Path.GetFileName(d).StartsWith('.')));
        foreach (var folder in folders)
        foreach (var transcript in Directory.EnumerateFiles(folder, "Transcript-*.txt")
                     .Where(f => !Path.GetFileName(f).StartsWith('.')))
        {
            var name = RecordingName(Path.GetFileName(transcript));
            // The file pattern still admits "Transcript-.txt", and its empty name is rejected
            // here.
            if (name == null) continue;
            // Notes are looked up in the same folder as their transcript.
            var notes = Path.Combine(folder, ServiceNotesFileName(Path.GetFileName(transcript)));
            entries.Add(Entry(
                StableId(transcript), name, File.GetCreationTime(transcript),
                File.ReadAllText(transcript), File.Exists(notes) ? File.ReadAllText(notes) : null));
        }
        // Newest recording first.
        return entries.OrderByDescending(e => e.RecordedAt).ToList();
    }
}
