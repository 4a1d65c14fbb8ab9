using System.Text; // Encoding / Encoding.UTF8
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Control;

/// <summary>
/// The human-in-the-loop gate. An agent must never drive the switcher while nobody approved it, so every
/// session is approved in PelvaLia first and capped at
/// <see cref="ControlServerOptions.MaxSessionDuration"/> — extending means asking again.
///
/// Actual operation: the operator arms the AutoSwitcher by hand; while that holds, a control request
/// is granted immediately and the agent drives.
/// </summary>
public sealed class ControlSessions : IDisposable
{
    /// <summary>Key-store service for the control-panel access key.</summary>
    public const string PanelKeyService = "com.lumenaproductions.pelvalia.controlpanel";
    /// <summary>Account (value name) of the control-panel access key within <see cref="PanelKeyService"/>.</summary>
    public const string PanelKeyAccount = "panel-key";
    /// <summary>Account (value name) of the Apple Watch access key within <see cref="PanelKeyService"/>.</summary>
    public const string WatchKeyAccount = "watch-key";

    private readonly ControlServerOptions _options;
    private readonly IControlHost _host;
    private readonly IControlSettings _settings;
    private readonly IControlKeyStore _keys;
    private readonly TimeProvider _time;
    private readonly object _gate = new();

    private ControlGrant? _grant;
    private PendingEntry? _pending;
    private ITimer? _expiryTimer;
    /// <summary>
    /// The log is kept newest first and is capped at MaxActionLog by Note.
    /// </summary>
    private readonly List<ControlAuditEntry> _log = [];
    private bool _armed;
    private bool _armedAllowsOnAir;
    private string? _panelKey;
    private string? _watchKey;

    public ControlSessions(
        ControlServerOptions options,
        IControlHost host,
        IControlSettings settings,
        IControlKeyStore keys,
        TimeProvider? time = null)
    {
        _options = options;
        _host = host;
        _settings = settings;
        _keys = keys;
        _time = time ?? TimeProvider.System;
        // Keys are loaded here so PanelGrant and WatchGrant can match from the first call.
        LoadKeys();
    }

    public DateTimeOffset Now => _time.GetUtcNow();
    public ControlServerOptions Options => _options;

    public ControlGrant? Grant { get { lock (_gate) return _grant; } }
    public PendingControlRequest? Pending { get { lock (_gate) return _pending?.Request; } }
    public bool IsArmed { get { lock (_gate) return _armed; } }
    public bool ArmedAllowsOnAir { get { lock (_gate) return _armedAllowsOnAir; } set { lock (_gate) _armedAllowsOnAir = value; _host.ArmedChanged(IsArmed, value); } }
    /// <summary>
    /// An expired grant reads as inactive even before the expiry timer or Authorized clears it.
    /// </summary>
    public bool HasActiveSession { get { lock (_gate) return _grant is not null && !_grant.IsExpired(Now); } }
    /// <summary>
    /// This returns a copy, so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<ControlAuditEntry> ActionLog { get { lock (_gate) return _log.ToArray(); } }

    /// <summary>The control-panel access key, or <c>null</c> when control from the panel is off.</summary>
    public string? PanelKey { get { lock (_gate) return _panelKey; } }

    /// <summary>The Apple Watch access key, or <c>null</c> when the watch has no route in.</summary>
    public string? WatchKey { get { lock (_gate) return _watchKey; } }

    /// <summary>Hardware control is reachable only while a key exists.</summary>
    public bool IsPanelControlEnabled => !string.IsNullOrEmpty(PanelKey);

    public void Note(string text)
    {
        var entry = new ControlAuditEntry(Now, text);
        lock (_gate)
        {
            // Inserting at the front keeps the newest entry first. Trimming the tail drops the
            // oldest: with a cap of 3 and 4 entries, RemoveRange(3, 1) removes one.
            _log.Insert(0, entry);
            if (_log.Count > _options.MaxActionLog) _log.RemoveRange(_options.MaxActionLog, _log.Count - _options.MaxActionLog);
        }
        // The sink and host are called outside the lock, so a slow or re-entrant listener cannot
        // block other callers.
        _options.AuditSink?.Invoke("[Control] " + text);
        _host.AuditAppended(entry);
    }

    // ─── Keys ────────────────────────────────────────────────────────────────────────────────────

    /// <summary>(Re)loads both keys from the store.</summary>
    public void LoadKeys()
    {
        var panel = _keys.Get(PanelKeyService, PanelKeyAccount);
        var watch = _keys.Get(PanelKeyService, WatchKeyAccount);
        // An empty stored value counts as no key, so control stays off and KeysMatch is never
        // reached with it.
        lock (_gate) { _panelKey = string.IsNullOrEmpty(panel) ? null : panel; _watchKey = string.IsNullOrEmpty(watch) ? null : watch; }
    }

    /// <summary>A fresh key — 32 random bytes, base64url with no padding (no characters to mistype in a header).</summary>
    public static string RandomKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>Issues a new control-panel key, replacing the old one.</summary>
    public string RegeneratePanelKey()
    {
        var key = RandomKey();
        // The store is written before the in-memory key. If Set throws, the old key stays in
        // effect here.
        _keys.Set(key, PanelKeyService, PanelKeyAccount);
        lock (_gate) _panelKey = key;
        Note("Control panel key generated");
        return key;
    }

    /// <summary>Turns control from the panel off by deleting its key.</summary>
    public void DisablePanelControl()
    {
        // If Delete throws, the key in memory stays set and control stays on.
        _keys.Delete(PanelKeyService, PanelKeyAccount);
        lock (_gate) _panelKey = null;
        Note("Control panel access turned off");
    }

    /// <summary>Issues a new Apple Watch key; the old one stops working the same instant.</summary>
    public string IssueWatchKey()
    {
        var key = RandomKey();
        _keys.Set(key, PanelKeyService, WatchKeyAccount);
        lock (_gate) _watchKey = key;
        Note("Apple Watch key issued");
        return key;
    }

    /// <summary>Constant-time comparison of a presented key against a stored one (no content-timing leak).</summary>
    public static bool KeysMatch(string? candidate, string? stored)
    {
        // A missing or empty value on either side never matches.
        if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(stored)) return false;
        var a = Encoding.UTF8.GetBytes(candidate);
        var b = Encoding.UTF8.GetBytes(stored);
        // Only the length can end the check early. After that, every byte is visited regardless of
        // where a difference lies.
        if (a.Length != b.Length) return false;
        int diff = 0;
        // OR-ing the XORs keeps any differing bit without branching on it.
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    /// <summary>
    /// The hardware panel's grant, or <c>null</c> when the key does not match or no key exists.
    /// Approval is the key, so it is never asked for.
    /// </summary>
    public ControlGrant? PanelGrant(string? candidate)
    {
        // The key is read once, so the match and the grant's token use the same value.
        var stored = PanelKey;
        if (stored is null || !KeysMatch(candidate, stored)) return null;
        // The grant's token is the stored key itself. It expires at MaxValue, so the panel has no
        // time limit, and its on-air permission comes from settings at each call.
        return new ControlGrant(stored, "Control panel", "Hardware control panel", Now, DateTimeOffset.MaxValue,
                                _settings.PanelAllowsOnAir, null);
    }

    /// <summary>
    /// The Apple Watch's grant, or <c>null</c> on no match — limited to <see cref="WatchMethods"/>.
    /// </summary>
    public ControlGrant? WatchGrant(string? candidate)
    {
        var stored = WatchKey;
        if (stored is null || !KeysMatch(candidate, stored)) return null;
        // The watch's grant always allows on-air, but only for the methods in WatchMethods.
        return new ControlGrant(stored, "Apple Watch", "Apple Watch remote", Now, DateTimeOffset.MaxValue, true, WatchMethods);
    }

    /// <summary>The only methods the watch may call.</summary>
    public static readonly IReadOnlySet<string> WatchMethods = new HashSet<string>
    {
        "autoswitcher",
        "camera_override", "camera_override_clear",
        "scene_activate",
        "overlay_toggle",
        "sports_pack_action",
    };

    /// <summary>Methods that only read state.</summary>
    public static readonly IReadOnlySet<string> ReadOnlyMethods = new HashSet<string>
    {
        "audio_status", "camera_health", "camera_slot_used", "companion_cameras", "companion_policy_get",
        "companion_settings", "disk_space", "movement_armed", "movement_status", "movements",
        "overlay_next_shortcut", "overlays", "ptz_capability", "ptz_capability_pending", "reach_map",
        "recording_status", "scene_can_activate", "scene_next_shortcut", "scenes", "scripture_metrics",
        "scripture_state", "settings_get", "sports_break_status", "sports_replay_status", "sports_review_status",
        "sports_scoreboard_status", "shortcut_owner", "stage_zones", "stream_settings", "ticker_status",
        "virtual_camera_state",
    };

    /// <summary>The grant used for read-only queries.</summary>
    public static ControlGrant ReadOnlyGrant { get; } =
        new ControlGrant("", "Read-only query", "Read-only query", DateTimeOffset.MinValue, DateTimeOffset.MaxValue, false, null);

    /// <summary>Resolves the current session grant against the presented token; an expired grant ends the session.</summary>
    public ControlGrant? Authorized(string? token)
    {
        ControlGrant? grant;
        lock (_gate) grant = _grant;
        // Only the current grant's exact token is accepted. Once a new grant is issued, older
        // tokens fail here.
        if (grant is null || token is null || token != grant.Token) return null;
        // Expiry is enforced on presentation too, so an expired token is refused even between
        // timer ticks.
        if (grant.IsExpired(Now)) { EndSession("the 4-hour limit ran out"); return null; }
        return grant;
    }

    /// <summary>End early, presenting the session's own token (the agent released it).</summary>
    public bool EndWithToken(string? token)
    {
        ControlGrant? grant;
        lock (_gate) grant = _grant;
        // A wrong or missing token leaves the session running.
        if (grant is null || grant.Token != token) return false;
        EndSession("the agent released it");
        return true;
    }

    // ─── Decisions ────────────────────────────────────────────────────────────────────────────────

    /// <summary>The operator approved the queued request in PelvaLia.</summary>
    public void ApprovePending(TimeSpan duration, bool allowOnAir)
    {
        PendingEntry? pending;
        // Taking and clearing the pending request under one lock means only one of approve, deny
        // or timeout resolves it. The others find null and return.
        lock (_gate) { pending = _pending; _pending = null; }
        if (pending is null) return;

        // The approved duration is clamped to the option bounds before it reaches the waiting
        // request.
        var granted = Clamp(duration);
        pending.Source.TrySetResult(new Decision(true, granted, allowOnAir, ""));
        _host.ControlRequestResolved();
    }

    /// <summary>The operator declined, or the request timed out with nobody at the machine.</summary>
    public void DenyPending(string reason = "The operator declined the request")
    {
        PendingEntry? pending;
        lock (_gate) { pending = _pending; _pending = null; }
        if (pending is null) return;

        pending.Source.TrySetResult(new Decision(false, TimeSpan.Zero, false, reason));
        _host.ControlRequestResolved();
    }

    /// <summary>The operator's manual arm.</summary>
    public void SetArmed(bool armed)
    {
        bool changed;
        // ArmedChanged fires on every call, but a log entry is written only on a real transition.
        lock (_gate) { changed = armed != _armed; _armed = armed; }
        _host.ArmedChanged(armed, ArmedAllowsOnAir);
        if (armed)
        {
            if (changed) Note("AI Control armed by the operator — the next control request will be granted");
            return;
        }
        if (changed) Note("AI Control switched off by the operator");
        // Disarming also declines any waiting request and ends the running session.
        EndSessionNow("the operator switched AI Control off");
    }

    /// <summary>The operator ended the session ("End now") — disarms and declines any waiting request too.</summary>
    public void EndSessionNow(string reason = "the operator ended it")
    {
        // Disarming happens first, so a request arriving during teardown waits for the operator
        // instead of being granted at once.
        lock (_gate) _armed = false;
        _host.ArmedChanged(false, ArmedAllowsOnAir);
        DenyPending("The operator ended AI Control.");
        EndSession(reason);
    }

    public void EndSession(string reason)
    {
        lock (_gate)
        {
            // With no grant this returns without logging or notifying, so repeated end calls are
            // harmless.
            if (_grant is null) return;
            _grant = null;
            _expiryTimer?.Dispose();
            _expiryTimer = null;
        }
        Note("Session ended — " + reason);
        _host.SessionChanged(null);
    }

    // ─── Grants ──────────────────────────────────────────────────────────────────────────────────

    private TimeSpan Clamp(TimeSpan d)
    {
        // A request below MinSessionDuration is raised to it, and one above MaxSessionDuration is
        // lowered to it.
        if (d < _options.MinSessionDuration) d = _options.MinSessionDuration;
        if (d > _options.MaxSessionDuration) d = _options.MaxSessionDuration;
        return d;
    }

    private ControlGrant IssueGrant(string client, string reason, TimeSpan duration, bool allowOnAir)
    {
        var d = Clamp(duration);
        var now = Now;
        // Every grant gets a fresh token, which immediately invalidates the previous session's
        // token in Authorized.
        var grant = new ControlGrant(FreshToken(), client, reason, now, now + d, allowOnAir, null);
        lock (_gate)
        {
            _grant = grant;
            // Any earlier timer is disposed so only one poller runs.
            _expiryTimer?.Dispose();
            // The timer polls every ExpiryCheckInterval rather than firing once at expiry. It
            // re-reads the grant and ends it only if it is expired, so an end may lag by up to one
            // interval unless Authorized sees it first.
            _expiryTimer = _time.CreateTimer(_ =>
            {
                ControlGrant? current;
                lock (_gate) current = _grant;
                if (current is not null && current.IsExpired(Now)) EndSession("the 4-hour limit ran out");
            }, state: null, dueTime: _options.ExpiryCheckInterval, period: _options.ExpiryCheckInterval);
        }
        // The minutes shown are truncated: a clamped duration of 90 min 40 s logs as 90.
        Note($"Session approved for {client} — {(int)(d.TotalSeconds / 60)} min, on-air {(allowOnAir ? "allowed" : "blocked")}");
        _host.SessionChanged(grant);
        return grant;
    }

    /// <summary>32 bytes of cryptographic randomness, hex-encoded — this is what gates every call that matters.</summary>
    private static string FreshToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>ISO-8601 UTC, to the whole second.</summary>
    public static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    // ─── Tool-call surface ───────────────────────────────────────────────────────────────────────

    /// <summary>Asks for a session and suspends until the operator answers or the request times out.</summary>
    public async Task<ControlResult> RequestControlAsync(string client, string reason, double requestedSeconds, CancellationToken ct = default)
    {
        // The value is only capped here. Values below the minimum, including negative ones, are
        // raised later by Clamp in IssueGrant.
        var grantable = TimeSpan.FromSeconds(Math.Min(requestedSeconds, _options.MaxSessionDuration.TotalSeconds));
        bool wouldGrant;
        bool allowOnAir;
        PendingEntry pending;
        ControlGrant? armedGrant = null;

        lock (_gate)
        {
            // An expired grant does not block a new request.
            if (_grant is { } current && !current.IsExpired(Now))
                return ControlResult.Fail("already_active", $"A control session for {current.Client} is already running with {(int)(current.Remaining(Now).TotalSeconds / 60)} minutes left.");
            if (_pending is not null)
                return ControlResult.Fail("already_pending", "Another control request is already waiting for the operator.");

            wouldGrant = _armed;
            allowOnAir = _armedAllowsOnAir;
            pending = new PendingEntry { Request = new PendingControlRequest(client, reason, grantable, Now) };
            // On the armed path nothing is queued, so no prompt is shown to the operator. The grant is
            // taken under the same lock, so a concurrent request sees it and a disarm ends it.
            if (!wouldGrant) _pending = pending;
            else
            {
                var now = Now;
                armedGrant = new ControlGrant(FreshToken(), client, reason, now, now + Clamp(grantable), allowOnAir, null);
                _grant = armedGrant;
                _expiryTimer?.Dispose();
                _expiryTimer = _time.CreateTimer(_ =>
                {
                    ControlGrant? current;
                    lock (_gate) current = _grant;
                    if (current is not null && current.IsExpired(Now)) EndSession("the 4-hour limit ran out");
                }, state: null, dueTime: _options.ExpiryCheckInterval, period: _options.ExpiryCheckInterval);
            }
        }

        Note($"Control requested by {client} — {reason}");

        if (wouldGrant)
        {
            // The armed path uses the requested duration and the armed on-air flag, and leaves the
            // armed state as it is.
            var d = armedGrant!.ExpiresAt - armedGrant.GrantedAt;
            Note($"Session approved for {client} — {(int)(d.TotalSeconds / 60)} min, on-air {(allowOnAir ? "allowed" : "blocked")}");
            _host.SessionChanged(armedGrant);
            return GrantResult(armedGrant, "AI Control was already armed in the AutoSwitcher menu");
        }

        _host.ControlRequestArrived(pending.Request);

        // The delay is linked to the caller's token. Caller cancellation completes it early and is
        // handled exactly like a timeout.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The delay runs on the injected TimeProvider, so a fake clock drives the approval timeout
        // as well.
        Task timeout = Task.Delay(_options.ApprovalTimeout, _time, timeoutCts.Token);
        if (await Task.WhenAny(pending.Source.Task, timeout).ConfigureAwait(false) != pending.Source.Task)
        {
            bool expired;
            // The request is cleared only if it is still this one. If approve or deny already took
            // it, their decision stands and the await below receives it.
            lock (_gate) { expired = ReferenceEquals(_pending, pending); if (expired) _pending = null; }
            if (expired)
            {
                Note($"Control request from {client} timed out with no operator response");
                // TrySetResult ignores a result that arrives after the operator's answer.
                pending.Source.TrySetResult(new Decision(false, TimeSpan.Zero, false, $"Nobody answered the request in PelvaLia within {(int)_options.ApprovalTimeout.TotalSeconds}s."));
                _host.ControlRequestResolved();
            }
        }
        else
        {
            timeoutCts.Cancel(); // operator answered; stop the timer
        }

        // This completes from the operator's decision or from the timeout branch above, whichever
        // resolved the request.
        var decision = await pending.Source.Task.ConfigureAwait(false);
        if (!decision.Approved) return ControlResult.Fail("denied", decision.Reason);

        // Clamp runs again inside IssueGrant, which is harmless because the duration was already
        // clamped at approval.
        var granted = IssueGrant(client, reason, decision.Duration, decision.AllowOnAir);
        return GrantResult(granted, null);
    }

    private ControlResult GrantResult(ControlGrant grant, string? grantedVia)
    {
        // secondsRemaining is measured at response time and truncated to whole seconds.
        var fields = new List<(string, object?)>
        {
            ("token", grant.Token),
            ("expiresAt", Iso(grant.ExpiresAt)),
            ("secondsRemaining", (int)grant.Remaining(Now).TotalSeconds),
            ("allowsOnAir", grant.AllowsOnAir),
        };
        // grantedVia is present only when the request was granted because the operator had armed
        // control.
        if (grantedVia is not null) fields.Add(("grantedVia", grantedVia));
        fields.Add(("note", "The operator can end this session at any time from PelvaLia."));
        return ControlResult.Ok(fields.ToArray());
    }

    // ─── State queries ────────────────────────────────────────────────────────────────────────────

    public JsonObject SessionPayload()
    {
        ControlGrant? grant;
        bool armed;
        // Grant and armed state are read under one lock so the payload describes a single moment.
        lock (_gate) { grant = _grant; armed = _armed; }

        var body = new JsonObject();
        if (grant is null || grant.IsExpired(Now))
        {
            body["active"] = false;
            body["armed"] = armed;
            body["maxSessionSeconds"] = (int)_options.MaxSessionDuration.TotalSeconds;
            return body;
        }

        body["active"] = true;
        body["armed"] = armed;
        body["client"] = grant.Client;
        body["reason"] = grant.Reason;
        body["grantedAt"] = Iso(grant.GrantedAt);
        body["expiresAt"] = Iso(grant.ExpiresAt);
        body["secondsRemaining"] = (int)grant.Remaining(Now).TotalSeconds;
        body["allowsOnAir"] = grant.AllowsOnAir;
        var actions = new JsonArray();
        // The recent actions are the newest entries of the whole log, not only those from this
        // session.
        foreach (var e in ActionLog.Take(_options.RecentActionsInSession)) actions.Add(new JsonObject { ["at"] = Iso(e.At), ["text"] = e.Text });
        body["recentActions"] = actions;
        return body;
    }

    public void Dispose()
    {
        lock (_gate) { _expiryTimer?.Dispose(); _expiryTimer = null; }
    }

    private sealed class PendingEntry
    {
        public required PendingControlRequest Request { get; init; }
        /// <summary>
        /// Continuations run asynchronously, so TrySetResult in ApprovePending or DenyPending never
        /// runs the waiting request's grant issuing inline on the operator's thread.
        /// </summary>
        public TaskCompletionSource<Decision> Source { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public readonly record struct Decision(bool Approved, TimeSpan Duration, bool AllowOnAir, string Reason);
}
