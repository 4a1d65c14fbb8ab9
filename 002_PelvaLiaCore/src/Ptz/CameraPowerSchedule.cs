using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.Ptz;

/// <summary>Examines the calendar and returns which cameras are due, and what to do.
/// Pass in the last time examined and now rather than keeping them here: one table serves the
/// editor's preview and the schedule's clock, and the tests never touch either.</summary>
public static class CameraPowerCalendar
{
    /// <summary>The latest moment this rule fell due at or before <paramref name="now"/> —
    /// <c>now</c> when it is due now. Searched back a week, the calendar's whole span.</summary>
    public static DateTime LastOccurrence(CameraPowerRule rule, DateTime now)
    {
        // Eight days, not seven: when today is the rule's weekday but its minute is still ahead,
        // day 7 gives last week's time. At Sunday 08:00, a Sunday 08:30 rule returns the previous
        // Sunday 08:30.
        for (int day = 0; day <= 7; day++)
        {
            DateTime date = now.Date.AddDays(-day);
            // DayOfWeek counts Sunday as 0, so Weekday runs 1 (Sunday) to 7 (Saturday), matching
            // DefaultRules.
            if ((int)date.DayOfWeek + 1 != rule.Weekday) continue;
            DateTime at = date.AddMinutes(rule.MinuteOfDay);
            if (at <= now) return at;
        }
        // Reached only when no day in the search matched.
        return now.Date.AddDays(-7).AddMinutes(rule.MinuteOfDay);
    }

    public static DateTime NextOccurrence(CameraPowerRule rule, DateTime now)
    {
        // Strictly after now, so a rule due this very minute reports next week. At Sunday 09:00, a
        // Sunday 08:30 rule returns next Sunday 08:30.
        for (int day = 0; day <= 7; day++)
        {
            DateTime date = now.Date.AddDays(day);
            if ((int)date.DayOfWeek + 1 != rule.Weekday) continue;
            DateTime at = date.AddMinutes(rule.MinuteOfDay);
            if (at > now) return at;
        }
        return now.Date.AddDays(7).AddMinutes(rule.MinuteOfDay);
    }

    /// <summary>The cameras due between the last examination and now, and what is required of
    /// them. When rules overlap, the most recent one that fell due decides; on a tie the rule
    /// listed first stands.</summary>
    public static (IReadOnlyList<Guid> Wake, IReadOnlyList<Guid> Sleep) Due(
        IEnumerable<CameraPowerRule> rules, IReadOnlyList<Guid> allCameras,
        DateTime lastChecked, DateTime now)
    {
        var verdict = new Dictionary<Guid, (DateTime At, bool Wakes)>();
        foreach (var rule in rules.Where(r => r.IsEnabled))
        {
            DateTime at = LastOccurrence(rule, now);
            // The window is (lastChecked, now]. Only the latest occurrence counts, so after an
            // absence longer than a week each rule acts once, not once per missed week.
            if (at <= lastChecked || at > now) continue;        // already examined, or in the future
            // Null CameraIds means every camera in allCameras.
            foreach (Guid camera in rule.CameraIds ?? allCameras)
                if (!verdict.TryGetValue(camera, out var held) || held.At < at)
                    verdict[camera] = (at, rule.Wakes);
        }
        // Each camera lands in exactly one of the two lists.
        return (verdict.Where(p => p.Value.Wakes).Select(p => p.Key).ToList(),
                verdict.Where(p => !p.Value.Wakes).Select(p => p.Key).ToList());
    }
}

/// <summary>Wakes and sleeps the cameras at scheduled times, ahead of a scheduled broadcast and
/// after one ends. The rules are kept in a file of their own and examined on every tick.</summary>
public sealed class CameraPowerSchedule
{
    private readonly string _file;
    private readonly Func<DateTime> _now;
    private readonly Func<string, ObsbotOscClient> _clientFactory;
    private readonly Dictionary<string, ObsbotOscClient> _ownClients = new();

    /// <summary>Cameras whose sleep came due while recording or broadcasting; they are put to
    /// sleep once both have stopped.</summary>
    private readonly HashSet<Guid> _heldSleep = new();

    private ICameraPowerHost _host;
    /// <summary>The host waiting for the calendar file to become readable; it is read again on the next tick.</summary>
    private ICameraPowerHost _unreadHost;
    private DateTime _lastCheckedAt;
    /// <summary>The scheduled start the cameras were last woken for, so the wake ahead of one
    /// broadcast is sent only once. Saved, so a restart inside the lead does not repeat it.</summary>
    private DateTimeOffset? _wokeForBroadcastAt;
    private bool _wasBroadcasting;
    private bool _wasRecording;
    /// <summary>The last saved minute of <see cref="_lastCheckedAt"/>, so the file is written no
    /// more than once a minute while nothing else changes.</summary>
    private DateTime _lastSavedMinute;

    public IReadOnlyList<CameraPowerRule> Rules { get; private set; } = [];
    public IReadOnlyList<RememberedObsbot> Cameras { get; private set; } = [];
    public bool WakesBeforeBroadcast { get; private set; } = true;
    public double WakeLeadMinutes { get; private set; } = 30;
    public bool SleepsAfterBroadcast { get; private set; } = true;
    /// <summary>The cameras whose sleep is held until recording and broadcasting stop.</summary>
    public IReadOnlyCollection<Guid> HeldSleep => _heldSleep;
    /// <summary>The last thing the schedule did, for the window to show. Empty until it has done one.</summary>
    public string LastResult { get; private set; }

    /// <summary>Raised when the rules, the cameras, the settings or the last result changed.</summary>
    public event Action Changed;

    public CameraPowerSchedule(string file, Func<DateTime> now = null, Func<string, ObsbotOscClient> clientFactory = null)
    {
        _file = file;
        _now = now ?? (() => DateTime.Now);
        _clientFactory = clientFactory ?? (host => new ObsbotOscClient(host));
    }

    public void Start(ICameraPowerHost host)
    {
        _host = host;
        _unreadHost = null;
        Stored stored = null;
        try { if (File.Exists(_file)) stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file), Json); }
        catch (JsonException)
        { stored = null; }     // a damaged calendar is started afresh
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _host = null; _unreadHost = host; return; }     // read again on the next tick
        if (stored is not null)
        {
            Rules = stored.Rules;
            Cameras = stored.Cameras;
            // Compared with _now in local time; Save writes it with the local offset.
            _lastCheckedAt = stored.LastCheckedAt.LocalDateTime;
            WakesBeforeBroadcast = stored.WakesBeforeBroadcast ?? true;   // absent from a
            WakeLeadMinutes = stored.WakeLeadMinutes ?? 30;               // file that predates them
            SleepsAfterBroadcast = stored.SleepsAfterBroadcast ?? true;
            _wokeForBroadcastAt = stored.WokeForBroadcastAt;
        }
        else
        {
            Rules = DefaultRules();
            // A fresh calendar starts from now, so default times already past this week are not
            // applied at once.
            _lastCheckedAt = _now();
            Save();
        }
        // Taken before the first Evaluate, so a broadcast already running at start is not seen as
        // a change and fires no stop on the first tick.
        _wasBroadcasting = host.IsBroadcasting;
        _wasRecording = host.IsRecording;
        // Rules that fell due since the last check are applied now rather than a week later.
        Evaluate();
    }

    /// <summary>Called periodically: notices when broadcasting or recording stops, applies the
    /// rules that fell due and wakes the cameras ahead of a scheduled broadcast.</summary>
    public void Tick()
    {
        if (_unreadHost is { } waiting) { Start(waiting); return; }
        if (_host is not { } host) return;
        bool broadcasting = host.IsBroadcasting;
        bool recording = host.IsRecording;
        if (broadcasting != _wasBroadcasting || recording != _wasRecording)
        {
            // Only a broadcast stop sleeps the cameras; a recording stop only releases held
            // sleeps.
            bool broadcastStopped = _wasBroadcasting && !broadcasting;
            _wasBroadcasting = broadcasting;
            _wasRecording = recording;
            // Before LiveStateChanged: if recording still runs, this sleep is held and is then
            // released with the others once recording stops.
            if (broadcastStopped) BroadcastDidStop();
            LiveStateChanged();
        }
        // Evaluate runs before CheckBroadcastWake, so a broadcast wake on the same tick comes last
        // and clears any held sleep for those cameras.
        Evaluate();
        CheckBroadcastWake();
    }

    public void SetWakesBeforeBroadcast(bool on)
    {
        WakesBeforeBroadcast = on;
        Save();
        CheckBroadcastWake();       // switching it on part way through the lead is a wake-up
        Changed?.Invoke();
    }

    public void SetWakeLeadMinutes(double minutes)
    {
        WakeLeadMinutes = Math.Max(0, minutes);
        Save();
        CheckBroadcastWake();       // a longer lead may already have begun
        Changed?.Invoke();
    }

    /// <summary>The cameras put to sleep after a broadcast ends.</summary>
    public void SetSleepsAfterBroadcast(bool on)
    {
        SleepsAfterBroadcast = on;
        Save();
        Changed?.Invoke();
    }

    /// <summary>The moment the cameras are due to be woken because a broadcast is about to begin.
    /// Null unless that feature is on, a start is scheduled and still ahead, and the cameras have
    /// not already been woken for it.</summary>
    public DateTime? BroadcastWakeAt
        => WakesBeforeBroadcast && _host?.ScheduledStart is { } at && at.LocalDateTime > _now()
           && _wokeForBroadcastAt != at
               ? at.LocalDateTime.AddMinutes(-WakeLeadMinutes)
               : null;

    private void CheckBroadcastWake()
    {
        if (_host is not { IsMirror: false } host || BroadcastWakeAt is not { } wakeFrom
            || host.ScheduledStart is not { } scheduled) return;
        if (wakeFrom > _now()) return;
        // Recorded and saved before sending, so the wake for this start is sent once even across
        // restarts, and even if sending throws.
        _wokeForBroadcastAt = scheduled;
        Save();
        RememberVisibleObsbots();
        // Every remembered camera is woken, whatever the rules target. With a start at 10:00 and a
        // 30-minute lead, the first tick from 09:30 sends it.
        Apply(true, Cameras.Select(c => c.Id).ToList());
    }

    /// <summary>A broadcast just stopped: every known camera is put to sleep, if that setting is on.</summary>
    public void BroadcastDidStop()
    {
        if (!SleepsAfterBroadcast || _host is not { IsMirror: false }) return;
        RememberVisibleObsbots();
        Apply(false, Cameras.Select(c => c.Id).ToList());
    }

    /// <summary>Recording or broadcasting changed. Once neither is running, the sleeps that were
    /// held while live are sent.</summary>
    public void LiveStateChanged()
    {
        if (_host is not { } host || host.IsBroadcasting || host.IsRecording || _heldSleep.Count == 0) return;
        var held = _heldSleep.ToList();
        _heldSleep.Clear();
        foreach (var id in held) Send(false, id);
        LastResult = L10n.Get("Slept %lld camera(s) after going off air · %@", (long)held.Count, Time());
        Changed?.Invoke();
    }

    public void Add(bool wakes)
    {
        DateTime now = _now();
        // Adding at Tuesday 14:05:40 gives Weekday 3, MinuteOfDay 845; Edited marks that minute
        // examined, so the rule first acts next Tuesday at 14:05.
        Rules = [.. Rules, new CameraPowerRule
        {
            Weekday = (int)now.DayOfWeek + 1,
            MinuteOfDay = now.Hour * 60 + now.Minute,
            Wakes = wakes,
        }];
        Edited();
    }

    /// <summary>Replaces the rule with the same <see cref="CameraPowerRule.Id"/>.</summary>
    public void Update(CameraPowerRule rule)
    {
        int at = Rules.ToList().FindIndex(r => r.Id == rule.Id);
        if (at < 0 || Rules[at].Equals(rule)) return;   // not one of them, or nothing changed
        var edited = Rules.ToList();
        edited[at] = rule;
        Rules = edited;
        Edited();
    }

    public void Remove(Guid id)
    {
        Rules = Rules.Where(r => r.Id != id).ToList();
        Edited();
    }

    public void Forget(Guid cameraId)
    {
        // Rules naming this camera keep its id; Send reaches it only through a live client from
        // the host.
        Cameras = Cameras.Where(c => c.Id != cameraId).ToList();
        Save();
        Changed?.Invoke();
    }

    private void Edited()
    {
        // This also skips any other rule that fell due since the last tick; it next acts a week
        // later.
        _lastCheckedAt = _now();    // an edited rule whose time has already passed is not applied now
        Save();
        Changed?.Invoke();
    }

    /// <summary>Adds or updates the cameras the host can see now, so they can be reached later.</summary>
    public void RememberVisibleObsbots()
    {
        if (_host is null) return;
        var known = Cameras.ToList();
        foreach (var seen in _host.VisibleObsbots())
        {
            if (seen.Host.Length == 0) continue;            // nothing to address it by
            int at = known.FindIndex(c => c.Id == seen.Id);
            if (at >= 0) known[at] = seen; else known.Add(seen);
        }
        if (known.SequenceEqual(Cameras)) return;       // nothing new learned
        Cameras = known;
        Save();
        Changed?.Invoke();
    }

    public string CameraName(Guid id)
        => Cameras.FirstOrDefault(c => c.Id == id)?.Name ?? L10n.Get("Missing camera", []);

    public void RunNow(CameraPowerRule rule)
    {
        RememberVisibleObsbots();
        Apply(rule.Wakes, Targets(rule));
    }

    private IReadOnlyList<Guid> Targets(CameraPowerRule rule)
        => rule.CameraIds ?? Cameras.Select(c => c.Id).ToList();

    private void Evaluate()
    {
        if (_host is not { IsMirror: false } host) return;     // a mirror does not wake or sleep cameras
        DateTime now = _now();
        // The camera list is taken before RememberVisibleObsbots below, so rules for all cameras
        // reach only those already remembered.
        var (wake, sleep) = CameraPowerCalendar.Due(Rules, Cameras.Select(c => c.Id).ToList(), _lastCheckedAt, now);
        if (wake.Count > 0 || sleep.Count > 0) RememberVisibleObsbots();
        // Marked examined and saved before sending, so a due rule is not sent again on the next
        // tick or after a restart, even if sending throws.
        _lastCheckedAt = now;
        // Saved when something is due or the minute has changed, not on every tick.
        DateTime notedAt = new(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, now.Kind);
        if (wake.Count > 0 || sleep.Count > 0 || notedAt != _lastSavedMinute) Save();
        // Wake goes first; Due never puts a camera in both lists.
        if (wake.Count > 0) Apply(true, wake);
        if (sleep.Count > 0) Apply(false, sleep);
    }

    private void Apply(bool wakes, IReadOnlyList<Guid> ids)
    {
        // An empty list changes nothing and raises no Changed.
        if (_host is not { } host || ids.Count == 0) return;
        string time = Time();
        if (wakes)
        {
            // A wake cancels a held sleep, so a camera woken while live is not slept when going
            // off air.
            _heldSleep.ExceptWith(ids);
            foreach (Guid id in ids) Send(true, id);
            LastResult = L10n.Get("Woke %lld camera(s) · %@", (long)ids.Count, time);
        }
        else if (host.IsBroadcasting || host.IsRecording)
        {
            // No camera is put to sleep while live; the sleep is sent from LiveStateChanged.
            _heldSleep.UnionWith(ids);
            LastResult = L10n.Get("Sleep held until recording and broadcasting stop · %@", time);
        }
        else
        {
            foreach (Guid id in ids) Send(false, id);
            LastResult = L10n.Get("Slept %lld camera(s) · %@", (long)ids.Count, time);
        }
        Changed?.Invoke();
    }

    /// <summary>Sends wake or sleep through the host's live client for the camera, or else through
    /// a client of its own at the camera's remembered address.</summary>
    private void Send(bool awake, Guid id)
    {
        // The host's live client comes first; own clients are cached by address, so a camera seen
        // at a new address gets a new client.
        ObsbotOscClient client = _host?.LiveClient(id);
        if (client is null)
        {
            string host = Cameras.FirstOrDefault(c => c.Id == id)?.Host;
            // A camera with no remembered address is skipped; it is still counted in LastResult.
            if (host is not { Length: > 0 }) return;
            if (!_ownClients.TryGetValue(host, out var stored))
                _ownClients[host] = stored = _clientFactory(host);
            client = stored;
        }
        client.Connect();
        client.Send(ObsbotOsc.WakeSleep(awake));
    }

    /// <summary>
    /// "t" is the current culture's short time pattern.
    /// </summary>
    private string Time() => _now().ToString("t", CultureInfo.CurrentCulture);

    /// <summary>The next occurrence across rules that will fall due, so the window can say when
    /// the next sleep or wake is.</summary>
    public (DateTime At, CameraPowerRule Rule)? NextDue
    {
        get
        {
            DateTime now = _now();
            // OrderBy is stable, so on equal times the rule listed first is returned. The cast to
            // nullable makes no enabled rules give null rather than a default tuple.
            return Rules.Where(r => r.IsEnabled)
                        .Select(r => (At: CameraPowerCalendar.NextOccurrence(r, now), Rule: r))
                        .OrderBy(x => x.At)
                        .Cast<(DateTime, CameraPowerRule)?>()
                        .FirstOrDefault();
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private void Save()
    {
        if (_unreadHost is not null) return;    // the calendar on disk has not been read yet
        // Taken from _lastCheckedAt rather than now, so saves made by settings also count toward
        // the once-a-minute limit.
        _lastSavedMinute = new DateTime(_lastCheckedAt.Year, _lastCheckedAt.Month, _lastCheckedAt.Day,
                                        _lastCheckedAt.Hour, _lastCheckedAt.Minute, 0, _lastCheckedAt.Kind);
        var stored = new Stored
        {
            Rules = Rules.ToList(),
            Cameras = Cameras.ToList(),
            LastCheckedAt = new DateTimeOffset(_lastCheckedAt),
            WakesBeforeBroadcast = WakesBeforeBroadcast,
            WakeLeadMinutes = WakeLeadMinutes,
            SleepsAfterBroadcast = SleepsAfterBroadcast,
            WokeForBroadcastAt = _wokeForBroadcastAt,
        };
        // A failed save is ignored; the schedule keeps its state in memory and the next save tries
        // again.
        try
        {
            // _file must have a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Written to a side file and moved over, so an interrupted write leaves the previous
            // calendar whole.
            string tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored, Json));
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static IReadOnlyList<CameraPowerRule> DefaultRules() =>
    [
        // Wake on Sunday at 08:30, sleep at 14:30.
        new CameraPowerRule { Weekday = 1, MinuteOfDay = 8 * 60 + 30,  Wakes = true },
        new CameraPowerRule { Weekday = 1, MinuteOfDay = 14 * 60 + 30, Wakes = false },
    ];

    /// <summary>What the schedule keeps in its own file.</summary>
    private sealed class Stored
    {
        /// <summary>
        /// A file without this field reads as the earliest DateTimeOffset, so every enabled rule's
        /// last time counts as due at start.
        /// </summary>
        [JsonPropertyName("lastCheckedAt")] public DateTimeOffset LastCheckedAt { get; set; }
        [JsonPropertyName("rules")] public List<CameraPowerRule> Rules { get; set; } = new();
        [JsonPropertyName("cameras")] public List<RememberedObsbot> Cameras { get; set; } = new();
        // Absent from files written before these settings existed.
        [JsonPropertyName("wakesBeforeBroadcast")] public bool? WakesBeforeBroadcast { get; set; }
        [JsonPropertyName("wakeLeadMinutes")] public double? WakeLeadMinutes { get; set; }
        [JsonPropertyName("sleepsAfterBroadcast")] public bool? SleepsAfterBroadcast { get; set; }
        [JsonPropertyName("wokeForBroadcastAt")] public DateTimeOffset? WokeForBroadcastAt { get; set; }
    }
}
