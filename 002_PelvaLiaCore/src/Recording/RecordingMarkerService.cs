using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Owns the sidecar of the running recording: every marker goes through
/// here, under one lock, so no two writers can step on each other across
/// the file.
///
/// <para>It holds the <see cref="ProgrammeClock"/> the recording is stamped
/// against, converts a media time to a frame exactly once, and writes the
/// sidecar on every single mark — so a recording cut short at any instant
/// still has all of its markers up to that instant on disk.</para>
/// </summary>
public sealed class RecordingMarkerService{
	/// <summary>
	/// Used both as the lead-in that earns a "Start" entry and as the minimum gap between kept
	/// chapters.
	/// </summary>
	public const double YouTubeMinimumChapterSeconds = 10;

	readonly IClock _clock;
	readonly ILog   _log;

	public RecordingSidecar? Sidecar     { get; private set; }
	public string?           SidecarPath { get; private set; }
	public bool              IsRecording { get { lock(_gate) return Sidecar is not null; } }

	readonly object        _gate = new();
	ProgrammeClock?        _programme;

	public RecordingMarkerService(IClock? clock = null, ILog? log = null){
		_clock = clock ?? SystemClock.Instance;
		_log   = log   ?? NullLog.Instance;
	}

	// ── sidecar path ─────────────────────────────────────────────────
	// Beside the recording, named after it without its extension.
	public static string SidecarPathFor(string recordingPath){
		var dir  = Path.GetDirectoryName(recordingPath) ?? "";
		var stem = Path.GetFileNameWithoutExtension(recordingPath);
		return Path.Combine(dir, stem + ".markers.json");
	}

	/// <summary>A YouTube chapter list. The first chapter always starts at
	/// zero: a "Start" entry is added when the first chapter is at least ten
	/// seconds in, otherwise the first chapter itself is moved to zero. Any
	/// chapter less than ten seconds after the last kept one is dropped.</summary>
	public static string ChapterList(IEnumerable<RecordingMarker> chapters){
		var kept    = new List<(double position, string label)>();
		var ordered = chapters.OrderBy(c => c.Seconds).ToList();

		// Example: a first chapter at 12 s adds "0:00 Start", then keeps the chapter at 0:12.
		if(ordered.Count > 0 && ordered[0].Seconds >= YouTubeMinimumChapterSeconds)
			kept.Add((0, "Start"));

		foreach(var chapter in ordered){
			// The gap is measured from the last kept chapter, not the last one seen. Example:
			// chapters at 3, 8 and 15 s give 0:00 for the first chapter's label, drop 8 (8 − 0 <
			// 10) and keep 15.
			if(kept.Count > 0 && chapter.Seconds - kept[^1].position < YouTubeMinimumChapterSeconds)
				continue;
			kept.Add((kept.Count == 0 ? 0 : chapter.Seconds, chapter.Label));
		}

		// The output always ends with a newline. With no chapters it is just "\n".
		return string.Join("\n", kept.Select(k => Stamp(k.position) + " " + k.label)) + "\n";
	}

	public static string Stamp(double seconds){
		// Fractions are truncated and negatives clamp to zero. Example: 3725.9 gives "1:02:05" and
		// 65 gives "1:05".
		var total = (int)Math.Max(0, seconds);
		var h = total / 3600;
		var m = (total % 3600) / 60;
		var s = total % 60;
		return h > 0
		    ? string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}:{s:00}")
		    : string.Create(CultureInfo.InvariantCulture, $"{m}:{s:00}");
	}

	/// <summary>
	/// For a path from SidecarPathFor, "x.markers.json" becomes "x.chapters.txt".
	/// </summary>
	public static string ChapterListPathFor(string sidecarPath){
		var name = Path.GetFileName(sidecarPath)
		               .Replace(".markers.json", "", StringComparison.Ordinal);
		return Path.Combine(Path.GetDirectoryName(sidecarPath) ?? "", name + ".chapters.txt");
	}

	// ── lifecycle ────────────────────────────────────────────────────

	/// <summary>Starts a new sidecar for the recording at
	/// <paramref name="recordingPath"/>, stamped against
	/// <paramref name="clock"/>, and writes it straight away.</summary>
	public void Begin(string recordingPath, ProgrammeClock clock, IEnumerable<SidecarSource>? sources = null){
		lock(_gate){
			_programme  = clock;
			Sidecar     = new RecordingSidecar {
				RecordingFileName = Path.GetFileName(recordingPath),
				StartedAt         = _clock.UtcNow,
				TimecodeRate      = clock.Rate,
				StartTimecode     = clock.StartTimecode.Label,
				Sources           = sources?.ToList() ?? new(),
			};
			SidecarPath = SidecarPathFor(recordingPath);
			// The file exists before any mark can land. A failed write is only logged, so Begin
			// still starts the recording.
			Flush();
		}
	}

	/// <summary>Stamp the close, do the final write and write the chapter
	/// list; the sidecar file stays on disk.</summary>
	public void End(){
		lock(_gate){
			// End without Begin, or a second End, does nothing.
			if(Sidecar is null) return;
			Sidecar.EndedAt = _clock.UtcNow;
			Flush();
			// This must run before Sidecar and SidecarPath are cleared, because it returns early
			// once either is null.
			WriteChapterList();
			Sidecar       = null;
			SidecarPath   = null;
			_programme    = null;
		}
	}

	/// <summary>Marks at the clock's monotonic now. A marker carrying its
	/// own media time goes through <see cref="MarkAt"/> instead; both are
	/// stamped against the programme clock.</summary>
	public RecordingMarker? Mark(MarkerKind kind, string label = "",
	                             IReadOnlyDictionary<string, string>? detail = null)
	=> MarkAt(kind, _clock.Monotonic.TotalSeconds, label, detail);

	public RecordingMarker? MarkAt(MarkerKind kind, double mediaTime, string label = "",
	                               IReadOnlyDictionary<string, string>? detail = null){
		lock(_gate){
			// Returns null when no recording is running, and nothing is written.
			if(Sidecar is null || _programme is not { } pc) return null;
			var marker = new RecordingMarker(
				Id:        Guid.NewGuid(),
				Kind:      kind,
				Frame:     pc.Frame(mediaTime),               // rounded once, here, then never again
				Timecode:  pc.Timecode(mediaTime).Label,
				Seconds:   Math.Max(0, mediaTime - pc.Epoch),
				WallClock: _clock.UtcNow,
				Label:     label,
				Detail:    detail ?? new Dictionary<string, string>());
			Sidecar.Markers.Add(marker);
			Flush();            // every marker, no exceptions
			return marker;
		}
	}

	/// <summary>A source can join a recording that is already running; it
	/// replaces any earlier entry with the same source id.</summary>
	public void AddSource(SidecarSource source){
		lock(_gate){
			if(Sidecar is null) return;
			// Replaced by source id, so a source that rejoins leaves one entry.
			Sidecar.Sources.RemoveAll(s => s.SourceId == source.SourceId);
			Sidecar.Sources.Add(source);
			Flush();
		}
	}

	// ── reading ──────────────────────────────────────────────────────

	public static RecordingSidecar? Read(string path){
		// A missing or unreadable file and malformed JSON all come back as null.
		try{ return File.Exists(path) ? RecordingSidecar.FromJson(File.ReadAllText(path)) : null; }
		catch(IOException){ return null; }
	}

	// ── internals ────────────────────────────────────────────────────

	/// <summary>Writes the YouTube chapter list (see <see cref="ChapterList"/>)
	/// beside the sidecar, if the recording has any chapters.</summary>
	void WriteChapterList(){
		if(Sidecar is null || SidecarPath is null) return;
		var chapters = Sidecar.MarkersOf(MarkerKind.Chapter);
		if(chapters.Count == 0) return;
		var path = ChapterListPathFor(SidecarPath);
		// A failure is logged, not thrown, so End still clears its state.
		try  { AtomicFile.WriteAllText(path, ChapterList(chapters)); }
		catch(Exception e){ _log.Error("Recording", $"RecordingMarkerService: could not write {Path.GetFileName(path)}", e); }
	}

	/// <summary>
	/// Errors are swallowed and logged. Every caller holds _gate, so no two writes share the .tmp
	/// file.
	/// </summary>
	void Flush(){
		if(Sidecar is null || SidecarPath is null) return;
		try{
			AtomicFile.WriteAllText(SidecarPath, Sidecar.ToJson());
		}catch(Exception e){
			_log.Error("Recording", $"RecordingMarkerService: could not write {Path.GetFileName(SidecarPath)}", e);
		}
	}
}

/// <summary>Write-to-temp-then-rename, so a crash mid-write leaves the
/// previous complete file rather than a truncated one.</summary>
public static class AtomicFile{
	// The rename is what replaces the file, not the write — a crash mid-write
	// leaves the previous complete file and a stray .tmp, never a
	// truncated file under the real name.
	public static void WriteAllText(string path, string text){
		var tmp = path + ".tmp";
		// UTF-8 without a byte-order mark.
		File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
		// Two writers to the same path at once would share this .tmp name, so callers must
		// serialise their writes.
		File.Move(tmp, path, overwrite: true);
	}
}
