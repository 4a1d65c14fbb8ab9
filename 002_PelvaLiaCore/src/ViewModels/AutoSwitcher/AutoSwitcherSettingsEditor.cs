using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

// Every Director preference in one place (VC-1257). Each setting is read and
// written through the overlay's live AutoSwitcherSettings, so no setter
// clobbers a sibling setting.
public sealed class AutoSwitcherSettingsEditor
{
    // Interval rows (0–9); position 0 means Manual.
    public static readonly string[] IntervalRaws = ["Manual", "3", "5", "7", "10", "15", "20", "30", "45", "60"];

    // The Cameras percentage bar drags in 5% steps (card spec).
    public const int GroupStep = 5;
    // The narrowest width a group's segment is drawn with; a segment carries a
    // label only when it is wider than GroupLabelMinWidth.
    public const int MinGroupMixSegmentWidth = 8;
    public const int GroupLabelMinWidth = 24;
    public const int ZoneLabelMinWidth = 38;

    private readonly Func<AutoSwitcherOverlaySettings> _get;
    private readonly Action<AutoSwitcherOverlaySettings> _push;
    private readonly AppSettings? _app;   // direct app settings (concert tuning, handoff)
    private readonly Action? _saveApp;
    private readonly Action<AwarenessKind, bool>? _sceneAwareness;   // writes an awareness switch where the scene pins it

    public AutoSwitcherSettingsEditor(Func<AutoSwitcherOverlaySettings> get, Action<AutoSwitcherOverlaySettings> push, AppSettings? app = null, Action? saveApp = null, Action<AwarenessKind, bool>? sceneAwareness = null)
    {
        _get = get; _push = push; _app = app; _saveApp = saveApp; _sceneAwareness = sceneAwareness;
    }

    // Studio-backed factories; null when there is no program Auto-Switcher.
    public static AutoSwitcherSettingsEditor? ForProgram(Studio studio)
    {
        var ov = studio.ProgramAutoSwitcherOverlay();
        return ov is null ? null : For(studio, ov);
    }

    /// <summary>
    /// The getter creates the overlay's settings on first use, so Edit always mutates a stored
    /// instance and never a throwaway copy.
    /// </summary>
    public static AutoSwitcherSettingsEditor For(Studio studio, Overlay overlay) => new(
        () => overlay.AutoSwitcherSettings ??= new AutoSwitcherOverlaySettings(),
        value => studio.PushOverlaySettings(overlay, value),
        studio.Settings,
        () => { studio.ApplyAutoSwitcherSettings(); studio.SettingsChanged(); },
        (kind, on) => studio.SetSceneAwarenessOverride(overlay, kind, on));

    public AutoSwitcherOverlaySettings Settings => _get();

    // Edit the stored settings and push — the single place every mutator goes
    // through, so settings and UI can never drift apart.
    public void Edit(Action<AutoSwitcherOverlaySettings> change)
    {
        var s = _get();
        change(s);
        _push(s);
    }

    // The editor for a scene's director profile — the overlay's settings with
    // that scene's overrides merged on top. Edits write back into the
    // placement, so the scene owns its own timing and selection (see
    // `AutoSwitcherSettingsOps.Applying`).
    public static AutoSwitcherSettingsEditor ForScene(Studio studio, Overlay overlay, SceneOverlay placement) => new(
        () => AutoSwitcherSettingsOps.Applying(overlay.AutoSwitcherSettings ?? new AutoSwitcherOverlaySettings(), placement.AutoSwitcherOverrides ?? new AutoSwitcherSceneOverrides()),
        value =>
        {
            // The scene keeps only its overrides. The live switcher gets the full merged settings
            // straight away, and an autosave is then requested.
            placement.AutoSwitcherOverrides = value.AsSceneOverrides();
            studio.AutoSwitcher.UpdateSettings(overlay.Id, value);  // take effect now
            studio.TriggerAutosave();
        },
        studio.Settings,
        () => { studio.ApplyAutoSwitcherSettings(); studio.SettingsChanged(); });

    // The editor for the settings the active scene runs the overlay with: the scene's snapshot
    // where its placement pins one, else the overlay's own settings.
    public static AutoSwitcherSettingsEditor ForActiveScene(Studio studio, Overlay overlay) =>
        studio.ActiveScene?.Overlays.FirstOrDefault(po => po.OverlayId == overlay.Id) is { AutoSwitcherOverrides: not null } placement
            ? ForScene(studio, overlay, placement) : For(studio, overlay);

    // MARK: Director style (VC-1261)

    // The named style behind the current settings, or null when none is set.
    public DirectorStyle? Style
    {
        get => DirectorStyleCatalog.TryParse(Settings.DirectorStyle, out var s) ? s : null;
    }

    // Apply a named style to the current settings, push its concert tuning
    // into the app settings, and save.
    public void ApplyStyle(DirectorStyle style)
    {
        // The concert tuning is read from s after the style has been applied, so ApplyToOverlay
        // must run before PushConcertTuning.
        var s = _get();
        DirectorStyleCatalog.ApplyToOverlay(style, s, null);
        if (_app is not null)
        {
            DirectorStyleCatalog.PushConcertTuning(s, _app);
        }
        // The style and its tuning are pushed first and the app settings are saved last, so the
        // save covers the tuning that was just pushed.
        _push(s);
        _saveApp?.Invoke();
    }

    // VC-1293: at the Basic level with no style chosen, apply the Sermons
    // style. Returns true when a default was applied.
    public bool EnsureBasicDefault(ControlLevel level)
    {
        // An unrecognised stored style name counts as no style here, because TryParse fails, so it
        // is replaced by Sermons as well.
        if (level != ControlLevel.Basic || Style is not null) return false;
        ApplyStyle(DirectorStyle.Sermons);
        return true;
    }

    // The chosen style's own settings — used by the resets.
    private AutoSwitcherOverlaySettings? Preset
    {
        get
        {
            // With no style there is no preset, and every Reset method then does nothing.
            return Style is { } style ? DirectorStyleCatalog.PresetSettings(style) : null;
        }
    }

    // MARK: Timing

    public static int IntervalPosition(string raw)
    {
        var i = Array.IndexOf(IntervalRaws, raw);
        // An unknown or empty raw value falls back to position 2, the "5" row, so a stale stored
        // value still shows a real row.
        return i >= 0 ? i : 2;
    }

    /// <summary>
    /// Position 0 always shows the localised word Manual. Other positions are clamped to 0–9 and
    /// get an "s" suffix, so position 4 reads "10s".
    /// </summary>
    public static string IntervalLabel(int position) => position == 0 ? L10n.Get("Manual") : IntervalRaws[Math.Clamp(position, 0, 9)] + "s";

    public TimingMode Mode => Settings.IsRandomMode ? TimingMode.Range : TimingMode.Fixed;
    public int MinPosition => IntervalPosition(Settings.IntervalRawValue);
    public int MaxPosition => IntervalPosition(Settings.MaxIntervalRawValue);

    public string TimingSummary => Mode switch
    {
        TimingMode.Fixed => MinPosition == 0 ? L10n.Get("Manual cuts only") : L10n.Get("Cut every %@", IntervalLabel(MinPosition)),
        _ => L10n.Get("Range %@ to %@", IntervalLabel(MinPosition), IntervalLabel(MaxPosition)),
    };

    public void SetTimingMode(TimingMode mode) => Edit(s =>
    {
        // Fixed mode leaves both interval values untouched, so switching back to Range restores
        // the earlier range.
        if (mode == TimingMode.Fixed) { s.IsRandomMode = false; return; }
        s.IsRandomMode = true;
        // Random needs two real numbers: a Manual row becomes the 3s minimum,
        // and an inverted range collapses onto the new minimum.
        if (s.IntervalRawValue == "Manual") s.IntervalRawValue = "3";
        // This runs after the Manual row becomes "3", so the comparison is between two numeric
        // rows. A max below the min is raised to equal it.
        if (IntervalPosition(s.MaxIntervalRawValue) < IntervalPosition(s.IntervalRawValue)) s.MaxIntervalRawValue = s.IntervalRawValue;
    });

    public void SetFixedInterval(int position) => Edit(s => s.IntervalRawValue = IntervalRaws[Math.Clamp(position, 0, 9)]);

    // The range dual wheel (spec: "Dragging the left thumb can push the right
    // thumb upward rather than allowing an invalid range").
    public void SetRange(int min, int max, bool minMoved)
    {
        min = Math.Clamp(min, 0, 9); max = Math.Clamp(max, 0, 9);
        if (min > max)
        {
            // The thumb that moved wins. With min 6 and max 4, moving the min raises max to 6, and
            // moving the max lowers min to 4.
            if (minMoved) max = min; else min = max;
        }
        Edit(s => { s.IntervalRawValue = IntervalRaws[min]; s.MaxIntervalRawValue = IntervalRaws[max]; });
    }

    public void ResetTiming()
    {
        var p = Preset;
        if (p is null) return;
        // Timing only — the rest of Tune stays as chosen (C18).
        Edit(s =>
        {
            s.IntervalRawValue = p.IntervalRawValue;
            s.MaxIntervalRawValue = p.MaxIntervalRawValue;
            s.IsRandomMode = p.IsRandomMode;
            s.SpeechPauseEnabled = p.SpeechPauseEnabled;
            s.ConcertModeEnabled = p.ConcertModeEnabled;
            s.ConcertBeatsPerSwitch = p.ConcertBeatsPerSwitch;
            s.ConcertBeatSensitivity = p.ConcertBeatSensitivity;
            s.ConcertPhraseDetection = p.ConcertPhraseDetection;
            s.ConcertMinShotBeats = p.ConcertMinShotBeats;
            s.ConcertMaxShotBeats = p.ConcertMaxShotBeats;
            s.MinimumDwellSeconds = p.MinimumDwellSeconds;
        });
        // This reads Settings again after the edit, so the app receives the reset concert values
        // and not the earlier ones.
        if (_app is not null) DirectorStyleCatalog.PushConcertTuning(Settings, _app);
        _saveApp?.Invoke();
    }

    // MARK: Awareness

    // The minimum-dwell row shows only at the More level or above and
    // while zone, gap or music awareness is on.
    public bool ShowsDwellRow(ControlLevel level) =>
        level >= ControlLevel.More && (Settings.FaceAwareSwitchingEnabled || Settings.SpeechPauseEnabled || Settings.ConcertModeEnabled);

    // Pacing's minimum-dwell floor, in quarter-second steps.
    public double Dwell
    {
        get => Settings.MinimumDwellSeconds;
        // The value snaps to the nearest 0.25 s and is held to 0–15. For example, 1.13 becomes
        // 1.25. Math.Round rounds exact midpoints to even, so 0.125 becomes 0.
        set => Edit(s => s.MinimumDwellSeconds = Math.Clamp(Math.Round(value / 0.25) * 0.25, 0, 15));
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator in every locale. Only one decimal place
    /// is shown.
    /// </summary>
    public string DwellLabel => Dwell <= 0 ? L10n.Get("off") : Dwell.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";

    // The camera-handoff cooldown — app-settings level, not per overlay.
    public double CoolDown
    {
        // Without app settings the getter reports 2 and the setter does nothing. With them, the
        // value is stored in whole seconds from 1 to 10.
        get => _app?.CameraHandoffCooldownSeconds ?? 2;
        set
        {
            if (_app is null) return;
            _app.CameraHandoffCooldownSeconds = Math.Clamp(Math.Round(value), 1, 10);
            // The save runs only after a value has been stored.
            _saveApp?.Invoke();
        }
    }

    // MARK: Cameras percentage bar (spec: "use a 5% snap step" and "redistribute
    // remaining air-time automatically")

    public int GroupValue(CameraGroup g) => AutoSwitcherSettingsOps.PercentageFor(Settings, g);

    // The largest value a group can reach without overflowing the others.
    public int GroupMax(CameraGroup g) => g switch
    {
        CameraGroup.GroupA => 100,
        CameraGroup.GroupB => 100 - Settings.GroupAPercentage - Settings.GroupDPercentage,
        CameraGroup.GroupD => 100 - Settings.GroupAPercentage - Settings.GroupBPercentage,
        _ => Settings.GroupCPercentage,                // Group C follows the others
    };

    // Set an adjustable group's share; the other groups absorb the change
    // (`RebalancePercentages`). Returns false for any group other than A, B
    // or D.
    public bool SetGroup(CameraGroup g, int value)
    {
        // Only A, B and D can be set directly. Group C takes whatever the rebalance leaves.
        if (g is not (CameraGroup.GroupA or CameraGroup.GroupB or CameraGroup.GroupD)) return false;
        // Integer division truncates toward zero before the clamp, so 37 becomes 35 and -7 becomes
        // -5 and then 0. A share never lands off the 5% grid.
        value = Math.Clamp(value / GroupStep * GroupStep, 0, 100);
        Edit(s =>
        {
            switch (g)
            {
                case CameraGroup.GroupA: s.GroupAPercentage = value; AutoSwitcherSettingsOps.RebalancePercentages(s, PercentageGroup.GroupA); break;
                case CameraGroup.GroupB: s.GroupBPercentage = value; AutoSwitcherSettingsOps.RebalancePercentages(s, PercentageGroup.GroupB); break;
                default: s.GroupDPercentage = value; AutoSwitcherSettingsOps.RebalancePercentages(s, PercentageGroup.GroupD); break;
            }
        });
        return true;
    }

    // Dragging on the bar: delta is computed from the start value and the drag
    // distance relative to the bar width, snapped to 5.
    public bool DragGroup(CameraGroup g, int startValue, double dx, double barWidth)
    {
        // Group C cannot be dragged, and a bar width of zero or less would make the drag ratio
        // meaningless, so both are rejected.
        if (g == CameraGroup.GroupC || barWidth <= 0) return false;   // balancing stack
        // The drag is converted to whole 5% steps, with halves rounding away from zero. For
        // example, dx 60 on a 400 pt bar is 15% (three steps), and dx 10 is 2.5%, which is half a
        // step and rounds up to 5%.
        var delta = (int)Math.Round(dx / barWidth * 100 / GroupStep, MidpointRounding.AwayFromZero) * GroupStep;
        // The target is clamped to the group's maximum before SetGroup, so a long drag stops at
        // the room the other groups leave instead of overflowing them.
        return SetGroup(g, Math.Clamp(startValue + delta, 0, GroupMax(g)));
    }

    // "A 30% · B 30% · C 30% · D 10%" — the set groups only.
    public string GroupMixSummary
    {
        get
        {
            // Groups at 0% are left out. If every group is at 0%, the prompt text is shown
            // instead.
            var lines = CameraGroupExtensions.Assigned.Where(g => GroupValue(g) > 0).Select(g => $"{g.Letter()} {GroupValue(g)}%").ToList();
            return lines.Count == 0 ? L10n.Get("Distribute air-time across groups") : string.Join(" · ", lines);
        }
    }

    // The segmented mix bar (VC-1287): a proportional segment per group bigger
    // than zero, in stack order, each at least 8 pt wide and labelled only
    // where it is wider than 24 pt.
    public IReadOnlyList<BarSegment> GroupBar(double width)
    {
        var active = CameraGroupExtensions.Assigned.Select(g => (g, v: GroupValue(g))).Where(t => t.v > 0).ToList();
        // The floor of 1 guards the division. Every value summed here is above zero, so total is
        // the real sum whenever there is a segment to draw.
        var total = Math.Max(1, active.Sum(t => t.v));
        var segments = new List<BarSegment>();
        var x = 0d;
        foreach (var (g, v) in active)
        {
            // The 8 pt floor can push the segments past the given width: at width 100 with shares
            // 95 and 5, the segments are 95 and 8 wide plus a 1 pt seam, so the bar ends at 104.
            var w = Math.Max(MinGroupMixSegmentWidth, width * v / total);
            segments.Add(new BarSegment(g, v, x, w, w > GroupLabelMinWidth ? $"{g.Letter()} {v}%" : null));
            // Each segment starts 1 pt after the previous one ends, so the seams add to the
            // overall length.
            x += w + 1;  // the 1 pt seam
        }
        return segments;
    }

    // The group-mix role labels (VC-1287): the chosen style's role names, else
    // the music roles once music awareness is on, else the talks roles.
    public (string A, string B, string C, string D) RoleLabels()
    {
        if (Style is { } style)
        {
            var info = DirectorStyleCatalog.Info(style);
            return (info.RoleA, info.RoleB, info.RoleC, info.RoleD);
        }
        return Settings.ConcertModeEnabled
            ? AutoSwitcherGroupRolePreset.MusicDefault
            : AutoSwitcherGroupRolePreset.TalksDefault;
    }

    public void ResetGroupMix()
    {
        var p = Preset;
        if (p is null) return;
        Edit(s => { s.GroupAPercentage = p.GroupAPercentage; s.GroupBPercentage = p.GroupBPercentage; s.GroupCPercentage = p.GroupCPercentage; s.GroupDPercentage = p.GroupDPercentage; });
    }

    public int TotalGroupPercentage => AutoSwitcherSettingsOps.TotalGroupPercentage(Settings);

    // MARK: Zone awareness mix

    public bool ZoneOn => Settings.FaceAwareSwitchingEnabled;

    public string ZoneSummary => ZoneOn
        ? L10n.Get("On · Face %lld% · Person %lld% · Motion %lld%", Settings.ZoneMixFacePercentage, Settings.ZoneMixPersonPercentage, Settings.ZoneMixMotionPercentage)
        : L10n.Get("Off — switch evenly across eligible cameras");

    // Segments: Face, Person, Motion, No Zone (ZoneMixValue order).
    public int ZoneValue(int index) => index switch
    {
        0 => Settings.ZoneMixFacePercentage,
        1 => Settings.ZoneMixPersonPercentage,
        2 => Settings.ZoneMixMotionPercentage,
        _ => Settings.ZoneMixNoZonePercentage,
    };

    public int ZoneTotal => Enumerable.Range(0, 4).Sum(ZoneValue);

    public void SetZoneMix(int index, int value)
    {
        // The value uses the same 5% truncation as the group bar. Any index above 2 edits the No
        // Zone share.
        value = Math.Clamp(value / GroupStep * GroupStep, 0, 100);
        Edit(s =>
        {
            var face = s.ZoneMixFacePercentage; var person = s.ZoneMixPersonPercentage;
            var motion = s.ZoneMixMotionPercentage; var none = s.ZoneMixNoZonePercentage;
            switch (index)
            {
                case 0: face = value; break;
                case 1: person = value; break;
                case 2: motion = value; break;
                default: none = value; break;
            }
            // The shares are copied into locals, rebalanced around the edited index, and written
            // back together inside one Edit, so a single push carries all four values.
            AutoSwitcherPercentages.RebalanceZoneMix(ref face, ref person, ref motion, ref none, index);
            s.ZoneMixFacePercentage = face; s.ZoneMixPersonPercentage = person;
            s.ZoneMixMotionPercentage = motion; s.ZoneMixNoZonePercentage = none;
        });
    }

    public bool ZoneMixDiffersFromPreset
    {
        // This is false when no style is chosen, because there is no preset to differ from.
        get => Preset is { } p && (p.ZoneMixFacePercentage != Settings.ZoneMixFacePercentage || p.ZoneMixPersonPercentage != Settings.ZoneMixPersonPercentage
            || p.ZoneMixMotionPercentage != Settings.ZoneMixMotionPercentage || p.ZoneMixNoZonePercentage != Settings.ZoneMixNoZonePercentage);
    }

    public void ResetZoneMix()
    {
        var p = Preset;
        if (p is null) return;
        Edit(s =>
        {
            s.ZoneMixFacePercentage = p.ZoneMixFacePercentage; s.ZoneMixPersonPercentage = p.ZoneMixPersonPercentage;
            s.ZoneMixMotionPercentage = p.ZoneMixMotionPercentage; s.ZoneMixNoZonePercentage = p.ZoneMixNoZonePercentage;
        });
    }

    // VC-1263/1279: zone coverage — "N of M cameras have zones drawn". A pure
    // function so it is testable without a live stream list.
    public string ZoneCoverage(int withZones, int total) => L10n.Get("%lld of %lld cameras have zones drawn", withZones, total);

    /// <summary>
    /// With no cameras at all, coverage counts as complete.
    /// </summary>
    public bool ZoneCoverageOk(int withZones, int total) => total == 0 || withZones >= total;

    // MARK: Gap awareness (speech pause)

    public bool GapOn => Settings.SpeechPauseEnabled;

    public string GapSummary => GapOn
        ? (Settings.SpeechPauseDeferEnabled
            ? L10n.Get("On · Cooldown %lld s · Waits for a pause", (int)Settings.SpeechPauseCooldown)
            : L10n.Get("On · Cooldown %lld s", (int)Settings.SpeechPauseCooldown))
        : L10n.Get("Off — cuts ignore speaking gaps");

    // The plain-language explanation of the defer switch.
    public string DeferExplanation => Settings.SpeechPauseDeferEnabled
        ? L10n.Get("When the countdown ends mid-sentence, the cut waits for the speaker to pause.")
        : L10n.Get("The cut happens the moment the countdown ends, even mid-sentence.");

    // Awareness switches; turning music awareness on also turns off random
    // timing and speech pause.
    public void SetZoneAwareness(bool on) => Edit(s => s.FaceAwareSwitchingEnabled = on);
    public void SetGapAwareness(bool on) => Edit(s => s.SpeechPauseEnabled = on);
    public void SetMusicAwareness(bool on) => Edit(s =>
    {
        _sceneAwareness?.Invoke(AwarenessKind.Music, on);
        s.ConcertModeEnabled = on;
        // Turning music on clears random timing and speech pause. Turning it off restores neither.
        if (on) { s.IsRandomMode = false; s.SpeechPauseEnabled = false; }
    });

    public double GapCooldown
    {
        get => Settings.SpeechPauseCooldown;
        // Whole seconds, from 0 to 30.
        set => Edit(s => s.SpeechPauseCooldown = Math.Clamp(Math.Round(value), 0, 30));
    }

    public double GapDuration
    {
        get => Settings.SpeechPauseDuration;
        // Half-second steps, from 0.5 to 3. For example, 1.3 becomes 1.5.
        set => Edit(s => s.SpeechPauseDuration = Math.Clamp(Math.Round(value / 0.5) * 0.5, 0.5, 3));
    }

    public double SilenceThreshold
    {
        get => Settings.SpeechPauseThreshold;
        // Steps of 0.02, from 0.02 to 0.3.
        set => Edit(s => s.SpeechPauseThreshold = Math.Clamp(Math.Round(value / 0.02) * 0.02, 0.02, 0.3));
    }

    public bool DeferEnabled
    {
        get => Settings.SpeechPauseDeferEnabled;
        set => Edit(s => s.SpeechPauseDeferEnabled = value);
    }

    public bool DeferSentenceEnd
    {
        get => Settings.SpeechPauseDeferSentenceEnd;
        set => Edit(s => s.SpeechPauseDeferSentenceEnd = value);
    }

    public double DeferGap
    {
        get => Settings.SpeechPauseDeferGap;
        // Whole seconds, from 1 to 5.
        set => Edit(s => s.SpeechPauseDeferGap = Math.Clamp(Math.Round(value), 1, 5));
    }

    public double DeferMaxWait
    {
        get => Settings.SpeechPauseDeferMaxWait;
        // Whole seconds, from 2 to 30.
        set => Edit(s => s.SpeechPauseDeferMaxWait = Math.Clamp(Math.Round(value), 2, 30));
    }

    // MARK: Safety

    public AutoSwitcherNoGoodCameraAction FallbackAction
    {
        get => AutoSwitcherSettingsOps.NoGoodCameraActionValue(Settings);
        set => Edit(s => s.NoGoodCameraAction = AutoSwitcherNoGoodCameraActionInfo.Raw(value));
    }

    public Guid? WideShot
    {
        get => Settings.WideShotSourceId;
        set => Edit(s => s.WideShotSourceId = value);
    }

    // Freeze-to-wide-shot with no wide-shot chosen (VC-1262).
    public bool WideShotWarning => FallbackAction == AutoSwitcherNoGoodCameraAction.FreezeWideShot && WideShot is null;

    // APR-33: hold the current shot (up to this long) before cutting to the
    // fallback when no camera qualifies.
    public double Grace
    {
        get => Settings.NoCandidateGracePeriodSeconds;
        // Whole seconds, from 1 to 30, so some grace period always remains.
        set => Edit(s => s.NoCandidateGracePeriodSeconds = Math.Clamp(Math.Round(value), 1, 30));
    }

    // The fallback warm-up, in half-second steps.
    public double Warmup
    {
        get => Settings.FallbackWarmupSeconds;
        // Half-second steps, from 0 to 15. Zero shows as "off".
        set => Edit(s => s.FallbackWarmupSeconds = Math.Clamp(Math.Round(value / 0.5) * 0.5, 0, 15));
    }

    public string WarmupLabel => Warmup <= 0 ? L10n.Get("off") : Warmup.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";

    public string RandomMode
    {
        get => Settings.RandomModeType;
        set => Edit(s => s.RandomModeType = value);
    }

    // Camera selection mode, read from and written as its raw stored value.
    public AutoSwitcherSelectionMode SelectionMode
    {
        get => AutoSwitcherSettingsOps.SelectionModeValue(Settings);
        set => Edit(s => s.SelectionMode = AutoSwitcherSelectionModeInfo.Raw(value));
    }

    public bool Random
    {
        get => Settings.IsRandomMode;
        set => Edit(s => s.IsRandomMode = value);
    }

    public void SetIntervalRaw(string raw) => Edit(s => s.IntervalRawValue = raw);
    public void SetMaxIntervalRaw(string raw) => Edit(s => s.MaxIntervalRawValue = raw);

    // MARK: Selected cameras

    public IReadOnlyList<Guid> Pool => Settings.SourcePool;

    /// <summary>
    /// An id already in the pool is not added again.
    /// </summary>
    public void AddToPool(Guid id) => Edit(s => { if (!s.SourcePool.Contains(id)) s.SourcePool.Add(id); });
    public void RemoveFromPool(Guid id) => Edit(s => s.SourcePool.Remove(id));
    /// <summary>
    /// The singular form is used only for exactly one camera, so zero uses the plural.
    /// </summary>
    public string PoolSummary => Pool.Count == 1 ? L10n.Get("1 camera") : L10n.Get("%lld cameras", Pool.Count);

    /// <summary>
    /// The key is the formatted id, and assigning a group replaces the camera's earlier group.
    /// </summary>
    public void SetSourceGroup(Guid id, CameraGroup group) => Edit(s => s.SourceGroups[CameraIdentity.Format(id)] = CameraGroupExtensions.Raw(group));

    // MARK: Concert tuning (direct app settings)

    public ConcertModeEditor? Concert => _app is null ? null : new ConcertModeEditor(_app, () => _saveApp?.Invoke(), this);
}
