using PelvaLia.Core.Settings;
using System;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Every file a recording leaves behind carries the same timestamp —
/// the folder uses the same one — so everything from one recording is
/// visibly one thing.
/// </summary>
public static class RecordingNaming{
	/// <summary>
	/// A fixed-width, year-first layout sorts by time as plain text. The invariant culture keeps
	/// the digits the same whatever the user's locale.
	/// </summary>
	public static string Timestamp(DateTime local)
		=> local.ToString("yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);

	public static string SessionFolder(DateTime local)
		=> "PelvaLia - " + Timestamp(local) + " = Recording";

	public static string Program   (DateTime local, string ext) => $"Snap Recording-{Timestamp(local)}.{ext}";
	public static string Vertical  (DateTime local, string ext) => $"Snap Recording-{Timestamp(local)}-Vertical.{ext}";
	public static string Clean     (DateTime local, string ext) => $"Snap Recording-{Timestamp(local)}-Clean.{ext}";
	public static string SeparateAudio(DateTime local, SeparateAudioFormat format, bool withEffects)
		=> $"Snap Audio-{Timestamp(local)}-{(withEffects ? "processed" : "raw")}.{AudioExtension(format)}";
	public static string SourceAudio(DateTime local, string sourceName)
		=> $"Snap Audio-{Timestamp(local)}-{Sanitize(sourceName)}-RAW.wav";

	/// <summary>
	/// Any format other than Wav is written as m4a.
	/// </summary>
	public static string AudioExtension(SeparateAudioFormat f) => f == SeparateAudioFormat.Wav ? "wav" : "m4a";

	/// <summary>A feed's own file, named after the feed.</summary>
	public static string IsoFile(string feedName, string ext) => $"{Sanitize(feedName)}.{ext}";

	/// <summary>
	/// Only '/' and ':' are replaced; every other character passes through. Example: "Cam 1: Wide"
	/// becomes "Cam 1- Wide".
	/// </summary>
	public static string Sanitize(string s) => s.Replace('/', '-').Replace(':', '-');

	public static string Transcript(string programStem) => "Transcript-" + programStem + ".txt";

	public static string TranscriptVtt(string programStem) => "Transcript-" + programStem + ".vtt";

	public static string ServiceNotes(string programStem) => "Service Notes-Transcript-" + programStem + ".txt";

	// Report/EDL share the sidecar stem, swapping the trailing .json (non-.json passes through unchanged).
	public static string SupervisorReport(string sidecarPath) => StripJson(sidecarPath) + ".supervisor-report.txt";
	/// <summary>
	/// Only ".json" is stripped, so "x.markers.json" becomes "x.markers.edl".
	/// </summary>
	public static string Edl             (string sidecarPath) => StripJson(sidecarPath) + ".edl";
	static string StripJson(string p) =>
		p.EndsWith(".json", StringComparison.Ordinal) ? p[..^".json".Length] : p;
}
