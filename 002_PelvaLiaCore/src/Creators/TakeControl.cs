using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;

namespace PelvaLia.Core.Creators
{
/// <summary>
/// The take log's show controls — rolling, ending and circling takes, and the
/// exports written beside the recording.
/// </summary>
public sealed class TakeControl(
    MovieHost host,
    Func<string, bool> isUnlocked,
    CinematicSlate? slate = null,
    Func<CreatorsTiming>? timing = null)
{
    readonly Func<CreatorsTiming> _timing = timing ?? (() => new CreatorsTiming(2d, 3d));

    /// <summary>True while a take is rolling — an open <c>takeStart</c>.</summary>
    public bool IsTakeRolling => TakeLog.IsTakeRolling(host.Markers());

    /// <summary>
    /// Take controls unlock on "takeReview", a different key from the slate's "cinematicMotion".
    /// </summary>
    bool Gate()
    {
        if (isUnlocked("takeReview")) return true;
        host.Transient(L10n.Get("Part of the Movie Pack."), _timing().WarningSeconds);
        return false;
    }

    bool NeedsRecording()
    {
        // True means "stop". The sidecar's presence is the only test of whether a recording is
        // running.
        if (host.HasSidecar()) return false;
        host.Transient(L10n.Get("Start a recording first — takes are logged against it."), _timing().WarningSeconds);
        return true;
    }

    /// <summary>Start or end the current take — the slate numbers it when there is one, the log otherwise.</summary>
    public void ToggleTake()
    {
        // Starting and ending a take both need a recording. Without one, a rolling take cannot be
        // ended from here.
        if (!Gate() || NeedsRecording()) return;
        if (IsTakeRolling)
        {
            // The end marker carries no label or number. The log pairs it with the open start.
            host.Mark(MarkerKind.TakeEnd, "", null);
            host.Transient(L10n.Get("Take ended."), _timing().NoticeSeconds);
            return;
        }
        // The slate's number takes precedence. The log's next number is used only when no slate is
        // attached.
        var number = slate?.TakeNumber() ?? TakeLog.NextTakeNumber(host.Markers());
        host.Mark(MarkerKind.TakeStart, L10n.Get("Take %lld", number), slate?.MarkerDetail(number));
        // The slate is told only after the start marker is written.
        slate?.TakeStarted(number);
        host.Transient(L10n.Get("Take %lld rolling.", number), _timing().NoticeSeconds);
    }

    /// <summary>Circle the most recent take in the log — the supervisor's pick.</summary>
    public void CircleCurrentTake()
    {
        if (!Gate() || NeedsRecording()) return;
        var takes = TakeLog.Takes(host.Markers());
        if (takes.Count == 0)
        {
            host.Transient(L10n.Get("No take to circle yet."), _timing().NoticeSeconds);
            return;
        }
        var take = takes[^1];
        host.Mark(MarkerKind.TakeCircled, L10n.Get("Take %lld circled", take.Number), null);
        host.Transient(L10n.Get("Take %lld circled.", take.Number), _timing().NoticeSeconds);
    }

    /// <summary>
    /// Write the supervisor's take report beside the recording. Returns the path
    /// written, or null with a plain reason.
    /// </summary>
    public string? WriteSupervisorReport()
    {
        // Unlike the cut list, the report needs only a recording path, not a sidecar. It is
        // written even when no takes are logged.
        if (!Gate()) return null;
        string? recordingPath = host.RecordingPath();
        if (string.IsNullOrEmpty(recordingPath))
        {
            host.Transient(L10n.Get("No recording to report on."), _timing().WarningSeconds);
            return null;
        }
        string recordingBase = Path.GetFileNameWithoutExtension(recordingPath);
        string report = TakeLog.SupervisorReport(
            TakeLog.Takes(host.Markers()),
            recordingBase,
            TimecodeRates.Raw(host.TimecodeRate()));
        // "/rec/show.mov" gives "/rec/show.supervisor-report.txt". A path with no directory writes
        // relative to the working directory.
        string path = Path.Combine(Path.GetDirectoryName(recordingPath) ?? "", recordingBase + ".supervisor-report.txt");
        bool written = host.WriteText(path, report);
        host.Transient(L10n.Get(written ? "Report written beside the recording." : "Could not write the report."), _timing().WarningSeconds);
        return written ? path : null;
    }

    /// <summary>Export the current take log as an EDL the editor's cut list can import. Returns the path written.</summary>
    public string? WriteCutListEdl()
    {
        if (!Gate()) return null;
        if (!host.HasSidecar() || host.RecordingPath() is not { Length: > 0 } recordingPath)
        {
            host.Transient(L10n.Get("No recording to export cuts from."), _timing().WarningSeconds);
            return null;
        }
        var markers = host.Markers();
        // A cut with no out-point is carried to the end of the recording — the
        // recording's last marker is the nearest thing to a duration on record.
        var endTimecode = markers.OrderBy(m => m.Frame).LastOrDefault()?.Timecode ?? "00:00:00:00";
        var cuts = CutListExport.Cuts(markers, endTimecode);
        if (cuts.Count == 0)
        {
            host.Transient(L10n.Get("No cuts were recorded — nothing to export."), _timing().WarningSeconds);
            return null;
        }
        string recordingBase = Path.GetFileNameWithoutExtension(recordingPath);
        // "/rec/show.mov" gives "/rec/show.edl".
        string path = Path.Combine(Path.GetDirectoryName(recordingPath) ?? "", recordingBase + ".edl");
        // The drop-frame flag is taken from the current timecode rate, so the EDL's timecode style
        // follows the session.
        bool written = host.WriteText(path, CutListExport.Edl(cuts, recordingBase, TimecodeRates.IsDropFrame(host.TimecodeRate())));
        // The count is cast to long to match the %lld placeholder.
        host.Transient(written ? L10n.Get("%lld cuts exported beside the recording.", (long)cuts.Count) : L10n.Get("Could not write the cut list."), _timing().WarningSeconds);
        return written ? path : null;
    }
}
}
