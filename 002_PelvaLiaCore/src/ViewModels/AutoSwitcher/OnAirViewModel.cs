/*
 * Turns the AutoSwitcher engine's live state and its logged cut decisions into display strings and
 * timeline rows for an on-air panel, and forwards pause, resume and skip requests to a command
 * interface. The engine, the name lookup, the decision log and the control level are passed in as
 * delegates and read again on every property access, so each property reflects the current engine
 * and nothing is cached. A null engine gives placeholder text or zero. The Previous, Now and
 * OnDeck rows and the NextCut box each pair a timing string with a reason string, and both are
 * chosen by ordered checks on engine state.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

public sealed class OnAirViewModel
{
    /// <summary>
    /// Used by NextCut when IntervalSeconds is 0, as in manual mode or when the interval cannot be
    /// converted, so the ring still has a denominator; for example, 3 seconds remaining gives
    /// progress 0.6.
    /// </summary>
    public const double FallbackNextCutInterval = 5;
    public const double RingDiameter = 58, NarrowRingDiameter = 48, NextCutRingDiameter = 46;

    /// <summary>
    /// Read through E on every access; it may return null while no engine exists.
    /// </summary>
    private readonly Func<AutoSwitcherEngine?> _engine;
    private readonly Func<Guid, string> _nameOf;
    private readonly Func<IReadOnlyList<AutoSwitcherLoggedDecision>> _decisions;
    private readonly Func<ControlLevel> _level;
    private readonly IAutoSwitcherCommands _commands;

    public OnAirViewModel(Func<AutoSwitcherEngine?> engine, Func<Guid, string> nameOf,
        Func<IReadOnlyList<AutoSwitcherLoggedDecision>> decisions,
        IAutoSwitcherCommands commands, Func<ControlLevel>? level = null)
    {
        _engine = engine; _nameOf = nameOf; _decisions = decisions;
        // When no level delegate is given, the control level is always Full.
        _commands = commands; _level = level ?? (() => ControlLevel.Full);
    }

    private AutoSwitcherEngine? E => _engine();
    /// <summary>
    /// A null id becomes an em dash without calling the name lookup.
    /// </summary>
    private string Name(Guid? id) => id is { } value ? _nameOf(value) : "—";

    public bool Ready => E is not null;
    public bool Paused => E?.IsPaused ?? false;
    public string ActiveName => Name(E?.CurrentSourceId);
    public string OnDeckName => Name(E?.NextSourceId);
    public string ActiveLabel => L10n.Get("Active:");
    public string OnDeckLabel => L10n.Get("On Deck:");

    /// <summary>
    /// IntervalToSeconds returns a nullable value, so a missing engine and a failed conversion both
    /// come out as 0.
    /// </summary>
    public double IntervalSeconds =>
        E is null ? 0 : AutoSwitcherEngine.IntervalToSeconds(E.EffectiveSettings.IntervalRawValue) ?? 0;
    public bool IsManual => E?.EffectiveSettings.IntervalRawValue == "Manual";
    /// <summary>
    /// Shows the live countdown while it is positive, otherwise the whole interval truncated to
    /// seconds; manual mode always shows 0.
    /// </summary>
    public int RingSeconds => IsManual ? 0 : (E is { CountdownSeconds: > 0 } engine
        ? engine.CountdownSeconds
        : (int)IntervalSeconds);
    /// <summary>
    /// Max(1, …) keeps the division off zero; for example, 12 of a 30-second interval gives 0.4,
    /// and with interval 0 a 3-second countdown gives 3 / 1, clamped to 1.
    /// </summary>
    public double RingProgress => Math.Clamp(RingSeconds / Math.Max(1, IntervalSeconds), 0, 1);
    public string RingText => L10n.Get("%llds", RingSeconds);

    /// <summary>Ring diameter scaled by the font scale.</summary>
    public static double Diameter(bool narrow, double fontScale = 1) =>
        (narrow ? NarrowRingDiameter : RingDiameter) * fontScale;

    public string Summary
    {
        get
        {
            var engine = E;
            if (engine is null) return L10n.Get("AutoSwitcher not ready");
            if (engine.IsPaused) return L10n.Get("Active %@ · Paused", ActiveName);
            // The countdown text is appended while counting down or while holding for a speech
            // gap.
            return engine.CountdownSeconds > 0 || engine.HoldingForSpeechGap
                ? L10n.Get("Active %@ · On Deck %@ · %@", ActiveName, OnDeckName, engine.CountdownText)
                : L10n.Get("Active %@ · On Deck %@", ActiveName, OnDeckName);
        }
    }

    public string PauseLabel => L10n.Get(Paused ? "Resume" : "Pause");
    public string PauseTooltip => L10n.Get(Paused ? "Resume AutoSwitcher" : "Pause AutoSwitcher");
    public string NextCamLabel => L10n.Get("Next Cam");
    public string NextCamTooltip => L10n.Get("Skip to next camera");

    /// <summary>
    /// Reads the paused state from the engine, but the command acts on all switchers.
    /// </summary>
    public void TogglePause()
    {
        if (Paused) _commands.ResumeAll();
        else _commands.PauseAll();
    }

    public void SkipToNext() => _commands.SkipToNext();

    /// <summary>
    /// Compares enum values, so every level ordered at or above Basic shows the timeline.
    /// </summary>
    public bool ShowsTimeline => (int)_level() >= (int)ControlLevel.Basic;

    public static string Duration(double seconds)
    {
        // Negative values become 0 and the rest round to the nearest second: 125.4 gives "2m 05s",
        // and 59.6 rounds to 60 and gives "1m 00s".
        var total = (int)Math.Max(0, Math.Round(seconds));
        return total >= 60 ? $"{total / 60}m {total % 60:00}s" : $"{total}s";
    }

    public TimelineRow Previous
    {
        get
        {
            var log = _decisions();
            // The span is the time between the first two logged decisions, with the first treated
            // as the newer; fewer than two entries give no span.
            var span = log.Count >= 2
                ? L10n.Get("was live %@", Duration(log[0].Timestamp - log[1].Timestamp))
                : "—";
            var entry = log.Count > 0 ? log[0] : null;
            return new TimelineRow(L10n.Get("PREVIOUS"), span, entry?.FromLabel ?? "—",
                entry?.Reason ?? L10n.Get("No prior cut on record."), entry?.FromSourceId);
        }
    }

    public string NowTiming
    {
        get
        {
            var engine = E;
            // Paused is checked before manual, so a paused manual engine shows "paused".
            if (engine is not { CurrentSourceId: not null }) return "—";
            if (engine.IsPaused) return L10n.Get("paused");
            if (IsManual) return L10n.Get("manual");
            return engine.CountdownSeconds <= 0 ? "—" : L10n.Get("%@ left", Duration(engine.CountdownSeconds));
        }
    }

    public string NowReason
    {
        get
        {
            var engine = E;
            // The order sets priority: no on-deck camera, then music, then speech gap, then
            // face-aware holding once the countdown has expired, and the timer last.
            if (engine is not { CurrentSourceId: not null })
                return L10n.Get("Engine has no active camera.");
            if (engine.NextSourceId is null) return L10n.Get("Holding: No Camera On Deck");
            if (engine.MusicAwarenessActive) return L10n.Get("Waiting for music beat");
            if (engine.HoldingForSpeechGap) return L10n.Get("Holding for speech pause");
            if (engine.EffectiveSettings.FaceAwareSwitchingEnabled && engine.CountdownSeconds <= 0)
                return L10n.Get("Holding for better zone match");
            return L10n.Get("Holding for timer");
        }
    }

    public TimelineRow Now => new(L10n.Get("NOW"), NowTiming, ActiveName, NowReason, E?.CurrentSourceId);

    public string OnDeckTiming
    {
        get
        {
            // Only an engine with an on-deck camera produces a timing.
            if (E is not { NextSourceId: { } nextId } engine) return "—";
            var settings = engine.EffectiveSettings;
            if (settings.IntervalRawValue == "Manual") return L10n.Get("manual");
            if (settings.IsRandomMode)
            {
                // In random mode, failed conversions fall back to 5 and 30 seconds.
                var minimum = AutoSwitcherEngine.IntervalToSeconds(settings.IntervalRawValue) ?? 5;
                var maximum = AutoSwitcherEngine.IntervalToSeconds(settings.MaxIntervalRawValue) ?? 30;
                if (AutoSwitcherSettingsOps.IsTargetedGroupMix(settings))
                {
                    var share = AutoSwitcherSettingsOps.PercentageFor(settings, engine.CameraGroupFor(nextId));
                    // Interpolates between minimum and maximum by the group's share; for example,
                    // 5 and 30 with a share of 40 gives 5 + 25 × 0.4 = 15, shown as "live 15s".
                    return L10n.Get("live %@", Duration(minimum + (maximum - minimum) * share / 100.0));
                }
                // Without a targeted mix, the whole range is shown, for example "live 5s–30s".
                return L10n.Get("live %@", Duration(minimum) + "–" + Duration(maximum));
            }
            return L10n.Get("live %@",
                Duration(AutoSwitcherEngine.IntervalToSeconds(settings.IntervalRawValue) ?? 0));
        }
    }

    public string OnDeckReason
    {
        get
        {
            if (E is not { NextSourceId: { } nextId } engine) return "—";
            var settings = engine.EffectiveSettings;
            // Zone tiers count only when face-aware switching is on and the input supplies a tier
            // function; any other tier falls through to the group text.
            if (settings.FaceAwareSwitchingEnabled && engine.Inputs.ZoneTier is { } tierFor)
            {
                var tier = tierFor(nextId);
                if (tier == ZoneTier.Face) return L10n.Get("Better zone — face detected");
                if (tier == ZoneTier.Person) return L10n.Get("Better zone — person in zone");
                if (tier == ZoneTier.Motion) return L10n.Get("Better zone — activity in zone");
            }
            var group = engine.CameraGroupFor(nextId);
            if (!group.IsAssigned()) return L10n.Get("In rotation");
            var line = L10n.Get("In Group %@ rotation (%lld%)", group.Letter(),
                AutoSwitcherSettingsOps.PercentageFor(settings, group));
            // Other available cameras in the same group, leaving out both the on-deck camera and
            // the active one.
            var same = engine.GetAvailableCameraSourceIds()
                .Where(id => id != nextId && id != engine.CurrentSourceId
                             && engine.CameraGroupFor(id) == group).ToList();
            if (same.Count == 0) return line;
            var names = string.Join(", ", same.Select(_nameOf));
            var score = engine.Inputs.GetQualityScore;
            // "Picked by quality" appears only when the on-deck score beats every peer's score by
            // more than 0.001; ties and near-ties get the rotating wording.
            if (score is not null && score(nextId) > same.Max(score) + 0.001)
                return line + " " + L10n.Get("— picked over %@ by quality", names);
            return line + " " + L10n.Get("— rotating with %@", names);
        }
    }

    public TimelineRow OnDeck =>
        new(L10n.Get("ON DECK"), OnDeckTiming, OnDeckName, OnDeckReason, E?.NextSourceId);

    public NextCutBox NextCut
    {
        get
        {
            var engine = E;
            var label = L10n.Get("NEXT CUT");
            var interval = IntervalSeconds > 0 ? IntervalSeconds : FallbackNextCutInterval;
            var remaining = engine?.CountdownSeconds ?? 0;
            var progress = Math.Clamp(remaining / Math.Max(1, interval), 0, 1);
            var ringText = L10n.Get("%llds", remaining);
            if (engine?.NextSourceId is { } next)
            {
                var timing = remaining > 0 ? L10n.Get("in %llds", remaining) : null;
                // The cut waits on the speech pause if the engine is already holding for one, or
                // if both speech-pause settings are on and the countdown has run out.
                var gate = engine.HoldingForSpeechGap ||
                           (engine.EffectiveSettings is { SpeechPauseEnabled: true, SpeechPauseDeferEnabled: true }
                            && remaining <= 0)
                    ? L10n.Get("speech pause finishes") : L10n.Get("the countdown ends");
                return new NextCutBox(label, timing,
                    L10n.Get("Will cut to %@ when %@.", _nameOf(next), gate), progress, ringText);
            }
            // With no on-deck camera, progress is 0 and the text explains why.
            return new NextCutBox(label, null, WhyNothingOnDeck(engine), 0, ringText);
        }
    }

    private string WhyNothingOnDeck(AutoSwitcherEngine? e)
    {
        if (e is not { IsRunning: true }) return L10n.Get("Engine not running.");
        // Capitalizes the engine's reason; a null or empty reason falls through to the generic
        // text.
        if (e.NoOnDeckReasonText is { Length: > 0 } reason)
            return char.ToUpperInvariant(reason[0]) + reason[1..];
        return L10n.Get("No healthy cameras available");
    }
}
