using PelvaLia.Core.Localization;
namespace PelvaLia.Core.Control;

/// <summary>
/// Mirrors the state <see cref="ControlSessions"/> reports through <see cref="IControlHost"/> so the
/// surfaces can ask about it; an inner <see cref="IControlHost"/> is chained so it keeps its own state too.
/// The monitor answers nothing and changes nothing about the session — it only remembers enough to be asked about.
/// </summary>
public sealed class ControlSessionMonitor : IControlHost
{
    /// <summary>
    /// Updates may arrive concurrently and on any thread, so every read/write of the mirrored state
    /// goes through this lock.
    /// </summary>
    private readonly object _gate = new();
    private PendingControlRequest? _pending;
    private ControlGrant? _grant;
    private ControlAuditEntry? _lastAction;
    private bool _armed;
    private bool _armedOnAir;
    private IControlHost? _inner;

    /// <summary>Session duration choices, in minutes.</summary>
    public const double MinMinutes = 5d;
    /// <summary>
    /// The range of 5 to 240 minutes in steps of 5 gives 48 choices, and the default of 60 falls on
    /// a step.
    /// </summary>
    public const double MaxMinutes = 240d;
    public const double StepMinutes = 5d;
    public const double DefaultMinutes = 60d;

    /// <summary>
    /// BoundHost starts empty rather than null, so it can be read before the first
    /// ListeningChanged.
    /// </summary>
    public ControlSessionMonitor(IControlHost? inner = null) { _inner = inner; BoundHost = ""; }

    /// <summary>Fires after every state change. May arrive on an arbitrary thread — callers marshal.</summary>
    public event Action? Changed;

    public PendingControlRequest? Pending { get { lock (_gate) return _pending; } }
    public ControlGrant? Grant { get { lock (_gate) return _grant; } }
    public ControlAuditEntry? LastAction { get { lock (_gate) return _lastAction; } }
    public bool IsArmed { get { lock (_gate) return _armed; } }
    public bool ArmedAllowsOnAir { get { lock (_gate) return _armedOnAir; } }
    public bool IsListening { get; private set; }
    public string? ListenError { get; private set; }
    public int Port { get; private set; }
    public string BoundHost { get; private set; }

    /// <summary>True while a granted, unexpired session exists.</summary>
    public bool HasActiveSession(DateTimeOffset now) { var g = Grant; return g is not null && !g.IsExpired(now); }

    /// <summary>
    /// Each handler updates the mirror under the lock, then forwards to the inner host and raises
    /// Changed outside it. Neither can then deadlock by reading these properties back, and Changed
    /// subscribers always see the new state.
    /// </summary>
    public void ControlRequestArrived(PendingControlRequest request)
    { lock (_gate) _pending = request; _inner?.ControlRequestArrived(request); Changed?.Invoke(); }

    /// <summary>
    /// This clears whatever request is mirrored, because the resolve carries no identity to match
    /// against.
    /// </summary>
    public void ControlRequestResolved()
    { lock (_gate) _pending = null; _inner?.ControlRequestResolved(); Changed?.Invoke(); }

    public void SessionChanged(ControlGrant? grant)
    { lock (_gate) _grant = grant; _inner?.SessionChanged(grant); Changed?.Invoke(); }

    /// <summary>
    /// Both flags change under one lock, so a reader never sees a new armed state paired with an
    /// old on-air flag.
    /// </summary>
    public void ArmedChanged(bool armed, bool allowsOnAir)
    { lock (_gate) { _armed = armed; _armedOnAir = allowsOnAir; } _inner?.ArmedChanged(armed, allowsOnAir); Changed?.Invoke(); }

    public void AuditAppended(ControlAuditEntry entry)
    { lock (_gate) _lastAction = entry; _inner?.AuditAppended(entry); Changed?.Invoke(); }

    public void ListeningChanged(bool listening, string boundHost, int port, string? error)
    {
        IsListening = listening;
        BoundHost = boundHost;
        Port = port;
        ListenError = error;
        _inner?.ListeningChanged(listening, boundHost, port, error);
        Changed?.Invoke();
    }

    // ─── Strings the surfaces show ──────────────────────────────────────────────────────────────

    /// <summary>Title of the request prompt.</summary>
    public static string AskingTitle(string client) => L10n.Get("%@ is asking to control PelvaLia", client);

    /// <summary>The plain-language consequence. Kept beside the title so wording never drifts apart.</summary>
    public static string AskingBody => L10n.Get("It will be able to cut cameras, drive PTZ, and steer the AutoSwitcher. You can end the session at any time.");

    /// <summary>The chip for a duration request — "For 1h", "For 30 min".</summary>
    public static string DurationLabel(double minutes)
    {
        // The minutes are rounded first: 29.6 gives "For 30 min", 90 gives "For 1h 30m" and 120
        // gives "For 2h". Math.Round rounds halves to even, so 30.5 gives 30.
        int total = (int)Math.Round(minutes);
        if (total < 60) return L10n.Get("For %@", L10n.Get("%lld min", (long)total));
        int h = total / 60, m = total % 60;
        var span = m == 0 ? L10n.Get("%lldh", (long)h) : L10n.Get("%lldh %lldm", (long)h, (long)m);
        return L10n.Get("For %@", span);
    }

    /// <summary>Countdown for an open session — "42:10 left" under an hour, then "1h 42m left".</summary>
    public static string RemainingText(ControlGrant grant, DateTimeOffset now)
    {
        // Fractional seconds are truncated, and a past expiry clamps to zero, which shows "0:00
        // left". For example, 2530 s reads "42:10 left" and 6130 s reads "1h 42m left", with the
        // seconds dropped.
        int s = Math.Max(0, (int)(grant.ExpiresAt - now).TotalSeconds);
        int h = s / 3600, m = (s % 3600) / 60, sec = s % 60;
        return h > 0 ? L10n.Get("%dh %02dm left", h, m) : L10n.Get("%d:%02d left", m, sec);
    }

    /// <summary>The last action's text for the chip hover, falling back to the client name.</summary>
    public string ChipDetail => LastAction?.Text ?? Grant?.Client ?? "";

    /// <summary>Title of the prompt shown when a Word On Top device wants its content on the program.</summary>
    public static string WordOnTopTitle(string label) => L10n.Get("Allow %@ to put content on the program?", label);

    /// <summary>The plain-language consequence for the Word On Top prompt — kept with its title.</summary>
    public static string WordOnTopBody => L10n.Get("A Word On Top device connected. Its scripture, text, pictures and video stay off the program until you allow it. PelvaLia remembers your answer.");
}
