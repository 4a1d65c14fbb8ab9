using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.ActionSchedule;

/// <summary>
/// The countdown of actions waiting to fire, and their timers. Arming a movement to
/// run at a set time puts it here; each pending item gets its own timer slot and,
/// when it comes due, is handed back through the host.
///
/// It holds no reference to the platform UI. Time, timers, the movement library and
/// the running of a movement all arrive through <see cref="ActionScheduleHost"/>, so
/// the ordering and the pre-roll timing can be checked directly and the same code
/// serves the app and anything hosting the engine.
///
/// All state is guarded by a lock because a fired movement is performed
/// from a timer callback.
/// </summary>
public sealed class ActionScheduleController : IDisposable
{
    private readonly IClock _clock;
    private readonly ITimerFactory _timers;
    private readonly ActionScheduleHost _host;
    private readonly object _gate = new();
    private readonly List<ScheduledMovement> _items = [];
    private readonly Dictionary<Guid, Slot> _slots = [];

    public ActionScheduleController(
        IClock clock, ITimerFactory timers, ActionScheduleHost host)
    {
        _clock = clock;
        _timers = timers;
        _host = host;
    }

    /// <summary>Raised when the visible list changes.</summary>
    public event Action? Changed;

    /// <summary>When broadcasting began, or <see langword="null"/> when off the air.</summary>
    public DateTime? BroadcastStartedAt { get; private set; }

    /// <summary>How long the restore notice stays up; the app sets this from its settings.</summary>
    public double RestoreNoticeSeconds { get; set; } = 6;

    /// <summary>The scheduled items, ordered by when they will fire.</summary>
    public IReadOnlyList<ScheduledMovement> Items
    {
        // Returns a copy taken under the gate, so callers can enumerate it while timers change the
        // list.
        get { lock (_gate) return [.. _items]; }
    }

    private DateTime Now => _clock.UtcNow;

    // --- Scheduling ---------------------------------------------------------

    /// <summary>Schedules one camera action to run at a set time.</summary>
    public ScheduledMovement ScheduleMovement(
        string movementId, Guid sourceId, DateTime fireAt, bool afterGoLive = false)
        => Place(new ScheduledMovement
        {
            MovementId   = movementId,
            SourceId     = sourceId,
            FireAt       = fireAt,
        }, afterGoLive);

    /// <summary>Schedules a camera cut at a set time; <paramref name="zoneId"/> runs it through that zone's layout.</summary>
    public ScheduledMovement ScheduleCut(
        Guid sourceId, DateTime fireAt, bool afterGoLive = false, Guid? zoneId = null)
        => Place(new ScheduledMovement
        {
            SourceId  = sourceId,
            FireAt    = fireAt,
            ZoneId    = zoneId,
        }, afterGoLive);

    /// <summary>Schedules a return to running the auto switcher.</summary>
    public ScheduledMovement ScheduleAutoSwitcherResume(
        DateTime fireAt, bool afterGoLive = false)
        => Place(new ScheduledMovement
        {
            SourceId                = ScheduledMovement.NoCamera,
            FireAt                  = fireAt,
            ResumesAutoSwitcher     = true,
        }, afterGoLive);

    private ScheduledMovement Place(ScheduledMovement item, bool afterGoLive)
    {
        // With afterGoLive the wall-clock time becomes seconds past go-live. It is measured from
        // the current broadcast start or, off air, from now, and never goes below zero. Off air at
        // 10:00:00, a fireAt of 10:00:30 becomes 30, so the item fires 30 seconds into the next
        // broadcast. A fireAt already passed becomes 0.
        if (afterGoLive)
        {
            item = item with
            {
                GoLiveOffset = Math.Max(0, (item.FireAt - (BroadcastStartedAt ?? Now)).TotalSeconds),
            };
        }
        Enqueue(item);
        return item;
    }

    /// <summary>Records whether a cut stops the auto switcher until it is resumed.</summary>
    public void SetPausesAutoSwitcher(Guid id, bool pauses)
    {
        lock (_gate)
        {
            var at = _items.FindIndex(x => x.Id == id);
            if (at < 0) return;
            // False is stored as null, the same value an item without the setting carries; Fire
            // reads both as not pausing.
            _items[at] = _items[at] with { PausesAutoSwitcher = pauses ? true : null };
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Only what runs changes, not when it runs, so the timer is left alone and the trim is applied
    /// when the item fires. A null trim removes it.
    /// </summary>
    public void TrimItem(Guid id, double? seconds)
    {
        lock (_gate)
        {
            var at = _items.FindIndex(x => x.Id == id);
            if (at < 0) return;
            _items[at] = _items[at] with { TrimmedSeconds = seconds };
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Realigns the countdown with the state of the stream. Going live turns every
    /// wall-clock entry into its seconds-past-go-live offset; going offline turns every
    /// go-live entry back into a fixed wall-clock instant resolved from the current anchor.
    /// </summary>
    public void AnchorSchedule(bool toGoLive)
    {
        var now = Now;
        var reorder = false;
        lock (_gate)
        {
            for (var i = 0; i < _items.Count; i++)
            {
                var x = _items[i];
                // For example, off air at 10:00 with FireAt 10:05, the offset becomes 300.
                if (toGoLive && x.GoLiveOffset is null)
                    _items[i] = x with { GoLiveOffset = Math.Max(0, (x.FireAt - (BroadcastStartedAt ?? now)).TotalSeconds) };
                else if (!toGoLive && x.GoLiveOffset is not null)
                    _items[i] = x with { FireAt = FireTime(x, now), GoLiveOffset = null };
                else
                    continue;
                reorder = true;
                // The timer is re-armed because the item's mode changed. An item that now waits on
                // go-live while off air only loses its timer.
                StartTimer(_items[i]);
            }
            if (reorder)
                Sort();
        }
        if (reorder)
            Changed?.Invoke();
    }

    /// <summary>
    /// The instant an item is due.
    /// Go-live offsets resolve against the most recent BroadcastStartedAt.
    /// </summary>
    public DateTime FireTime(ScheduledMovement item, DateTime? now = null)
    {
        if (item.GoLiveOffset is not { } offset)
            return item.FireAt;
        // Off air, an offset resolves from the passed or current time, so a parked item always
        // reads as offset seconds from now and keeps sliding forward.
        var start = BroadcastStartedAt ?? now ?? Now;
        return start.AddSeconds(offset);
    }

    /// <summary>
    /// True when an item fires relative to go-live and no broadcast is running:
    /// its countdown is parked until one goes live.
    /// </summary>
    public bool IsWaitingForGoLive(ScheduledMovement item)
        => item.GoLiveOffset is not null && BroadcastStartedAt is null;

    /// <summary>The item's name for the schedule list, the go-live overlay and the marker.</summary>
    public string ScheduleTitle(ScheduledMovement item, bool forChapter = false)
    {
        if (item.IsAutoSwitcherResume)
            return L10n.Get("Resume AutoSwitcher");

        var camera = forChapter ? _host.CameraDisplayName(item.SourceId) : _host.CameraReference(item.SourceId);
        if (item.ZoneId is { } zoneId)
            return L10n.Get("Cut to %@", _host.ZoneName(item.SourceId, zoneId) ?? camera);
        if (item.MovementId is null)
            return L10n.Get("Cut to %@", camera);
        return $"{_host.Movement(item.MovementId)?.Name ?? L10n.Get("Camera Action")} · {camera}";
    }

    /// <summary>
    /// The next pending item that has fallen inside the warning window,
    /// or <see langword="null"/>.
    /// </summary>
    public ScheduleWarning? NextWarning(double warningSeconds)
    {
        // A window of zero or less turns warnings off.
        if (warningSeconds <= 0)
            return null;

        var now = Now;
        lock (_gate)
        {
            foreach (var item in _items)
            {
                // One still parked on go-live has no real time of firing.
                if (IsWaitingForGoLive(item))
                    continue;
                var seconds = (FireTime(item, now) - now).TotalSeconds;
                // Items already due have negative seconds and are passed over. Because the list is
                // kept sorted, the first match is the soonest.
                if (seconds is >= 0 && seconds <= warningSeconds)
                    return new ScheduleWarning(item, ScheduleTitle(item), seconds);
            }
        }
        return null;
    }

    public void RescheduleItem(Guid id, double shift)
    {
        ScheduledMovement item;
        lock (_gate)
        {
            var found = _items.FirstOrDefault(x => x.Id == id);
            if (found is null) return;
            item = found;
        }
        // The item is removed without notifying. Enqueue then re-sorts, arms a fresh timer and
        // raises Changed once. The record keeps its Id through the with-copies.
        Remove(id, notify: false);

        if (item.GoLiveOffset is { } offset)
        {
            var sinceLive = BroadcastStartedAt is { } start ? (Now - start).TotalSeconds : 0.0;
            // An offset can't move behind the time already spent on air. Live for 120 s with
            // offset 100 and shift -50 gives max(120, 50) = 120, which fires at once. Off air the
            // floor is 0.
            item = item with { GoLiveOffset = Math.Max(Math.Max(0, sinceLive), offset + shift) };
        }
        else
        {
            var fire = item.FireAt.AddSeconds(shift);
            var now = Now;
            // A shift into the past clamps to now, so the item fires at once instead of being
            // lost.
            item = item with { FireAt = fire > now ? fire : now };
        }
        Enqueue(item);
    }

    /// <summary>Removes an item before it fires.</summary>
    public void Unschedule(Guid id)
        => Remove(id, notify: true);

    public void Clear()
    {
        lock (_gate)
        {
            foreach (var slot in _slots.Values)
                slot.Timer.Dispose();
            _slots.Clear();
            _items.Clear();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Reloads a saved list, re-arming the actions still waiting to run. A move that
    /// came due while the app was away never fires - it is dropped here and reported
    /// once rather than running late - so a restart cannot move a camera the operator
    /// has moved on from.
    /// </summary>
    public void Restore(IEnumerable<ScheduledMovement> saved)
    {
        var loaded = saved.ToList();
        var now = Now;
        int dropped;

        lock (_gate)
        {
            foreach (var slot in _slots.Values)
                slot.Timer.Dispose();
            _slots.Clear();
            _items.Clear();
            // A move waiting on go-live has no real fire time yet, so
            // never decide it is overdue.
            _items.AddRange(loaded.Where(i => i.GoLiveOffset is not null || i.FireAt > now));
            Sort();
            // With startOnly a timer is only armed, never fired, so an item already due still
            // waits for its tick. A zone cut already inside its settle time has its layout written
            // right here.
            foreach (var item in _items.ToList())
                StartTimer(item);
        }
        // This counts the wall-clock entries the filter left out because they were not later than
        // now.
        dropped = loaded.Count - Items.Count;

        if (dropped > 0)
            _host.TransientMessage(
                dropped == 1
                    ? L10n.Get("1 scheduled item passed while it couldn't run and was removed from the Action Schedule.")
                    : L10n.Get("%lld scheduled items passed while they couldn't run and were removed from the Action Schedule.", dropped),
                RestoreNoticeSeconds);
    }

    /// <summary>
    /// Anchors go-live offsets to the moment the broadcast begins so they fire at their
    /// intended seconds on the air, in order.
    /// </summary>
    public void BroadcastDidStart()
    {
        lock (_gate)
        {
            // The anchor is set before re-arming: StartTimer skips items still waiting on go-live,
            // and FireTime resolves offsets from this value.
            BroadcastStartedAt = Now;
            foreach (var item in _items.Where(i => i.GoLiveOffset is not null).ToList())
                StartTimer(item);
            // Offsets now resolve against a fixed start, so the order is recomputed. Neither this
            // method nor BroadcastDidStop raises Changed.
            Sort();
        }
    }

    /// <summary>
    /// Closes the anchor when the broadcast ends: actions tied to go-live are parked again
    /// until the next broadcast begins.
    /// </summary>
    public void BroadcastDidStop()
    {
        lock (_gate)
        {
            // Cancelling a slot also forgets that its zone layout was written, so the layout is
            // written again after the next go-live.
            BroadcastStartedAt = null;
            foreach (var item in _items.Where(i => i.GoLiveOffset is not null))
                CancelTimer(item.Id);
            Sort();
        }
    }

    // --- Timers -------------------------------------------------------------

    private void Enqueue(ScheduledMovement item)
    {
        lock (_gate)
        {
            _items.Add(item);
            Sort();
            StartTimer(item);
        }
        Changed?.Invoke();
    }

    private void Remove(Guid id, bool notify)
    {
        lock (_gate)
        {
            CancelTimer(id);
            _items.RemoveAll(i => i.Id == id);
        }
        if (notify) Changed?.Invoke();
    }

    private void Sort()
    {
        // Order by the time each item is due; before going live, go-live offsets
        // resolve against the current time.
        var now = Now;
        // OrderBy is stable, so items due at the same instant keep their current order.
        var ordered = _items.OrderBy(i => FireTime(i, now)).ToList();
        _items.Clear();
        _items.AddRange(ordered);
    }

    private void CancelTimer(Guid id)
    {
        if (_slots.Remove(id, out var slot))
            slot.Timer.Dispose();
    }

    /// <summary>
    /// Drives one item's timer. A cut through a zone is prepared for in stages: the
    /// zone's layout is written the zone's settle time ahead of the firing, so every
    /// camera in the zone reaches its preset before anything goes on air. Caller must
    /// hold the gate.
    /// </summary>
    private void StartTimer(ScheduledMovement item)
    {
        // Cancelling first keeps at most one timer per id.
        CancelTimer(item.Id);
        // Nothing to count down to while the item is waiting on a broadcast going live.
        if (IsWaitingForGoLive(item)) return;
        var id = item.Id;
        // The callback captures only the id, so it acts on whatever record carries that id when it
        // runs, such as one replaced by TrimItem or SetPausesAutoSwitcher.
        var slot = new Slot(_timers.Create(() => Step(id)));
        _slots[id] = slot;
        StepLocked(item, slot, startOnly: true);
    }

    private void Step(Guid id)
    {
        ScheduledMovement? item = null;
        bool zonePrepared = false;
        lock (_gate)
        {
            var found = _items.FirstOrDefault(i => i.Id == id);
            // The item was removed or its timer cancelled after the tick was queued.
            if (found is null || !_slots.TryGetValue(id, out var slot))
                return;
            if (StepLocked(found, slot))
            {
                item = found;
                zonePrepared = slot.Prepared;
            }
        }
        // Firing happens after the gate is released, so host calls and Changed handlers don't run
        // while it is held.
        if (item is not null)
            Fire(item, zonePrepared);
    }

    /// <summary>
    /// Either prepares a zone's layout and waits out the rest, re-arms the timer for
    /// the firing, or - when due - removes the item and reports that it should fire.
    /// With <paramref name="startOnly"/> it only starts the timer. Caller must hold the gate.
    /// </summary>
    private bool StepLocked(ScheduledMovement item, Slot slot, bool startOnly = false)
    {
        var now = Now;
        var fire = FireTime(item, now);
        // Example: firing in 10 s with a 3 s settle time arms a 7 s timer. On that tick the layout
        // is written and a 3 s timer is armed for the firing. With less than the settle time left,
        // the layout is written at once.
        if (item.ZoneId is { } zoneId && !slot.Prepared)
        {
            var settle = _host.PresetSettleSeconds(item.SourceId);
            var remaining = (fire - now).TotalSeconds - settle;
            if (remaining > 0)
            {
                slot.Timer.Start(TimeSpan.FromSeconds(remaining), null);
                return false;
            }
            _host.PrepareZoneCut(zoneId, item.SourceId);
            slot.Prepared = true;
        }
        var wait = (fire - now).TotalSeconds;
        // With startOnly an item already due gets a zero-delay timer instead of firing here, so
        // firing always happens from the timer callback.
        if (wait > 0 || startOnly)
        {
            slot.Timer.Start(TimeSpan.FromSeconds(Math.Max(0, wait)), null);
            return false;
        }

        // The item is removed before returning true, so it fires only once.
        if (_slots.Remove(item.Id))
            slot.Timer.Dispose();
        _items.RemoveAll(i => i.Id == item.Id);
        return true;
    }

    private void Fire(ScheduledMovement item, bool zonePrepared)
    {
        // Changed is raised first because the item has already left the list.
        Changed?.Invoke();
        // The source id goes into the marker in upper-case hyphenated form.
        _host.MarkChapter(ScheduleTitle(item, forChapter: true), new Dictionary<string, string>
        {
            ["source"]   = "actionSchedule",
            ["sourceId"] = item.SourceId.ToString("D").ToUpperInvariant(),
        });

        if (item.IsAutoSwitcherResume)
        {
            _host.ResumeAutoSwitcher();
            return;
        }
        if (item.MovementId is null)
        {
            if (item.ZoneId is { } zoneId && !zonePrepared)
            {
                // The layout was not written ahead of the firing; write it now.
                _host.PrepareZoneCut(zoneId, item.SourceId);
            }
            // A cut through a zone waits for its presets to settle; a bare cut does not wait.
            double? presetWait = item.ZoneId is not null
                ? _host.PresetSettleSeconds(item.SourceId) + _host.SettleTimeoutSeconds()
                : null;
            // A null PausesAutoSwitcher means the cut leaves the auto switcher running.
            _host.TakeCamera(
                item.SourceId, presetWait, item.PausesAutoSwitcher ?? false,
                L10n.Get("Scheduled cut to %@", _host.CameraReference(item.SourceId)));
            return;
        }
        var movement = _host.Movement(item.MovementId);
        // A movement no longer found in the library runs nothing, though its chapter is already
        // marked.
        if (movement is null)
            return;
        var action = movement.Trimmed(item.TrimmedSeconds);
        // This is not awaited; RunAction reports a refused run itself.
        _ = RunAction(action, item.SourceId);
    }

    private async Task RunAction(CameraMovement movement, Guid sourceId)
    {
        var result = await _host.RunMovement(movement, sourceId).ConfigureAwait(false);
        if (result.IsRefused)
            _host.TransientMessage(
                $"Scheduled {movement.Name} on {_host.CameraReference(sourceId)} did not run. {result.Reason}",
                RestoreNoticeSeconds);
    }

    public void Dispose()
    {
        // Only the timers stop; the items stay in the list.
        lock (_gate)
        {
            foreach (var slot in _slots.Values)
                slot.Timer.Dispose();
            _slots.Clear();
        }
    }

    /// <summary>One pending item's countdown timer, and whether its zone layout is already written.</summary>
    private sealed class Slot(IAppTimer timer)
    {
        public IAppTimer Timer { get; } = timer;
        /// <summary>
        /// This is read and written only while the gate is held.
        /// </summary>
        public bool Prepared;
    }
}
