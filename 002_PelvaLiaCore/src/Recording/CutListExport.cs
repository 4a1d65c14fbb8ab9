using System.Globalization;
using System.Text;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// One clip span in a cut list: the clip's timecode span plus an 8 character
/// reel name derived from its label.
/// </summary>
public sealed record EdlCut(string Reel, string StartTimecode, string EndTimecode, string Label);

/// <summary>
/// Turns a recording's timecode-stamped Cue markers into a cut list, so a
/// finished multi-clip take lands on an editor's timeline already split by
/// clip.
/// </summary>
/// <remarks>
/// A clip's span runs from its own marker to the next marker's timecode (the
/// given end timecode for the last clip); zero-length clips are dropped.
/// </remarks>
public static class CutListExport
{
    /// <summary>Turns ordered cue markers into clip spans. Pure, for tests.</summary>
    public static IReadOnlyList<EdlCut> Cuts(IEnumerable<RecordingMarker> markers, string endTimecode)
    {
        // Only Cue markers become clips; all other kinds are ignored here.
        var cues = markers.Where(m => m.Kind == MarkerKind.Cue).OrderBy(m => m.Frame).ToList();
        var cuts = new List<EdlCut>();
        for (var i = 0; i < cues.Count; i++)
        {
            var next = i + 1 < cues.Count ? cues[i + 1].Timecode : endTimecode;
            // Timecode strings are compared, not frames, so a cue whose timecode equals the next
            // cue's or the end timecode yields no clip.
            if (cues[i].Timecode == next) continue;             // zero-length clip
            cuts.Add(new EdlCut(ReelName(cues[i]), cues[i].Timecode, next, cues[i].Label));
        }
        return cuts;
    }

    /// <summary>A clip's reel name: its label's letters and digits, uppercased, capped at 8 characters.</summary>
    public static string ReelName(RecordingMarker m)
    {
        // "Take 12/B" becomes "TAKE12B". char.IsLetterOrDigit also keeps non-ASCII letters.
        var sanitized = new string((m.Label.Length == 0 ? "CAM" : m.Label)
            .ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (sanitized.Length > 8) sanitized = sanitized[..8];
        // A label with no letters or digits also falls back to "CAM".
        return sanitized.Length == 0 ? "CAM" : sanitized;
    }

    /// <summary>CMX 3600 EDL text for a set of cuts. Pure, for tests.</summary>
    public static string Edl(IReadOnlyList<EdlCut> cuts, string title, bool dropFrame = false)
    {
        var sb = new StringBuilder();
        sb.Append("TITLE: ").Append(title).Append('\n')
          .Append(dropFrame ? "FCM: DROP FRAME\n" : "FCM: NON-DROP FRAME\n");
        for (var i = 0; i < cuts.Count; i++)
        {
            var c = cuts[i];
            // The event number is zero-padded to three digits. Source and record in/out use the
            // same timecodes, so the record side mirrors the source.
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"{i + 1:000}  {c.Reel,-8}  V     C        {c.StartTimecode} {c.EndTimecode} {c.StartTimecode} {c.EndTimecode}\n"));
            // The clip-name comment line is written only for labelled cuts.
            if (c.Label.Length > 0) sb.Append("* FROM CLIP NAME: ").Append(c.Label).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>CMX 3600 EDL for a finished recording, titled after its sidecar file.</summary>
    public static string ExportEdl(RecordingSidecar sidecar, string sidecarPath)
    {
        // Every ".json" occurrence is removed, not just the extension: "a.json.bak" becomes
        // "a.bak".
        var title = Path.GetFileName(sidecarPath).Replace(".json", "", StringComparison.Ordinal);
        return Edl(Cuts(sidecar.Markers, EndTimecodeFor(sidecar)), title,
            TimecodeRates.IsDropFrame(sidecar.TimecodeRate));
    }

    /// <summary>
    /// The recording's end: its last marker's timecode carried on by the wall-clock time from that
    /// marker to the sidecar's end stamp. A sidecar that was never ended, or whose last marker's
    /// timecode does not read, ends at that marker. "00:00:00:00" for an empty marker list.
    /// </summary>
    public static string EndTimecodeFor(RecordingSidecar sidecar)
    {
        var last = sidecar.Markers.OrderBy(m => m.Frame).LastOrDefault();
        if (last is null || sidecar.EndedAt is not { } end || !TryFrames(last.Timecode, sidecar.TimecodeRate, out var frames))
            return last?.Timecode ?? "00:00:00:00";
        return new Timecode(frames + Timecode.FromSeconds((end - last.WallClock).TotalSeconds, sidecar.TimecodeRate).Frames,
            sidecar.TimecodeRate).Label;
    }

    /// <summary>The frame count an "HH:MM:SS:FF" (drop-frame "HH:MM:SS;FF") label stands for at a rate.</summary>
    static bool TryFrames(string label, TimecodeRate rate, out int frames)
    {
        frames = 0;
        var parts = label.Split(':', ';');
        var f = new int[4];
        if (parts.Length != 4) return false;
        for (var i = 0; i < 4; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out f[i])) return false;
        // A drop-frame label skips the first frame numbers of every minute but each tenth.
        var minutes = f[0] * 60 + f[1];
        frames = (minutes * 60 + f[2]) * rate.Nominal() + f[3] - rate.DroppedPerMinute() * (minutes - minutes / 10);
        return true;
    }
}
