using PelvaLia.Core.AutoSwitcher;

namespace PelvaLia.Core.State;

public partial class Studio
{
    private StageZoneDetector? _stageZoneDetector;

    /// <summary>
    /// The stage-zone detector over the host's vision analyzer, created on first use and handed to
    /// the AutoSwitcher as its zone tier and occupancy source; null while there is no analyzer.
    /// </summary>
    public StageZoneDetector? StageZoneDetector
    {
        get
        {
            if (_stageZoneDetector is null && AutoFrameVision?.Invoke() is { } vision)
            {
                var detector = _stageZoneDetector = new StageZoneDetector(vision, () => Clock.Monotonic.TotalSeconds);
                detector.WireInto(AutoSwitcher.Inputs, Settings.AutoSwitcherZoneRecentlyOccupiedSeconds);
                // Engines already running took their own copy of the inputs when they were made.
                foreach (var engine in AutoSwitcher.Instances.Values)
                    detector.WireInto(engine.Inputs, Settings.AutoSwitcherZoneRecentlyOccupiedSeconds);
                // The cue host's live occupancy reading.
                CueZoneOccupied ??= id => detector.Occupancy.TryGetValue(id, out var occupied) ? occupied : null;
            }
            return _stageZoneDetector;
        }
    }

    /// <summary>
    /// One stage-zone pass: every pool camera with an active zone in the active scene has its latest
    /// frame analyzed against that zone.
    /// </summary>
    public void SweepStageZones()
    {
        if (StageZoneDetector is not { } detector) return;
        detector.Settings.Apply(Settings);
        foreach (var id in CameraPool())
        {
            if (!Settings.ActiveStageZoneIdsBySource.TryGetValue(id, out var zoneId)) continue;
            var zone = ActiveScene?.Sources.Where(x => x.SourceId == id)
                .SelectMany(StudioCueHost.Decode).FirstOrDefault(z => z.Id == zoneId);
            if (zone is null || Source(id)?.LatestFrame?.ReadCpuCopy() is not { } frame) continue;
            detector.Analyze(id, frame, zone.Zone, Settings.StageZonePersonDetection);
        }
    }
}
