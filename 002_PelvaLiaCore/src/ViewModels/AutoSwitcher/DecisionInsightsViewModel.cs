using System.Globalization;
using System.Linq;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>
/// View model for the Auto Switcher's decision window. It only formats data
/// that already exists — the engine's per-shot reason and next-candidate
/// reason, its recent-decision ring, the filter diagnostics, the zone
/// engine's recent read, the camera health monitor, and the optional music
/// transport — so nothing here changes switching behavior. Sampling the zone
/// read is a side effect but never feeds a switching decision: it only fills
/// this window's own buffer.
/// </summary>
public sealed class DecisionInsightsViewModel
{
    /// <summary>Rows the Decision History pane shows.</summary>
    public const int HistoryRows = 10;

    /// <summary>Lines the "What PelvaLia Is Thinking" pane shows.</summary>
    public const int ThoughtRows = 4;

    /// <summary>Skipped-camera lines folded into the thoughts.</summary>
    public const int SkippedRows = 2;

    private readonly Func<AutoSwitcherEngine?> _engine;
    private readonly Func<IReadOnlyList<AutoSwitcherLoggedDecision>> _decisions;
    private readonly Func<Guid, string> _nameOf;
    private readonly Func<double> _now;
    private readonly ZoneReadSamples? _zone;
    private readonly CameraHealthMonitor? _health;
    private readonly Func<int?> _bpm;
    private readonly Func<DateTime, string> _clock;

    /// <summary>
    /// Converts a decision's monotonic timestamp to wall-clock time for
    /// display; by default it offsets the current time by the timestamp's age.
    /// </summary>
    public Func<double, DateTime> WallClock { get; set; } =
        _ => DateTime.Now;

    /// <param name="engine">The live engine, or null when no session is running.</param>
    /// <param name="decisions">The engine's (or the Auto Switcher's last) decision ring.</param>
    /// <param name="nameOf">Resolves a source id to its display name (the live source may be gone).</param>
    /// <param name="now">Monotonic now, the same clock the engine's timestamps use.</param>
    /// <param name="zone">The zone engine's recent-read buffer, or null when not ready.</param>
    /// <param name="health">The per-camera health monitor, or null on platforms without one yet.</param>
    /// <param name="bpm">The music vendor's BPM readout, or null when there is no music source.</param>
    /// <param name="clock">Wall-clock formatter for history rows; defaults to HH:mm:ss.</param>
    public DecisionInsightsViewModel(
        Func<AutoSwitcherEngine?> engine,
        Func<IReadOnlyList<AutoSwitcherLoggedDecision>> decisions,
        Func<Guid, string> nameOf,
        Func<double> now,
        ZoneReadSamples? zone = null,
        CameraHealthMonitor? health = null,
        Func<int?>? bpm = null,
        Func<DateTime, string>? clock = null)
    {
        _engine = engine;
        _decisions = decisions;
        _nameOf = nameOf;
        _now = now;
        WallClock = t => DateTime.Now.AddSeconds(t - _now());
        _zone = zone;
        _health = health;
        // The default returns null, which makes the Music Tempo tile show a dash.
        _bpm = bpm ?? (() => null);
        // The default format uses the current culture.
        _clock = clock ?? (t => t.ToString("HH:mm:ss", CultureInfo.CurrentCulture));
    }

    /// <summary>Decision History rows: most recent first, capped at the ring size.</summary>
    public IReadOnlyList<DecisionRow> History()
    {
        // This assumes the ring is already ordered most recent first; the first HistoryRows
        // entries are kept.
        return _decisions()
            .Take(HistoryRows)
            .Select(d => new DecisionRow(
                _clock(WallClock(d.Timestamp)),
                $"{d.FromLabel} → {d.ToLabel}",
                d.Reason,
                d.IsFallback))
            .ToList();
    }

    /// <summary>
    /// The Menu Guts line: the latest decision the engine actually made
    /// ("HH:mm:ss  FromLabel → ToLabel"), or "No decisions yet" when the
    /// ring is empty. Read from the same source as the history pane so the
    /// guts and the window never disagree.
    /// </summary>
    public string HistorySummary =>
        _decisions().Count == 0
            ? L10n.Get("No decisions yet")
            : $"{History()[0].Time}  {History()[0].FromTo}";

    /// <summary>
    /// Narration lines, most important first. Deliberately wording-first:
    /// the reasons are already plain sentences from the engine, so this is
    /// a formatter, not a reasoner.
    /// </summary>
    public IReadOnlyList<ThoughtRow> Thoughts()
    {
        var lines = new List<ThoughtRow>();
        var engine = _engine();
        if (engine is null)
        {
            // An empty list signals the idle state; the pane then shows ThoughtsEmpty.
            return lines;
        }

        if (engine.CurrentSourceId is { } current)
        {
            var name = _nameOf(current);
            var why = engine.CurrentSourceReasonText;
            // If the zone delegate is missing, the tier falls back to Unknown, so neither face
            // branch can match.
            var tier = engine.Inputs.ZoneTier?.Invoke(current) ?? ZoneTier.Unknown;
            // The branches are checked in order and the first match wins: a face outranks a
            // person, which outranks concert mode, which outranks the launch wording.
            if (engine.EffectiveSettings.FaceAwareSwitchingEnabled &&
                tier == ZoneTier.Face)
            {
                lines.Add(new ThoughtRow("\uE76E", L10n.Get("Holding %@ because %@. The face is currently centered in the stage zone.", name, why)));
            }
            else if (engine.EffectiveSettings.FaceAwareSwitchingEnabled &&
                tier == ZoneTier.Person)
            {
                lines.Add(new ThoughtRow("\uE77B", L10n.Get("Holding %@ because %@. A person is currently in the stage zone.", name, why)));
            }
            else if (engine.MusicAwarenessActive)
            {
                lines.Add(new ThoughtRow("\uE8D6", L10n.Get("Holding %@ because %@. Concert mode is waiting for the next beat-aligned switch point.", name, why)));
            }
            else if (!engine.HasPerformedAnyCut)
            {
                // Before the first cut the engine's reason text is not shown, only the launch
                // wording.
                lines.Add(new ThoughtRow("\uE7C8", L10n.Get("On %@ — selected at launch as the first healthy camera available.", name)));
            }
            else
            {
                lines.Add(new ThoughtRow("\uE73E", L10n.Get("On %@ because %@.", name, why)));
            }
        }

        // Speech pauses: with the feature on and no pause cut yet, say the
        // engine is listening for the next gap.
        if (engine.EffectiveSettings.SpeechPauseEnabled &&
            engine.LastSilenceSwitchTime is null)
        {
            lines.Add(new ThoughtRow("\uE8D6", L10n.Get("Listening for speech pauses — next gap may trigger a cut.")));
        }

        if (engine.LastFilterDiagnostics is { } diag)
        {
            // Only NoFrames and StaticVisuals rejections are narrated. Other filter reasons are
            // left out, and at most SkippedRows sources are shown.
            foreach (var (id, reason) in diag.RejectionsBySource
                .Where(p => p.Value.Kind is FilterReasonKind.NoFrames or FilterReasonKind.StaticVisuals)
                .Take(SkippedRows))
            {
                // "No Frames" and "Static" used to read near-identically;
                // the distinct glyphs and sentences carry the difference.
                bool isStatic = reason.Kind == FilterReasonKind.StaticVisuals;
                lines.Add(isStatic
                    ? new ThoughtRow("\uE714", L10n.Get("%@ is a locked-off shot — skipping it.", _nameOf(id)))
                    : new ThoughtRow("\uE7BA", L10n.Get("%@ is sending no frames — blocked for now.", _nameOf(id))));
            }
        }

        if (engine.NextSourceId is { } next)
        {
            // If the engine gives no next-source reason, a generic clause is used so the sentence
            // still reads whole.
            lines.Add(new ThoughtRow("\uE72A", L10n.Get("%@ is on deck because %@.", _nameOf(next),
                engine.NextSourceReasonText ?? L10n.Get("the engine selected it as the next eligible camera"))));
        }
        else
        {
            lines.Add(new ThoughtRow("\uE9E9", L10n.Get("No camera is on deck because %@.",
                engine.NoOnDeckReasonText ?? L10n.Get("the engine has no switchable alternative right now"))));
        }

        // The cap is applied after all lines are built. With a current shot, the pause line and
        // two skipped cameras, four lines are already used, so the on-deck line is dropped.
        return lines.Take(ThoughtRows).ToList();
    }

    /// <summary>Empty-state text for the thoughts pane while the engine is idle.</summary>
    public string ThoughtsEmpty => L10n.Get("Waiting for engine signal…");

    /// <summary>
    /// The dashboard tiles. FPS Health counts green health states; Music
    /// Tempo shows the BPM readout, or a dash when there is none.
    /// </summary>
    public IReadOnlyList<MetricTile> Metrics(IReadOnlyCollection<Guid> pool)
    {
        var tiles = new List<MetricTile>();
        var engine = _engine();

        // Zone Occupancy: pool members with at least a person in zone ÷ pool
        // size. Only shown when face-aware switching is on; else the tile is left out.
        if (engine?.EffectiveSettings.FaceAwareSwitchingEnabled == true && pool.Count > 0)
        {
            // Face is counted along with Person because the comparison uses the enum's ordering. A
            // source with no tier delegate counts as Unknown and so is not in zone.
            int inZone = pool.Count(id =>
                (engine.Inputs.ZoneTier?.Invoke(id) ?? ZoneTier.Unknown) >= ZoneTier.Person);
            // Math.Round uses banker's rounding by default, so 1 of 8 (12.5) shows 12% and 3 of 8
            // (37.5) shows 38%. The pool.Count > 0 guard above rules out dividing by zero.
            tiles.Add(new MetricTile(L10n.Get("Zone Occupancy"), $"{(int)System.Math.Round(100.0 * inZone / pool.Count)}%"));
        }

        // Gap Confidence: whether a pause would actually cut — an honest
        // on/off of the settings, not a measurement the app doesn't have.
        tiles.Add(new MetricTile(L10n.Get("Gap Confidence"),
            engine?.EffectiveSettings.SpeechPauseEnabled == true ? L10n.Get("ON") : L10n.Get("OFF")));

        int? bpm = _bpm();
        tiles.Add(new MetricTile(L10n.Get("Music Tempo"), bpm is { } b ? L10n.Get("%lld BPM", b) : "—"));

        tiles.Add(new MetricTile(L10n.Get("FPS Health"), FpsHealth(pool)));
        tiles.Add(new MetricTile(L10n.Get("Group Mix"), GroupMixState(engine)));
        // With no engine, the countdown shows 0s.
        tiles.Add(new MetricTile(L10n.Get("Cut Readiness"),
            L10n.Get("%llds", engine?.CountdownSeconds ?? 0)));
        return tiles;
    }

    private string FpsHealth(IReadOnlyCollection<Guid> pool)
    {
        if (_health is null)
        {
            // Without a monitor, a dash is shown rather than a misleading 0/N.
            return "—";
        }
        // A camera without a health summary counts as not green. An empty pool shows "0/0".
        int green = pool.Count(id =>
            _health.Summaries.TryGetValue(id, out var s) && s.Level == HealthLevel.Green);
        return $"{green}/{pool.Count}";
    }

    /// <summary>
    /// The largest group's share of the mix expressed as Idle / Locked / Balanced / Heavy.
    /// Exposed statically so a test can pin the named bucket without a live engine.
    /// </summary>
    public static string GroupMixState(AutoSwitcherEngine? e)
    {
        if (e is null)
        {
            return L10n.Get("Idle");
        }
        var settings = e.EffectiveSettings;
        int[] pct = { settings.GroupAPercentage, settings.GroupBPercentage, settings.GroupCPercentage, settings.GroupDPercentage };
        int total = pct.Sum();
        // All-zero or net-negative percentages count as Idle, which also keeps the division below
        // from hitting zero.
        if (total <= 0)
        {
            return L10n.Get("Idle");
        }
        // The share is taken against the actual total, so the percentages need not add to 100.
        // Examples: 70/10/10/10 gives 0.7, which is Heavy; 40/10/0/0 gives 40 of 50, which is 0.8
        // and Locked; 50/20/20/10 gives 0.5, which is Balanced.
        double top = (double)pct.Max() / total;
        if (top >= 0.8)
        {
            return L10n.Get("Locked");
        }
        if (top >= 0.6)
        {
            return L10n.Get("Heavy");
        }
        return L10n.Get("Balanced");
    }

    /// <summary>
    /// One accessibility line naming the dashboard readings, so the Menu Guts
    /// stats line is the current reading set rather than a frozen clause.
    /// </summary>
    public string MetricsSummary(IReadOnlyCollection<Guid> pool)
    {
        var tiles = Metrics(pool);
        // Titles are matched after localization, the same way Metrics built them, so a lookup
        // succeeds in any language. A tile that is absent reads as a dash.
        string V(string title) => tiles.FirstOrDefault(t => t.Title == L10n.Get(title))?.Value ?? "—";
        // The countdown is read again from the engine rather than parsed out of the localized "Cut
        // Readiness" tile, and is formatted with the invariant culture.
        var cut = _engine()?.CountdownSeconds ?? 0;
        return L10n.Get("FPS Health %@ · Gap Confidence %@ · Cut Readiness %@s",
            V("FPS Health"), V("Gap Confidence"), cut.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Recent zone read, most detailed window first: last 1 / 10 / 15
    /// minutes, as per-bucket percentages.
    /// </summary>
    public IReadOnlyList<ZoneReadRow> ZoneRead()
    {
        if (_zone is null)
        {
            return System.Array.Empty<ZoneReadRow>();
        }
        double now = _now();
        // All three windows use the same now, so the rows describe one instant.
        ZoneReadRow R(string label, double seconds)
        {
            var (f, p, o, b) = _zone.Distribution(now, seconds);
            return new ZoneReadRow(label, f, p, o, b);
        }
        return
        [
            R(L10n.Get("Last 1 min"), 60),
            R(L10n.Get("Last 10 min"), 600),
            R(L10n.Get("Last 15 min"), 900),
        ];
    }

    /// <summary>
    /// One VoiceOver line for the footer's "Zone Read Last 10m" clause —
    /// Face and Person bucket percentages, matching the footer's screen
    /// text.
    /// </summary>
    public string ZoneReadSummary
    {
        get
        {
            var rows = ZoneRead();
            // ZoneRead returns its rows in the order 1, 10, 15 minutes, so index 1 is the
            // 10-minute window. The only way to get fewer than two rows is a missing zone buffer,
            // which yields an empty string.
            if (rows is null || rows.Count <= 1)
            {
                return "";
            }
            return L10n.Get("Last 10 min · Face %lld% · Person %lld%", rows[1].Face, rows[1].Person);
        }
    }

    /// <summary>
    /// Called once per shared second tick while the window is open: records
    /// the current shot's resolved zone tier. No-ops when there is no zone
    /// buffer, no engine, or no current shot.
    /// </summary>
    public void Sample()
    {
        if (_zone is null)
        {
            return;
        }
        var engine = _engine();
        // With no engine or no current shot, no sample is recorded, so such seconds leave gaps in
        // the buffer rather than Unknown entries.
        if (engine?.CurrentSourceId is not { } id)
        {
            return;
        }
        // A missing zone delegate is recorded as Unknown.
        _zone.Add(_now(), engine.Inputs.ZoneTier?.Invoke(id) ?? ZoneTier.Unknown);
    }

}

/// <summary>A resolved Style-menu group row.</summary>
public sealed record StyleChip(DirectorStyle Style, string Name, string Tooltip, bool Selected);

/// <summary>A Style-menu category: a heading over the preset buttons that share it.</summary>
public sealed record StyleCategoryGroup(string Heading, IReadOnlyList<StyleChip> Chips);
