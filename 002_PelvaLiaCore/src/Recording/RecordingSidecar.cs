using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Settings;
using System.Text.Json;

namespace PelvaLia.Core.Recording;

/// <summary>
/// <c>&lt;recording&gt;.markers.json</c> — written next to the recording
/// when it starts, written again on every new marker, and once more when
/// it ends, so a recording that is cut short still has its markers on disk.
///
/// Wire shape (hand-built, not a reflection encoding, so the file's shape
/// does not silently change because a property moved):
///
/// <code>
/// {
///   "version": 1,
///   "recordingFileName": "Snap Recording-….mkv",
///   "startedAt":  ISO-8601 (UTC),
///   "endedAt":    ISO-8601 (UTC, once the recording has ended),
///   "timecodeRate": "…",
///   "startTimecode": "00:34:07:18",
///   "sources": [ { "sourceID", "displayName", "fileName"?,
///                  "recordedOnDevice" } ],
///   "markers": [ { "id", "kind", "frame", "timecode", "seconds",
///                  "wallClock": ISO-8601 (UTC), "label",
///                  "detail": { … } } ]
/// }
/// </code>
///
/// One <c>markers</c> array, not one per kind — a marker row names its own
/// <c>kind</c>. A <c>kind</c> this build doesn't know is skipped on read,
/// so the other markers still load.
/// </summary>
public sealed class RecordingSidecar{
	public const int CurrentVersion = 1;

	public int                Version          { get; set; } = CurrentVersion;
	public string             RecordingFileName{ get; set; } = "";
	public DateTime           StartedAt        { get; set; }
	public DateTime?          EndedAt          { get; set; }
	public TimecodeRate       TimecodeRate     { get; set; } = TimecodeRate.Fps30;
	public string             StartTimecode    { get; set; } = "00:00:00:00";
	public List<SidecarSource>Sources          { get; set; } = new();
	public List<RecordingMarker> Markers        { get; set; } = new();

	/// <summary>
	/// Returns a new list sorted by frame. OrderBy is stable, so markers on the same frame keep the
	/// order they were added in.
	/// </summary>
	public IReadOnlyList<RecordingMarker> MarkersOf(MarkerKind kind) =>
		Markers.Where(m => m.Kind == kind).OrderBy(m => m.Frame).ToList();

	public string ToJson(){
		var doc = new Dictionary<string, object?>{
			["version"]        = Version,
			["recordingFileName"] = RecordingFileName,
			["startedAt"]      = SwiftPrettyJson.Iso8601(StartedAt),
			["timecodeRate"]   = TimecodeRates.Raw(TimecodeRate),
			["startTimecode"]  = StartTimecode,
			["sources"]        = Sources.Select<SidecarSource, object?>(s => {
				var o = new Dictionary<string, object?>{
					["sourceID"]        = s.SourceId,
					["displayName"]     = s.DisplayName,
					["recordedOnDevice"]= s.RecordedOnDevice,
				};
				// fileName is left out rather than written as null. FromJson reads a missing key
				// back as null.
				if(s.FileName is not null) o["fileName"] = s.FileName;
				return o;
			}).ToList(),
			["markers"]        = Markers.Select<RecordingMarker, object?>(m => new Dictionary<string, object?>{
				["id"]        = m.Id.ToString("D").ToUpperInvariant(),
				["kind"]      = MarkerKinds.Raw(m.Kind),
				["frame"]     = m.Frame,
				["timecode"]  = m.Timecode,
				["seconds"]   = m.Seconds,
				["wallClock"] = SwiftPrettyJson.Iso8601(m.WallClock),
				["label"]     = m.Label,
				["detail"]    = m.Detail.ToDictionary(kv => kv.Key, kv => (object?)kv.Value),
			}).ToList(),
		};
		// endedAt is only present once End has stamped it, so a file without it belongs to a
		// recording that is still running or was cut short.
		if(EndedAt is { } e) doc["endedAt"] = SwiftPrettyJson.Iso8601(e);
		return SwiftPrettyJson.Write(doc);
	}

	public static RecordingSidecar? FromJson(string json){
		try{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			// A root that parses but is not an object, such as an array or a bare string, gives
			// null just like malformed JSON.
			if(root.ValueKind != JsonValueKind.Object) return null;
			var s = new RecordingSidecar {
				Version           = Int(root, "version") ?? CurrentVersion,
				RecordingFileName = Str(root, "recordingFileName") ?? "",
				StartedAt         = Date(root, "startedAt") ?? default,
				EndedAt           = Date(root, "endedAt"),
				TimecodeRate      = TimecodeRates.FromRaw(Str(root, "timecodeRate")) ?? TimecodeRate.Fps30,
				StartTimecode     = Str(root, "startTimecode") ?? "00:00:00:00",
			};
			if(root.TryGetProperty("sources", out var sources) && sources.ValueKind == JsonValueKind.Array)
				foreach(var el in sources.EnumerateArray())
					s.Sources.Add(new SidecarSource(
						Str(el, "sourceID") ?? "",
						Str(el, "displayName") ?? "",
						Str(el, "fileName"),
						el.TryGetProperty("recordedOnDevice", out var rod) && rod.ValueKind == JsonValueKind.True));
			if(root.TryGetProperty("markers", out var markers) && markers.ValueKind == JsonValueKind.Array)
				foreach(var el in markers.EnumerateArray()){
					// A row whose kind does not map is dropped on its own, so the rest of the file
					// still loads.
					if(MarkerKinds.FromRaw(Str(el, "kind")) is not { } kind) continue;
					var detail = new Dictionary<string, string>();
					if(el.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.Object)
						foreach(var kv in d.EnumerateObject())
							detail[kv.Name] = kv.Value.ValueKind == JsonValueKind.String
								? kv.Value.GetString()!
								: kv.Value.ToString();
					s.Markers.Add(new RecordingMarker(
						Id:        Guid.TryParse(Str(el, "id"), out var g) ? g : Guid.NewGuid(),
						Kind:      kind,
						Frame:     Int(el, "frame") ?? 0,
						Timecode:  Str(el, "timecode") ?? "",
						Seconds:   el.TryGetProperty("seconds", out var sec) && sec.ValueKind == JsonValueKind.Number
		                               ? sec.GetDouble() : 0,
						WallClock: Date(el, "wallClock") ?? default,
						Label:     Str(el, "label")      ?? "", 
						Detail:    detail));
				}
			return s;
		}catch(JsonException){ return null; }
	}

	static string? Str(JsonElement e, string k)
		=> e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	/// <summary>
	/// A number that is fractional or outside Int32 range reads as null and falls back to the
	/// default. For example, a frame of 2.5 becomes 0.
	/// </summary>
	static int? Int(JsonElement e, string k)
		=> e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
		   ? i : null;

	/// <summary>
	/// A timestamp without an offset is taken as UTC, and one with an offset is converted to UTC.
	/// </summary>
	static DateTime? Date(JsonElement e, string k){
		var s = Str(e, k);
		return s is not null
		    && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
		                         System.Globalization.DateTimeStyles.AdjustToUniversal
		                       | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
			? d : null;
	}
}
