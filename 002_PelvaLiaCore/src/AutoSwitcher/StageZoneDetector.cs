using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Toggles that directly affect detection cost or responsiveness. The detector reads this
/// object (not the full <see cref="AppSettings"/>) so tests can build one without pulling in
/// the whole settings file.
/// </summary>
public sealed class StageZoneDetectorSettings
{
    /// <summary>How the bounding box is tested against the polygon. See <see cref="StageZoneContainment"/>.</summary>
    public StageZoneContainmentMode ContainmentMode { get; set; }

    /// <summary>Copies the detection-related values out of the app settings.</summary>
    public void Apply(AppSettings s)
    {
        ContainmentMode = s.StageZoneContainmentMode;
        // The seconds value is used directly as a count of negative reads: 2.5 rounds away from
        // zero to 3, and anything under 0.5 is raised to 1, so the streak is never zero.
        OccupancyExitStreak = Math.Max(1, (int)Math.Round(s.StageZoneEmptyDelaySeconds, MidpointRounding.AwayFromZero));
        // The delay is doubled before rounding, so each second is two face misses. For example,
        // 0.75 s gives 1.5, which rounds to 2, and 0.2 s gives 0, which is raised to 1.
        FaceFrontExitStreak = Math.Max(1, (int)Math.Round(s.FaceTurnAwayDelaySeconds * 2, MidpointRounding.AwayFromZero));
        // Performance mode halves the person and motion rates. The face pass keeps its full rate
        // only when the enhanced face rate is on.
        PersonInterval = s.PerformanceMode ? 4 : 2;
        MotionInterval = s.PerformanceMode ? 2 : 1;
        FaceFrontInterval = s.PerformanceMode && !s.FaceDetectionEnhancedRate ? 2 : 1;
        // The map is cleared first, so a camera dropped from the settings falls back to the
        // default rate of 2 instead of keeping its old entry.
        PerSourceDetectorRateHz.Clear();
        foreach (var (id, rate) in s.PerCameraDetectorRateHz)
            PerSourceDetectorRateHz[id] = rate;
    }

    /// <summary>Run person detection on every Nth frame per source. 2 at 30fps ≈ 15Hz — enough to catch a walk-in without burning CPU on every visit-less camera.</summary>
    public int PersonInterval { get; set; } = 2;

    /// <summary>Run the motion fallback on every Nth frame per source. Cheap, so it runs often.</summary>
    public int MotionInterval { get; set; } = 1;

    /// <summary>Run the face-frontality pass on every Nth frame.</summary>
    public int FaceFrontInterval { get; set; } = 1;

    /// <summary>Downgrade tiers only after this many consecutive negative observations, so one missed frame does not flicker the badge. Default 1 = immediate.</summary>
    public int OccupancyExitStreak { get; set; } = 1;

    /// <summary>Consecutive face misses required before a frontal face or a face in the zone is dropped. Default 2.</summary>
    public int FaceFrontExitStreak { get; set; } = 2;

    /// <summary>Consecutive face hits required before a frontal face or a face in the zone is reported. Default 2.</summary>
    public int FaceFrontEnterStreak { get; set; } = 2;

    /// <summary>Maximum |yaw| in radians for a face to be classed front-facing. ~0.5 = ±28°. Forgiving so someone talking to the camera counts, not just staring dead-on.</summary>
    public double FrontalYawLimit { get; set; } = 0.5;

    /// <summary>Maximum |roll| in radians for a face to be classed front-facing. A head tilted on its side is not facing the camera.</summary>
    public double FrontalRollLimit { get; set; } = 0.45;

    /// <summary>Minimum normalized face height for a face to count as being inside the zone. Kept low on purpose so close faces are not rejected.</summary>
    public double FaceInZoneMinHeight { get; set; } = 0.04;

    /// <summary>
    /// Minimum normalized face height for the frontal test. Deliberately higher than the
    /// in-zone floor, so a small, distant face does not count as facing the camera.
    /// </summary>
    public double FrontalMinHeight { get; set; } = 0.08;

    /// <summary>Per-pixel frame-difference threshold (0.0–1.0) that counts as motion inside an unoccupied zone.</summary>
    public double MotionThreshold { get; set; } = 0.015;

    /// <summary>How many sample columns and rows to compare inside the zone bounding box for the motion check. Higher costs more, sees detail missed over large areas.</summary>
    public int MotionGridSteps { get; set; } = 32;

    /// <summary>Per-source detector rate. A rate below 2 makes the person and face passes for that source run only on every second frame. Absent = 2.</summary>
    public Dictionary<Guid, int> PerSourceDetectorRateHz { get; } = new();
}

/// <summary>
/// Watches each source's selected zone and keeps an occupancy + tier map fresh, cheaply.
///
/// Detection cost matters more than detection quality here: this runs many streams at once and
/// has to be invisible under the app's other visual processing. So each heavy pass has its own
/// frame interval, the motion fallback runs far more often than person detection, and an
/// unoccupied zone with no one near it costs one frame difference and nothing else.
/// </summary>
public sealed class StageZoneDetector
{
    private IVisionAnalyzer _vision;
    private Func<double> _now;
    private readonly Dictionary<Guid, BgraFrame> _previous = new();
    private readonly Dictionary<Guid, int> _frameCounts = new();
    private readonly Dictionary<Guid, int> _faceFrontHits = new();
    private readonly Dictionary<Guid, int> _faceFrontMisses = new();
    private readonly Dictionary<Guid, int> _faceRectHits = new();
    private readonly Dictionary<Guid, int> _faceRectMisses = new();
    private readonly Dictionary<Guid, int> _exitMisses = new();

    public StageZoneDetector(IVisionAnalyzer vision, Func<double> now)
    {
        _vision = vision;
        _now = now;
    }

    public StageZoneDetectorSettings Settings { get; } = new();

    /// <summary>Per source: any detection inside the zone, and whether it was a frontal face specifically.</summary>
    public Dictionary<Guid, bool> Occupancy { get; } = new();
    public Dictionary<Guid, bool> MotionPresent { get; } = new();
    public Dictionary<Guid, bool> FaceRectPresent { get; } = new();
    public Dictionary<Guid, bool> FaceFrontality { get; } = new();
    public Dictionary<Guid, double> LastOccupiedAt { get; } = new();

    /// <summary>
    /// Runs one frame through whichever detection passes are due.
    /// </summary>
    public void Analyze(Guid sourceId, BgraFrame frame, StageZone zone, bool usePersonDetection)
    {
        if (!zone.IsValid) return;
        // The per-source counter reads 1 on the first analyzed frame. Invalid zones return before
        // counting, so they do not shift the interval phase.
        int n = _frameCounts.TryGetValue(sourceId, out var c) ? c : 0;
        n++;
        _frameCounts[sourceId] = n;

        // Integer division means only rates below 2 change anything. A rate of 1, 0 or less gives
        // stride 2, and any rate of 2 or more gives stride 1 (3 → 2 / 3 = 0 → 1).
        int rate = Settings.PerSourceDetectorRateHz.TryGetValue(sourceId, out var hz) ? hz : 2;
        int stride = Math.Max(1, 2 / Math.Max(1, rate));
        bool personTurn = n % stride == 0;

        // Motion runs first so the face gate below sees this frame's motion result. When person
        // detection is off, motion is the only thing that commits occupancy.
        if (n % Settings.MotionInterval == 0)
            RunMotion(frame, zone, sourceId, alsoCommitOccupancy: !usePersonDetection);
        // Both the stride and PersonInterval must divide n. Stride 2 with interval 4 runs every
        // 4th frame, and stride 2 with interval 3 runs every 6th.
        if (personTurn && usePersonDetection && n % Settings.PersonInterval == 0)
            RunPerson(frame, zone, sourceId);

        // Frontality is the expensive, face-specific pass. Only run it when motion or occupancy
        // already report something in this zone.
        if (personTurn && n % Settings.FaceFrontInterval == 0)
        {
            if (MotionPresent.GetValueOrDefault(sourceId) || Occupancy.GetValueOrDefault(sourceId))
                RunFaces(frame, zone, sourceId);
            else
            {
                // Nothing in the zone counts as a face miss, so the face flags can still clear.
                ApplyFaceRectHysteresis(false, sourceId);
                ApplyFaceFrontHysteresis(false, sourceId);
            }
        }
    }

    /// <summary>Forget a source's zone and history, e.g. after its zone is edited or the source is removed.</summary>
    public void ClearZone(Guid sourceId)
    {
        // Entries are removed rather than set false. The source then reads Unknown in TierOf and
        // not-empty in IsZoneEmpty, and its next frame becomes a fresh motion baseline.
        Occupancy.Remove(sourceId);
        MotionPresent.Remove(sourceId);
        FaceRectPresent.Remove(sourceId);
        FaceFrontality.Remove(sourceId);
        LastOccupiedAt.Remove(sourceId);
        _previous.Remove(sourceId);
        _frameCounts.Remove(sourceId);
        _faceFrontHits.Remove(sourceId);
        _faceFrontMisses.Remove(sourceId);
        _faceRectHits.Remove(sourceId);
        _faceRectMisses.Remove(sourceId);
        _exitMisses.Remove(sourceId);
    }

    private void RunPerson(BgraFrame frame, StageZone zone, Guid sourceId)
    {
        var mode = Settings.ContainmentMode;
        // A single person box that passes the containment test is enough.
        bool occupied = _vision.DetectPersons(frame).Any(b => mode.Contains(b, zone));
        CommitOccupancy(occupied, sourceId);
    }

    /// <summary>Records one occupancy reading; the zone is published empty only after <see cref="StageZoneDetectorSettings.OccupancyExitStreak"/> negative reads in a row.</summary>
    public void CommitOccupancy(bool occupied, Guid sourceId)
    {
        if (occupied)
        {
            // A positive read clears the miss run. LastOccupiedAt is stamped only on the change
            // from absent or false to true, so a continuing stay keeps its entry time.
            _exitMisses[sourceId] = 0;
            if (Occupancy.TryGetValue(sourceId, out var wasOccupied) && wasOccupied) return;
            LastOccupiedAt[sourceId] = _now();
            Occupancy[sourceId] = true;
            return;
        }

        // Hold occupancy briefly so a single missed person-detection frame does not downgrade the tier.
        _exitMisses[sourceId] = Get(_exitMisses, sourceId) + 1;
        // Until the run reaches the streak, the previous value stands. With a streak of 3, the
        // reads true, false, false, false publish empty on the third false.
        if (_exitMisses[sourceId] < Settings.OccupancyExitStreak) return;
        // Publish occupancy empty, but do not stamp LastOccupiedAt here: that timestamp is the
        // baseline of when the zone was entered.
        if (Occupancy.TryGetValue(sourceId, out var nowOccupied) && !nowOccupied) return;
        // An absent entry is also set false here, so a first full negative run marks the source as
        // observed empty.
        Occupancy[sourceId] = false;
    }

    private void RunFaces(BgraFrame frame, StageZone zone, Guid sourceId)
    {
        var mode = Settings.ContainmentMode;
        bool rectHit = false;
        bool front = false;
        foreach (var f in _vision.DetectFaces(frame))
        {
            if (!mode.Contains(f.Box, zone)) continue;   // out of zone: ignore entirely
            double h = f.Box.Height;
            // Faces below the in-zone floor are dropped before either flag is set. A face can
            // therefore count as in the zone without being large enough to be frontal, but never
            // the reverse.
            if (h < Settings.FaceInZoneMinHeight) continue;
            rectHit = true;
            // Frontal check is stricter than the in-zone floor.
            if (h >= Settings.FrontalMinHeight && Math.Abs(f.Yaw) <= Settings.FrontalYawLimit && Math.Abs(f.Roll) <= Settings.FrontalRollLimit)
                front = true;
        }
        // The two hysteresis paths keep separate counters, so one frame can add a rect hit and a
        // frontal miss at once.
        ApplyFaceRectHysteresis(rectHit, sourceId);
        ApplyFaceFrontHysteresis(front, sourceId);
    }

    /// <summary>Frontality hysteresis: enter after consecutive hits, leave only after a run of misses.</summary>
    public void ApplyFaceFrontHysteresis(bool hit, Guid id)
    {
        if (hit)
        {
            // A hit clears the miss run and a miss clears the hit run, so only unbroken runs count
            // toward either streak.
            _faceFrontHits[id] = Get(_faceFrontHits, id) + 1; _faceFrontMisses[id] = 0;
            // Entering frontal also stamps LastOccupiedAt, which moves the switcher's wait
            // baseline to this moment.
            if (_faceFrontHits[id] >= Settings.FaceFrontEnterStreak && !FaceFrontality.GetValueOrDefault(id))
            { FaceFrontality[id] = true; LastOccupiedAt[id] = _now(); }
        }
        else
        {
            _faceFrontMisses[id] = Get(_faceFrontMisses, id) + 1; _faceFrontHits[id] = 0;
            // An absent entry is set false too, so a source whose faces never qualified becomes
            // explicitly non-frontal after the exit streak.
            if (_faceFrontMisses[id] >= Settings.FaceFrontExitStreak && (!FaceFrontality.TryGetValue(id, out var wasFront) || wasFront))
                FaceFrontality[id] = false;
        }
    }

    /// <summary>Face-present hysteresis: require a short run of face hits before reporting a face in the zone, and hold it through dropped frames on the way out. A face hit also counts as occupancy.</summary>
    public void ApplyFaceRectHysteresis(bool hit, Guid id)
    {
        if (hit)
        {
            _faceRectHits[id] = Get(_faceRectHits, id) + 1;
            _faceRectMisses[id] = 0;
            // This reuses the frontal enter and exit streaks, since there are no separate
            // face-rect settings.
            if (_faceRectHits[id] >= Settings.FaceFrontEnterStreak && !FaceRectPresent.GetValueOrDefault(id))
            {
                FaceRectPresent[id] = true;
                LastOccupiedAt[id] = _now();
            }
            // Every hit commits occupancy at once, even before FaceRectPresent has met its enter
            // streak. A miss commits nothing, so face misses alone never empty the zone.
            CommitOccupancy(true, id);
            return;
        }
        _faceRectMisses[id] = Get(_faceRectMisses, id) + 1;
        _faceRectHits[id] = 0;
        if (_faceRectMisses[id] >= Settings.FaceFrontExitStreak && (!FaceRectPresent.TryGetValue(id, out var wasPresent) || wasPresent))
            FaceRectPresent[id] = false;
    }

    private static int Get(Dictionary<Guid, int> dict, Guid id) => dict.TryGetValue(id, out var v) ? v : 0;

    private void RunMotion(BgraFrame frame, StageZone zone, Guid sourceId, bool alsoCommitOccupancy)
    {
        if (!_previous.TryGetValue(sourceId, out var prev))
        {
            _previous[sourceId] = frame;   // first frame establishes a baseline; there is nothing to diff yet
            return;
        }
        // The baseline is replaced before diffing, so each diff compares consecutive motion-pass
        // frames of this source. For example, those frames are two apart when MotionInterval is 2.
        _previous[sourceId] = frame;

        // The comparison is strictly greater, so a mean equal to the threshold reads as no motion.
        bool moving = PixelDifference(frame, prev, zone, Settings.MotionGridSteps) > Settings.MotionThreshold;
        MotionPresent[sourceId] = moving;
        if (alsoCommitOccupancy)
            CommitOccupancy(moving, sourceId);
    }

    /// <summary>
    /// Mean frame-difference (0–1) over a grid of pixels inside the zone bounding box's pixels,
    /// given a zone that answers its own point-in-polygon question. Public for tests.
    /// </summary>
    public static double PixelDifference(BgraFrame current, BgraFrame previous, StageZone zone, int gridSteps = 32)
    {
        var cur = current.Data.Span;
        var prev = previous.Data.Span;
        int width = current.Width;
        int height = current.Height;
        int stride = current.Stride;

        var bbox = zone.BoundingBox;
        // Normalized bounds become pixel indices clamped to the frame. x1 and y1 are inclusive.
        int x0 = Math.Max(0, (int)(bbox.MinX * width));
        int y0 = Math.Max(0, (int)(bbox.MinY * height));
        int x1 = Math.Min(width - 1, (int)(bbox.MaxX * width));
        int y1 = Math.Min(height - 1, (int)(bbox.MaxY * height));
        // For example, a 1920-wide frame with the box from 0.25 to 0.75 gives x0 480, x1 1440 and
        // step 960 / 32 = 30, which is 33 sampled columns. A box narrower than gridSteps pixels
        // samples every pixel.
        int stepX = Math.Max(1, (x1 - x0) / gridSteps);
        int stepY = Math.Max(1, (y1 - y0) / gridSteps);

        double total = 0;
        int samples = 0;
        for (int y = y0; y <= y1; y += stepY)
        {
            for (int x = x0; x <= x1; x += stepX)
            {
                // Grid points are mapped by their pixel's top-left corner. Points outside the
                // polygon are skipped rather than counted as zero.
                if (!zone.Contains(new PointD((double)x / width, (double)y / height))) continue;
                // Each pixel is four bytes in BGRA order. Bytes o to o+2 are the colour channels,
                // and alpha is ignored.
                int o = y * stride + x * 4;
                // Samples past the end of either buffer are skipped. A stride mismatch skips every
                // sample, so the result is 0.
                if (o + 2 >= cur.Length || o + 2 >= prev.Length || previous.Stride != stride) continue;
                // This is the mean absolute channel change scaled to 0–1. A difference of 30 on
                // each channel gives 90 / 765 ≈ 0.118.
                total += (Math.Abs(cur[o] - prev[o]) + Math.Abs(cur[o + 1] - prev[o + 1]) + Math.Abs(cur[o + 2] - prev[o + 2])) / (3.0 * 255);
                samples++;
            }
        }
        // If no sample was usable, the result is 0, which reads as no motion.
        return samples == 0 ? 0 : total / samples;
    }

    // MARK: - Read model (badge / tier)

    /// <summary>The most specific tier this source currently qualifies for.</summary>
    public ZoneTier TierOf(Guid id)
    {
        // The priority is frontal face, then person or face rect, then motion. Empty needs an
        // explicit false occupancy, and a source with no readings is Unknown.
        if (FaceFrontality.GetValueOrDefault(id)) return ZoneTier.Face;
        if (Occupancy.GetValueOrDefault(id) || FaceRectPresent.GetValueOrDefault(id)) return ZoneTier.Person;
        if (MotionPresent.GetValueOrDefault(id)) return ZoneTier.Motion;
        if (Occupancy.TryGetValue(id, out var occupied) && !occupied) return ZoneTier.Empty;
        return ZoneTier.Unknown;
    }

    /// <summary>A source's zone is confirmed empty. False when it has not been observed yet, so an unobserved source never counts as empty on its own.</summary>
    public bool IsZoneEmpty(Guid id) =>
        Occupancy.TryGetValue(id, out var occupied) && !occupied
        && !FaceRectPresent.GetValueOrDefault(id)
        && !MotionPresent.GetValueOrDefault(id);

    /// <summary>Any zone had someone in it recently enough that a "nothing is there" reading is probably a missed detection rather than a real empty room.</summary>
    public bool AnyZoneRecentlyOccupied(double windowSeconds) =>
        LastOccupiedAt.Values.Any(t => _now() - t < windowSeconds);

    public bool HasFrontFacingFace(Guid id) => FaceFrontality.GetValueOrDefault(id);

    /// <summary>
    /// When the last entry happened, so the switcher can measure its wait from here.
    /// </summary>
    public double? ZoneOccupiedAt(Guid id) => LastOccupiedAt.TryGetValue(id, out var t) ? t : null;

    /// <summary>
    /// This uses the same priority as TierOf, but a source with no readings shows Empty here
    /// instead of Unknown.
    /// </summary>
    public StageZoneBadge Badge(Guid id) =>
        FaceFrontality.GetValueOrDefault(id) ? StageZoneBadge.Face
        : Occupancy.GetValueOrDefault(id) || FaceRectPresent.GetValueOrDefault(id) ? StageZoneBadge.Person
        : MotionPresent.GetValueOrDefault(id) ? StageZoneBadge.Motion
        : StageZoneBadge.Empty;

    /// <summary>Hands this detector to the switcher as its source of tier and badge state.</summary>
    public void WireInto(AutoSwitcherInputs inputs, double zoneRecentlyOccupiedSeconds)
    {
        // The delegates capture this instance. The recent-occupancy window is fixed when this
        // method is called.
        inputs.ZoneTier = TierOf;
        inputs.HasFrontFacingFace = HasFrontFacingFace;
        inputs.ZoneOccupiedAt = ZoneOccupiedAt;
        inputs.AnyZoneRecentlyOccupied = () => AnyZoneRecentlyOccupied(zoneRecentlyOccupiedSeconds);
    }
}
