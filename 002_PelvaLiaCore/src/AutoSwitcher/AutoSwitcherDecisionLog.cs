using PelvaLia.Core.Models;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// One entry in the Cameras-tab decision log — a single auto-switcher cut.
/// Carries the source ids and their display labels, the timestamp as
/// anchor seconds.
/// </summary>
public sealed record AutoSwitcherLoggedDecision(
    Guid Id,
    double Timestamp,
    Guid? FromSourceId,
    Guid? ToSourceId,
    string FromLabel,
    string ToLabel,
    string Reason,
    bool IsFallback);

/// <summary>
/// Host context for the decision-reason formatter — the mode signals, zone
/// tiers, settings and recency windows all live on the engine; the host
/// hooks cover what it doesn't own (camera references and group schemes).
/// </summary>
public sealed class ReasonHost
{
    /// <summary>
    /// Display reference for a camera — the host builds the string.
    /// </summary>
    public Func<Guid, string>? CameraReference { get; set; }

    /// <summary>
    /// The camera's group for the tempo-rotation reason — null
    /// suppresses the lookup.
    /// </summary>
    public Func<Guid, CameraGroup>? GroupFor { get; set; }

    /// <summary>
    /// Whether the camera released REC for its companion; null disables
    /// the companion branch.
    /// </summary>
    public Func<Guid, bool>? IsCompanionReleasedRec { get; set; }

    /// <summary>
    /// The CameraHealthMonitor summaries — null disables the
    /// outgoing-distress reasons.
    /// </summary>
    public IReadOnlyDictionary<Guid, CameraHealthSummary>? HealthSummaries { get; set; }
}

/// <summary>
/// The decision log's Reason string (CAMERAS REASON column), one per
/// observed cut, chosen by a fixed priority order.
/// </summary>
public static class AutoSwitcherReasonComposer
{
    public static string CutReason(
        Guid? fromId, Guid? toId,
        AutoSwitcherEngine? engine, double now, ReasonHost host)
    {
        // Checked before the fallback branch, so with no engine even a fallback reads "Engine not
        // running".
        if (engine is null)
        {
            return "Engine not running";
        }

        // 1. Fallback (no toId). Red distress wins over the generic
        //    fallback wording.
        if (toId is null)
        {
            // Only a red outgoing camera changes the fallback wording; yellow or a missing summary
            // gets the generic text.
            if (fromId is { } from
                && host.HealthSummaries is { } healthAtFallback
                && healthAtFallback.TryGetValue(from, out var fallbackHealth)
                && fallbackHealth.Level == HealthLevel.Red)
            {
                return "Outgoing feed failed — no eligible replacement";
            }

            return "Fallback — no eligible camera";
        }

        // Each recency branch below needs now minus its stamp to be strictly under this window, so
        // a stamp exactly one window old no longer counts.
        var recencyWindow = engine.Timings.DecisionReasonRecencySeconds;

        // 2. Manual user skip (Next Camera button).
        if (engine.LastUserSkipTime is { } skip && now - skip < recencyWindow)
        {
            return "User forced Next Camera";
        }

        // 3. Music awareness — singer switch vs the no-speech beat cut.
        if (engine.MusicAwarenessActive)
        {
            return engine.EffectiveSettings.SpeechPauseEnabled
                ? "Following lead singer audio"
                : "Beat-aligned cut — music sync";
        }

        // 4. Silence handoff.
        if (engine.LastSilenceSwitchTime is { } silence && now - silence < recencyWindow)
        {
            return "Speaker gap in speech";
        }

        // 5. Face-aware / zone-priority cut — wording by the WINNING zone.
        if (engine.LastHandoffTime is { } handoff
            && now - handoff < recencyWindow)
        {
            if (engine.Inputs.ZoneTier is { } tierOf)
            {
                // Any tier not listed here falls through to the generic zone wording after the
                // switch.
                switch (tierOf(toId.Value))
                {
                    case ZoneTier.Face:
                        return "Face detected — zone priority";
                    case ZoneTier.Person:
                        return "Person detected — zone priority";
                    case ZoneTier.Motion:
                        return "Motion detected — zone priority";
                }
            }

            return "Zone priority — face or person detected";
        }

        // 6. Camera released REC for the companion — ahead of the distress
        //    branches because its health is deliberately downgraded.
        if (fromId is { } fromForCompanion
            && host.IsCompanionReleasedRec?.Invoke(fromForCompanion) == true)
        {
            // Without a reference hook the camera is named by the first 8 hex digits of its id.
            var name = host.CameraReference?.Invoke(fromForCompanion)
                ?? fromForCompanion.ToString("N")[..8];
            return $"{name} released REC — switched off companion";
        }

        // 7. Normal cuts — name WHICH distress forced it off the outgoing
        //    camera (FPS collapse outranks the red level).
        if (fromId is { } fromForHealth
            && host.HealthSummaries is { } health
            && health.TryGetValue(fromForHealth, out var summary))
        {
            // A current FPS at or below 1 also makes the level red, so it is tested first to give
            // the more specific wording.
            if (summary.CurrentFps <= 1.0)
            {
                return "Outgoing feed lost — auto-skipped";
            }

            if (summary.Level == HealthLevel.Red)
            {
                return "Outgoing FPS fell below minimum";
            }
        }

        // 8. Face-aware found no face or person on the incoming camera.
        var settings = engine.EffectiveSettings;
        // Relies on the ZoneTier ordering: any tier that sorts below Person counts as no face or
        // person.
        if (settings.FaceAwareSwitchingEnabled
            && engine.Inputs.ZoneTier is { } tierFallback
            && tierFallback(toId.Value) < ZoneTier.Person)
        {
            return "Random rotation — no zone has person yet";
        }

        // 9. Otherwise the timer fired — wording depends on the rotation
        //    model that was in play: tempo (percentage), random-within-group
        //    or fully-random.
        return TimerReason(toId, settings, host);
    }

    private static string TimerReason(
        Guid? toId,
        AutoSwitcherOverlaySettings settings,
        ReasonHost host)
    {
        // Without a group hook there is nothing to match percentages against, so the generic
        // wording is used.
        if (host.GroupFor is null || toId is not { } toGuid)
        {
            return "Tempo rotation";
        }

        var toGroup = host.GroupFor(toGuid);
        var letter = toGroup.Letter();
        (string Letter, int Percent)[] percentages =
        [
            ("A", settings.GroupAPercentage),
            ("B", settings.GroupBPercentage),
            ("C", settings.GroupCPercentage),
            ("D", settings.GroupDPercentage),
        ];
        // A letter matching none of A to D yields the default tuple, so its percent is 0 and the
        // result is "Fallback to Group" plus that letter.
        var target = percentages.FirstOrDefault(p => p.Letter == letter).Percent;
        var activeGroups = percentages.Where(p => p.Percent > 0).ToList();
        var maxPct = activeGroups.Count == 0 ? 0 : activeGroups.Max(p => p.Percent);

        // Random mode wins over every percentage-based wording, but only after the group lookup
        // has run.
        if (settings.IsRandomMode)
        {
            return toGroup == CameraGroup.Unassigned ? "Random pick" : "Random within Group " + letter;
        }

        if (activeGroups.Count == 1 && activeGroups[0].Letter == letter)
        {
            return "Cycling within Group " + letter + " (100%)";
        }

        // For example, A=60, B=30, C=10, D=0: a cut to A reads primary (60%), to B secondary
        // (30%), to D "Fallback to Group D". Groups tied at the maximum each read primary.
        if (target > 0 && target == maxPct)
        {
            return $"Group {letter} — primary in rotation ({target}%)";
        }

        return target > 0 ? $"Group {letter} — secondary in rotation ({target}%)" : "Fallback to Group " + letter;
    }
}

/// <summary>
/// AutoSwitcherDecisionLog — an observer over engine.CurrentSourceId. The
/// engine isn't a published source, so the cue loop polls PollIfChanged
/// once per cue and formats a reason string for each observed change
/// (snapshot-compare, no listener).
/// </summary>
public sealed class AutoSwitcherDecisionLog
{
    private readonly Func<double> _now;
    private readonly Func<Guid?, string, string>? _labelFor;
    private readonly Func<Guid>? _newId;
    private readonly List<AutoSwitcherLoggedDecision> _decisions = new();
    private Guid? _lastObservedCurrent;
    private bool _hasSeenAnything;

    public AutoSwitcherDecisionLog(
        Func<double> now,
        Func<Guid?, string, string>? labelFor = null,
        Func<Guid>? newId = null)
    {
        _now = now;
        _labelFor = labelFor;
        _newId = newId;
    }

    public int MaxEntries { get; set; } = 20;

    public IReadOnlyList<AutoSwitcherLoggedDecision> Decisions => _decisions;

    /// <summary>
    /// With no label provider, a null id shows the placeholder and any other id shows the first 8
    /// hex digits of its N-format string.
    /// </summary>
    private string Label(Guid? id, string placeholder) =>
        _labelFor is null ? id?.ToString("N")[..8] ?? placeholder : _labelFor(id, placeholder);

    private Guid NewId() => _newId?.Invoke() ?? Guid.NewGuid();

    /// <summary>
    /// One snapshot-compare tick: record a decision whenever
    /// engine.CurrentSourceId differs from the last observed value. The
    /// first call only seeds the baseline.
    /// </summary>
    public void PollIfChanged(AutoSwitcherEngine? engine, ReasonHost host)
    {
        var current = engine?.CurrentSourceId;
        // The first poll never logs, even when the engine already has a camera; it only sets the
        // baseline.
        if (!_hasSeenAnything)
        {
            _lastObservedCurrent = current;
            _hasSeenAnything = true;
            return;
        }

        if (current == _lastObservedCurrent)
        {
            return;
        }

        var reason = AutoSwitcherReasonComposer.CutReason(
            _lastObservedCurrent, current, engine, _now(), host);

        var fromLabel = Label(_lastObservedCurrent, "—");
        var toLabel = Label(current, "(nothing)");

        // Dedupe: don't log a transition into fallback when a fallback
        // entry is already on top.
        var isFallback = current is null;
        // Dedupe looks only at the newest entry, at index 0. The baseline still moves to null, so
        // a later cut back to a camera logs as coming from nothing.
        if (isFallback && _decisions.Count > 0 && _decisions[0].IsFallback)
        {
            _lastObservedCurrent = null;
            return;
        }

        // The clock is read again here, so the timestamp may differ slightly from the time used to
        // pick the reason.
        var entry = new AutoSwitcherLoggedDecision(
            Id: NewId(),
            Timestamp: _now(),
            FromSourceId: _lastObservedCurrent,
            ToSourceId: current,
            FromLabel: fromLabel,
            ToLabel: isFallback ? "Fallback" : toLabel,
            Reason: reason,
            IsFallback: isFallback);
        Append(entry);
        _lastObservedCurrent = current;
    }

    /// <summary>
    /// Direct-record path for a fallback — logs no-eligible-camera even when
    /// currentSourceId doesn't transition. Skips when the newest entry is
    /// already a fallback.
    /// </summary>
    public void RecordFallback(string reason, AutoSwitcherEngine? engine)
    {
        if (_decisions.Count > 0 && _decisions[0].IsFallback)
        {
            return;
        }

        var entry = new AutoSwitcherLoggedDecision(
            Id: NewId(),
            Timestamp: _now(),
            FromSourceId: _lastObservedCurrent,
            ToSourceId: null,
            FromLabel: Label(_lastObservedCurrent, "—"),
            ToLabel: "Fallback",
            Reason: reason,
            IsFallback: true);
        Append(entry);

        // Advance the baseline so the next poll tick doesn't double-log the
        // same transition.
        if (_hasSeenAnything)
        {
            _lastObservedCurrent = engine?.CurrentSourceId;
        }
    }

    private void Append(AutoSwitcherLoggedDecision entry)
    {
        // Newest first; both fallback dedupe checks rely on index 0 being the latest entry.
        _decisions.Insert(0, entry);
        if (_decisions.Count > MaxEntries)
        {
            // Drops the oldest entries from the tail; lowering MaxEntries trims all excess on the
            // next append.
            _decisions.RemoveRange(MaxEntries, _decisions.Count - MaxEntries);
        }
    }

    /// <summary>
    /// Clears the entries and wipes the baseline; the injected label, id
    /// and clock providers are kept.
    /// </summary>
    public void Reset()
    {
        _decisions.Clear();
        _lastObservedCurrent = null;
        _hasSeenAnything = false;
    }
}
