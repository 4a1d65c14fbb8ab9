using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.State;
using PelvaLia.Core;
using PelvaLia.Core.ActionSchedule;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.ViewModels.CameraActions;

/// <summary>
/// What the Operator Action Schedule panel says — the queue, the resume
/// warning, the commands behind double-click, the confirmed clear — and where
/// the floating window remembers itself. Everything it does is the live
/// schedule's doing; the controller is the one queue both editors read.
/// </summary>
public sealed class ActionScheduleViewModel : ObservableObject
{
    /// <summary>
    /// These strings are the stored preference names. Renaming one loses whatever was saved under
    /// it.
    /// </summary>
    public const string ExpandedKey = "operatorActionScheduleExpanded";
    public const string AnchorKey = "actionScheduleAnchorsToGoLive";
    public const string CompactKey = "actionScheduleCompact";
    /// <summary>Per-surface zoom: the operator column and the floating window
    /// size the timeline separately.</summary>
    public const string OperatorScaleKey = "operatorActionScheduleScale";
    public const string FloatingScaleKey = "floatingActionScheduleScale";
    /// <summary>
    /// Quarter steps give thirteen magnifications from 1 to 4.
    /// </summary>
    public const double MinScale = 1, MaxScale = 4, ScaleStep = 0.25;
    public const double DefaultOperatorScale = 1, DefaultFloatingScale = 2;
    /// <summary>The visible window shows this many ticks across at magnification 1.</summary>
    public const int TicksPerScreenful = 5;

    public const string DropLeadKey = "actionScheduleDropLeadSeconds";
    public const string MoveStepKey = "actionScheduleMoveStepSeconds";
    public const double DefaultDropLeadSeconds = 30;
    public const double DefaultMoveStepSeconds = 30;

    private readonly Studio _studio;
    /// <summary>
    /// Both values are in pixels: the snap distance and the narrowest block.
    /// </summary>
    public const double SnapPoints = 10;
    public const double BlockMinWidth = 44;

    public ActionScheduleViewModel(Studio studio)
    {
        _studio = studio;
        // Rows is rebuilt on every read; the counts and the clear heading read the same queue, so they are raised with it.
        studio.Schedule.Changed += () =>
        {
            OnPropertyChanged(nameof(Rows));
            OnPropertyChanged(nameof(CollapsedCount));
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged(nameof(ClearHeading));
        };
    }

    /// <summary>
    /// The live schedule — every edit on the board is one of these calls.
    /// </summary>
    ActionScheduleController Schedule => _studio.Schedule;

    public static string Title => PtzText.Get("Action Schedule");
    public static string EmptyText => PtzText.Get("Drag a camera preview here to cut to it, or a camera action to run it");
    public static string ResumeChipLabel => PtzText.Get("Resume AutoSwitcher");
    public static string FloatingHint => PtzText.Get("In its own window — click to bring it back");

    public bool Expanded
    {
        get => _studio.Preferences.GetBool(ExpandedKey);
        // CollapsedCount depends on Expanded, so it is raised alongside it.
        set { _studio.Preferences.SetBool(ExpandedKey, value); OnPropertyChanged(); OnPropertyChanged(nameof(CollapsedCount)); }
    }

    public bool AnchorsToGoLive
    {
        get => _studio.Preferences.GetBool(AnchorKey);
        // Storing the preference alone is not enough; the live schedule is told to anchor too.
        set { _studio.Preferences.SetBool(AnchorKey, value); Schedule.AnchorSchedule(value); OnPropertyChanged(); }
    }

    public bool Compact
    {
        get => _studio.Preferences.GetBool(CompactKey);
        set { _studio.Preferences.SetBool(CompactKey, value); OnPropertyChanged(); }
    }

    /// <summary>
    /// This surface's zoom. Reading clamps, so a stored value can never set a
    /// magnification the control doesn't offer.
    /// </summary>
    public double Scale(bool floating) => Math.Clamp(
        _studio.Preferences.GetDouble(floating ? FloatingScaleKey : OperatorScaleKey,
            floating ? DefaultFloatingScale : DefaultOperatorScale), MinScale, MaxScale);
    public void Magnify(bool floating, int steps)
    {
        // Scale is already clamped, so the sum is clamped again. 1.75 + 2 × 0.25 gives 2.25, and
        // at 4 a further step stays at 4.
        double scale = Math.Clamp(Scale(floating) + steps * ScaleStep, MinScale, MaxScale);
        _studio.Preferences.SetDouble(floating ? FloatingScaleKey : OperatorScaleKey, scale);
        // The rows redraw at the new scale.
        OnPropertyChanged(nameof(Rows));
    }

    /// <summary>
    /// How many scheduled items the header shows while the section is
    /// collapsed — so a hidden queue still says it is there.
    /// </summary>
    public string CollapsedCount => Expanded || Schedule.Items.Count == 0
        ? "" : $"({Schedule.Items.Count})";

    // MARK: Where drops land

    /// <summary>
    /// How far ahead of the tally drops land by default, seconds. Floored at a
    /// second.
    /// </summary>
    public double DropLeadSeconds
    {
        // The floor also applies on read, so a stored value below 1 still yields 1.
        get => Math.Max(1, _studio.Preferences.GetDouble(DropLeadKey, DefaultDropLeadSeconds));
        set => _studio.Preferences.SetDouble(DropLeadKey, Math.Max(1, value));
    }

    /// <summary>
    /// The nudge buttons' step, seconds. Floored at a second.
    /// </summary>
    public double MoveStepSeconds
    {
        get => Math.Max(1, _studio.Preferences.GetDouble(MoveStepKey, DefaultMoveStepSeconds));
        set => _studio.Preferences.SetDouble(MoveStepKey, Math.Max(1, value));
    }

    /// <summary>
    /// The queue, soonest first. The timeline draws these as blocks by their
    /// length, and the drag surface reads the same list.
    /// </summary>
    public IReadOnlyList<ScheduleRow> Rows => Schedule.Items
        .Select(i => new ScheduleRow(i,
            i.IsAutoSwitcherResume ? ScheduleKind.Resume :
            i.IsCut ? ScheduleKind.Cut : ScheduleKind.Action,
            PtzText.Get(Schedule.ScheduleTitle(i)),
            Schedule.FireTime(i),
            Schedule.IsWaitingForGoLive(i),
            i.MovementId is { } mid && _studio.Movements.Get(mid) is { } mv
                ? mv.TrimmableSeconds : null))
        .OrderBy(r => r.FireAt)
        .ToList();

    public int Count => Schedule.Items.Count;

    /// <summary>
    /// The next call's countdown, or null when there is none to warn about.
    /// </summary>
    public ScheduleWarning? Warning => Schedule.NextWarning(_studio.Settings.ActionScheduleWarningSeconds);

    /// <summary>
    /// Countdown text: what is left, rounded up to whole seconds, as m:ss.
    /// </summary>
    public static string FormatCountdown(double seconds)
    {
        // The time is rounded up, so 0.2 s left still shows 0:01 and 61.2 s shows 1:02. Negative
        // input shows 0:00.
        int total = (int)Math.Ceiling(Math.Max(0, seconds));
        return $"{total / 60}:{total % 60:00}";
    }

    /// <summary>The double-click command: unschedule the warned item.</summary>
    public void CancelWarning(ScheduleWarning w) => Schedule.Unschedule(w.Item.Id);

    /// <summary>
    /// The confirmation's copy, in one place rather than repeated at every call
    /// site. The heading changes with the count.
    /// </summary>
    public static string ClearTitle => PtzText.Get("Clear the scheduled item?");
    public string ClearHeading => Count == 1
        ? PtzText.Get("Clear the scheduled item?")
        : PtzText.Get("Clear all %lld scheduled items?", Count);
    public static string ClearMessage => PtzText.Get(
        "Every cut and camera action on this profile's Action Schedule is removed, and none of them will run. This can't be undone.");
    public static string ClearConfirm => PtzText.Get("Clear All");

    /// <summary>The confirmation's second half.</summary>
    public void ClearAll() => Schedule.Clear();

    // MARK: Drops and edits — one call each into the live schedule

    /// <summary>A payload dropped on the timeline: a filed movement, a cut or an AutoSwitcher resume.</summary>
    public bool Drop(string payload, DateTime at)
    {
        // The anchor preference is read once, so whichever payload arrives is scheduled under the
        // same setting.
        bool waits = AnchorsToGoLive;
        switch (SchedulePayload.Parse(payload))
        {
            case SchedulePayload.Action filed:
                Schedule.ScheduleMovement(filed.MovementId, filed.SourceId, at, waits);
                return true;
            case SchedulePayload.Cut cut:
                Schedule.ScheduleCut(cut.SourceId, at, waits, cut.ZoneId);
                return true;
            case SchedulePayload.ResumeAutoSwitcher:
                Schedule.ScheduleAutoSwitcherResume(at, waits);
                return true;
            // An unrecognised payload schedules nothing and reports false.
            default:
                return false;
        }
    }
    public void Move(Guid id, double shiftSeconds) => Schedule.RescheduleItem(id, shiftSeconds);
    public void Remove(Guid id) => Schedule.Unschedule(id);
    public void SetPausesAutoSwitcher(Guid id, bool pauses) => Schedule.SetPausesAutoSwitcher(id, pauses);
    public void Trim(ScheduleRow row, double seconds)
    {
        // Nothing is trimmed when the row has no trimmable length or its movement can no longer be
        // found.
        if (row.TrimmableSeconds is null || row.Item.MovementId is not { } id
            || _studio.Movements.Get(id) is not { } m) return;
        // Crawl, Autofocus and one-shot-neutral-at-end movements keep at least one second; every
        // other shape may trim to zero.
        int floor = m.Shape switch
        {
            MovementShape.Crawl or MovementShape.Autofocus or
            MovementShape.OneShotNeutralAtEnd => 1,
            _ => 0,
        };
        // The length is rounded before the floor is applied, so 0.4 s rounds to 0 and a crawl then
        // stays at 1.
        Schedule.TrimItem(row.Item.Id, Math.Max(floor, Math.Round(seconds)));
    }
    public void ResetLength(Guid id) => Schedule.TrimItem(id, null);

    // MARK: The window and the line

    /// <summary>The visible window, seconds. Reading clamps, so a stored value
    /// cannot set a zero-width lane.</summary>
    public double WindowSeconds => Math.Max(1, _studio.Settings.ActionScheduleWindowMinutes * 60d);
    /// <summary>The whole timeline: the window, or the configured horizon
    /// if that is longer.</summary>
    public double HorizonSeconds => Math.Max(WindowSeconds, _studio.Settings.ActionScheduleHorizonMinutes * 60d);
    /// <summary>
    /// Pixels per second with the surface's magnification applied — shared
    /// with the drag, so the two can never disagree about distance. At
    /// magnification 1 the view's width spans the window.
    /// </summary>
    public double PixelsPerSecond(double viewWidth, bool floating) => viewWidth * Scale(floating) / WindowSeconds;
    /// <summary>
    /// The lane's width — the whole horizon, so waiting calls draw where they
    /// fire. This is what may scroll.
    /// </summary>
    public double StripWidth(double viewWidth, bool floating) => PixelsPerSecond(viewWidth, floating) * HorizonSeconds;
    /// <summary>Seconds between ticks — the window over its ticks, over the scale.</summary>
    public double TickSeconds(bool floating) => WindowSeconds / Scale(floating) / TicksPerScreenful;
    /// <summary>
    /// Times before the origin give negative x. At 2 px/s, 30 s after the origin is 60 px.
    /// </summary>
    public double XFor(DateTime time, DateTime origin, double viewWidth, bool floating) =>
        (time - origin).TotalSeconds * PixelsPerSecond(viewWidth, floating);

    /// <summary>The inverse — where on the line an x lands. A drop computes its
    /// time by where it happens.</summary>
    public DateTime TimeFor(double x, DateTime origin, double viewWidth, bool floating) =>
        origin.AddSeconds(x / PixelsPerSecond(viewWidth, floating));

    /// <summary>A block's length in seconds — a movement's trimmed run; cuts,
    /// resumes and unknown movements have none.</summary>
    public double BlockSeconds(ScheduleRow row)
    {
        // Only movement rows have a length. Cuts, resumes and missing movements all return 0.
        if (row.Kind != ScheduleKind.Action || row.Item.MovementId is not { } id
            || _studio.Movements.Get(id) is not { } m) return 0;
        // The clamp keeps a negative performance length from giving a block negative width.
        return Math.Max(0, m.Trimmed(row.Item.TrimmedSeconds).PerformanceSeconds);
    }

    /// <summary>
    /// Where a block may land, in seconds of shift: its left or right edge
    /// snaps to the nearest neighbouring edge within the snap threshold,
    /// otherwise the raw dx is used.
    /// </summary>
    public double SnapShift(ScheduleRow row, double dx, double viewWidth, bool floating, DateTime origin)
    {
        double pps = PixelsPerSecond(viewWidth, floating);
        double left = XFor(row.FireAt, origin, viewWidth, floating) + dx;
        // A block is never drawn narrower than 44 px, so a zero-length cut or resume still has a
        // right edge 44 px past its left.
        double right = left + Math.Max(BlockMinWidth, BlockSeconds(row) * pps);
        double snap = dx;
        // The threshold is in pixels. Only edges within SnapPoints (10 px) snap; beyond that the
        // raw dx stands.
        double nearest = ActionScheduleViewModel.SnapPoints;
        foreach (var other in Rows.Where(r => r.Item.Id != row.Item.Id))
        {
            double otherLeft = XFor(other.FireAt, origin, viewWidth, floating);
            double otherRight = otherLeft + Math.Max(BlockMinWidth, BlockSeconds(other) * pps);
            // Each edge is matched against the opposite edge of its neighbour, my left to their
            // right and my right to their left, so snapping butts blocks end to end rather than
            // aligning them. For example, if my left lands at 205 px and a neighbour ends at 200
            // px, the gap is 5, which is within 10, so the shift becomes dx − 5.
            foreach (var (mine, theirs) in new[] { (left, otherRight), (right, otherLeft) })
            {
                double gap = Math.Abs(mine - theirs);
                // Because the test is <=, a later candidate at the same distance replaces an
                // earlier one. Each match also tightens the threshold, so the closest edge wins.
                if (gap <= nearest) { nearest = gap; snap = dx + (theirs - mine); }
            }
        }
        // The shift is converted from pixels to seconds. For example, a 600 px view at scale 1
        // over a 300 s window gives 2 px/s, so 40 px becomes 20 s.
        return snap / pps;
    }

    /// <summary>
    /// The marks along the line: one per magnified tick from the origin up to
    /// the horizon, at least a second apart. The count is capped at 2000 so a
    /// long horizon cannot mint unbounded UI elements; a drop past the last
    /// tick still lands, because its x is time, not a lookup in this list.
    /// </summary>
    public IReadOnlyList<DateTime> Ticks(DateTime origin, bool floating)
    {
        // Ticks are never closer than a second. A 300 s window at scale 4 over 5 ticks gives 15 s.
        double step = Math.Max(1, TickSeconds(floating));
        // The +1 counts both the origin and the horizon tick. A 3600 s horizon at 60 s steps gives
        // 61 marks, and the count never exceeds 2000.
        int count = (int)Math.Min(2000, Math.Floor(HorizonSeconds / step) + 1);
        return Enumerable.Range(0, count).Select(i => origin.AddSeconds(i * step)).ToList();
    }

    /// <summary>
    /// A block's length when trimmed by this shift, rounded to whole seconds.
    /// </summary>
    public double TrimmedLength(ScheduleRow row, double dx, double viewWidth, bool floating)
    {
        // The drag starts from the current trim, else the full trimmable length, else 0. At 2
        // px/s, dx = −20 takes 10 s off. No floor is applied here.
        double full = row.Item.TrimmedSeconds ?? row.TrimmableSeconds ?? 0;
        return Math.Round(full + dx / PixelsPerSecond(viewWidth, floating));
    }
}

/// <summary>
/// One camera action as the expanded grid shows it — already resolved against
/// the live state, because how the gates answer is the whole point of the list.
/// A record, so a row advertises that it is plain data rather than a handle.
/// </summary>
public sealed record ActionRow(
    CameraMovement Movement,
    MovementAvailability Verdict,
    string Reason,
    string? LockedReason,
    double DurationSeconds,
    bool IsPinned,
    bool CanRunDigitally)
{
    public bool IsUnavailable => Verdict == MovementAvailability.Unavailable;
    public bool IsDegraded => Verdict == MovementAvailability.Degraded;
    public bool IsLocked => LockedReason is not null;
    /// <summary>True when the live path is out but the movement is a push/pull
    /// that can still run digitally.</summary>
    public bool OffersDigitalOnly => IsUnavailable && CanRunDigitally && Movement.IsPushPull;
    /// <summary>True when the movement's shape has fields the operator can edit.</summary>
    public bool HasAdjust => MovementEnumInfo.EditableFields(Movement.Shape).Count > 0;
    /// <summary>The timing pills to draw — none when only digital can run.</summary>
    public IReadOnlyList<MovementTiming> Timings =>
        OffersDigitalOnly ? Array.Empty<MovementTiming>() : Movement.SupportedTimings;
    /// <summary>
    /// An unavailable row is dimmed to half unless it can still run digitally.
    /// </summary>
    public double Opacity => IsUnavailable && !OffersDigitalOnly ? 0.5 : 1;
    public bool PillsEnabled => !IsUnavailable || OffersDigitalOnly;
    public string DurationText => $"{DurationSeconds:0}s";
}

/// <summary>
/// A pill as the grid shows it. Busy is the app's own in-flight state — distinct
/// from Unavailable, which is what the gates say.
/// </summary>
public sealed record ActionCameraPill(Guid Id, string Label, bool IsPicked, bool IsBusy, string Tooltip);
