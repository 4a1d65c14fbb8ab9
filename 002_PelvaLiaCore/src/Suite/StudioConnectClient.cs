/*
 * Finds Word On Top servers over mDNS, dials one (over TLS with the pairing secret where the
 * policy picks TLS), exchanges suite messages with it, and holds content back until the operator
 * approves the device. Browse callbacks feed HandleBrowseResults, which calls Connect, which
 * starts DialAsync; on success DialAsync sends hello, starts the heartbeat and status timers, then
 * runs the link's receive loop into HandleMessage until the link ends. Shared state, meaning the
 * approved list, the two browse tables, the current link and the connection id, is guarded by
 * _gate. A fresh Guid per dial lets a superseded dial see that it is stale and leave the newer
 * connection alone. The pairing fields gather the operator's code, the host's offer and the host's
 * challenge; AnswerChallengeIfReady replies once enough has arrived, and an acceptance saves the
 * pairing, approves the device and reconnects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Net;
using PelvaLia.Core.Scripture;

namespace PelvaLia.Core.Suite;

/// <summary>
/// PelvaLia's side of the WordOnTop suite link. It connects to Word
/// On Top's server, announces the PelvaLia
/// and sends it the scripture the operator chooses.
///
/// How PelvaLia finds Word On Top: it browses mDNS for
/// <c>_studioconnect._tcp</c> and <c>_studioconnect-tls._tcp</c> and
/// connects only to instances whose name marks them as Word On Top.
/// </summary>
public sealed class StudioConnectClient : IDisposable
{
    /// <summary>
    /// Sent as the "name" in hello and passed to SuiteTransport.DialAsync.
    /// </summary>
    public const string LocalAppName = "PelvaLia";

    /// <summary>Content-message types held until the connected device is
    /// given permission; pairing and link upkeep are not content.</summary>
    private static readonly IReadOnlySet<string> ContentTypes =
        new HashSet<string>
        {
            "scriptureAnnouncement",
            "scriptureCleared", "currentState",
            "pushText", "pushMediaBegin", "pushMediaChunk", "pushMediaEnd",
        };

    /// <summary>
    /// Preference key under which SaveApproved writes the whole approved list as JSON. The
    /// constructor reads it once.
    /// </summary>
    private const string ApprovedDevicesKey = "studioConnect.approvedDevices";

    private readonly SuiteOptions _options;
    private readonly ISuitePreferences _prefs;
    private readonly StudioConnectPairingStore _pairings;
    private readonly Func<string, IMdnsBrowser> _browserFactory;
    private readonly StudioConnectTlsStatus _status;
    private readonly IPushedContentSink? _pushed;
    private readonly Func<string> _deviceName;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    private readonly Action<string, string, string>? _alert;
    /// <summary>
    /// Every change to this list is made inside the lock and followed by SaveApproved, so the
    /// stored copy matches memory.
    /// </summary>
    private readonly List<StudioConnectApprovedDevice> _approved; // guarded by _gate
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by mDNS instance name. An instance found again overwrites its entry.
    /// HandleBrowseResults merges this table with _tls by name.
    /// </summary>
    private readonly Dictionary<string, MdnsServiceInfo> _plain = new();
    /// <summary>
    /// The same as _plain, but for the TLS service type.
    /// </summary>
    private readonly Dictionary<string, MdnsServiceInfo> _tls = new();
    /// <summary>
    /// Denials live only in memory: a denied identity is not prompted for again until the process
    /// restarts, and it is never persisted.
    /// </summary>
    private readonly HashSet<string> _deniedThisLaunch = new();

    private IMdnsBrowser? _plainBrowser;
    private IMdnsBrowser? _tlsBrowser;
    private SuiteLink? _link;
    /// <summary>
    /// Marks the latest dial. Connect sets a new value and Disconnect sets Guid.Empty, so an older
    /// DialAsync finds a mismatch and discards its result.
    /// </summary>
    private Guid _connectionId;
    /// <summary>
    /// Cancelled by Disconnect so that a dial still in progress stops.
    /// </summary>
    private CancellationTokenSource? _dialCts;
    private ITimer? _heartbeat;
    private ITimer? _statusTimer;
    /// <summary>
    /// Counts failed dials for ScheduleReconnect's cap and backoff. It is reset to 0 only when a
    /// dial succeeds.
    /// </summary>
    private int _reconnectAttempts;

    // --- pairing ceremony (invariant 12), main thread only ---
    private string? _pairingCode;
    /// <summary>
    /// Salt from the host's pairOffer. Together with _pairingCode it selects the bootstrap answer
    /// rather than the reconnect answer.
    /// </summary>
    private byte[]? _offeredSalt;
    /// <summary>
    /// Nonce from pairChallenge. It is nulled as soon as an answer is sent, so a repeated input
    /// never answers the same nonce twice.
    /// </summary>
    private byte[]? _challengeNonce;
    /// <summary>
    /// Set by pairOffer (null when the offer's value is missing or unparsable) and overwritten by
    /// pairChallenge only when its value parses.
    /// </summary>
    private SuiteCapability? _ceremonyCapabilities;
    /// <summary>
    /// Secret derived by BootstrapAnswer. It is persisted only when pairAccepted arrives, and
    /// dropped on rejection or cleanup.
    /// </summary>
    private byte[]? _candidateSecret;
    /// <summary>
    /// Moves from Idle to WaitingForHost in Pair, then to Paired, Rejected or Failed. ClearCeremony
    /// returns only WaitingForHost to Idle.
    /// </summary>
    public StudioConnectPairingState PairingState { get; private set; } =
        new StudioConnectPairingState.Idle();

    /// <summary>
    /// The optional dependencies fall back to defaults. The approved list is loaded here so stored
    /// approvals apply from the very first connection.
    /// </summary>
    public StudioConnectClient(
        SuiteOptions options,
        ISuitePreferences prefs,
        StudioConnectPairingStore pairings,
        Func<string, IMdnsBrowser> browserFactory,
        StudioConnectTlsStatus status,
        IPushedContentSink? pushed = null,
        Func<string>? deviceName = null,
        TimeProvider? time = null,
        Action<string>? log = null,
        Action<string, string, string>? alert = null)
    {
        _options = options;
        _prefs = prefs;
        _pairings = pairings;
        _browserFactory = browserFactory;
        _status = status;
        _pushed = pushed;
        // The default device name is the machine name, which SendHello sends as "device".
        _deviceName = deviceName ?? (() => Environment.MachineName);
        _time = time ?? TimeProvider.System;
        _log = log;
        _alert = alert;
        _approved = LoadApproved();
    }

    /// <summary>
    /// Set true only by DialAsync, after a link arrives for the dial that is still current.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// True once the peer's hello arrives. PelvaLia sends its own hello
    /// immediately on connect, so ConnectedDeviceLabel may still read
    /// "an unnamed device" until the peer's hello carries a name. Hold off
    /// device-specific UI until then. Cleared on disconnect.
    /// </summary>
    public bool IsIdentified { get; private set; }

    /// <summary>True once the operator has asked to connect. This is NOT
    /// IsConnected: it is set before any link is up.</summary>
    public bool ConnectAttempted { get; private set; }

    /// <summary>
    /// True only when the dial carried a pairing secret. Connect passes a secret only for the TLS
    /// choice, so a plain link always reads false.
    /// </summary>
    public bool IsEncrypted { get; private set; }
    /// <summary>
    /// Stamped when the peer's heartbeat arrives. Disconnect does not clear it.
    /// </summary>
    public DateTimeOffset? LastHeartbeat { get; private set; }

    /// <summary>A device awaiting the operator's Approve/Deny decision.</summary>
    public StudioConnectApprovedDevice? PendingApproval { get; private set; }

    /// <summary>All approved devices.</summary>
    public IReadOnlyList<StudioConnectApprovedDevice> ApprovedDevices
    {
        get
        {
            lock (_gate)
            {
                // Returns a snapshot copy, so callers can enumerate it while approvals change
                // under the lock.
                return _approved.ToList();
            }
        }
    }
    /// <summary>
    /// The last announcement taken. HandleAnnouncement compares its Id to drop repeats, and
    /// Disconnect or a revocation clears it.
    /// </summary>
    public ScriptureAnnouncement? CurrentScripture { get; private set; }
    /// <summary>
    /// The announcement waiting for the operator to accept or dismiss it. Each new announcement
    /// overwrites it.
    /// </summary>
    public ScriptureAnnouncement? PendingScripture { get; private set; }

    /// <summary>
    /// Rebuilt on every browse change and sorted ordinally. Index 0 is what auto-connect and
    /// ScheduleReconnect pick.
    /// </summary>
    public IReadOnlyList<DiscoveredStudioConnectServer> DiscoveredInstances { get; private set; } =
        Array.Empty<DiscoveredStudioConnectServer>();

    /// <summary>
    /// Replaced only by a bookmarkList that parses completely. Disconnect empties it.
    /// </summary>
    public IReadOnlyList<StudioConnectBookmark> AvailableBookmarks { get; private set; } =
        Array.Empty<StudioConnectBookmark>();

    /// <summary>The peer currently connected, by its platform-neutral
    /// identifier (empty when nothing is connected).</summary>
    public string ConnectedPeerKey { get; private set; } = "";

    /// <summary>Word On Top's advertised name for the current link (empty when
    /// nothing is connected).</summary>
    public string WordOnTopName { get; private set; } = "";

    /// <summary>Word On Top's device as it reports it. This is what the
    /// operator recognizes, and it lives in the hello payload rather than
    /// the service name. Empty until a hello arrives.</summary>
    public string WordOnTopDevice { get; private set; } = "";

    /// <summary>The connected device by the only name the operator knows
    /// it by: its own device name, where it sends one, with what that
    /// device advertises - which is how it was found - kept beside it.
    /// It is NEVER blank, because a blank chip reads as
    /// "disconnected" while the link is in fact up.</summary>
    public string ConnectedDeviceLabel
    {
        get
        {
            // Worked cases: device "Studio" with name "WordOnTop Studio" gives "Studio (WordOnTop
            // Studio)"; equal values give "Studio" once; a blank device with a blank name gives
            // "an unnamed device".
            var device = WordOnTopDevice.Trim();
            var name = WordOnTopName.Trim();
            if (device.Length > 0)
            {
                return name.Length == 0 || name == device
                    ? device
                    : $"{device} ({name})";
            }
            return name.Length > 0 ? name : "an unnamed device";
        }
    }

    /// <summary>
    /// The host sets these four values. SendStudioStatus reports them every StudioStatusInterval.
    /// </summary>
    public bool IsRecording { get; set; }
    public bool IsBroadcasting { get; set; }
    public double BroadcastDuration { get; set; }
    public bool IsWordOnTopNdiOnAir { get; set; }

    /// <summary>Raised when fresh scripture arrives.</summary>
    public event Action<ScriptureAnnouncement>? ScriptureAnnouncementReceived;
    /// <summary>Raised when Word On Top reports that the scripture it
    /// announced was cleared; the argument names the source.</summary>
    public event Action<string>? ScriptureCleared;
    /// <summary>
    /// Raised after almost every change. Some of these calls come from timer callbacks, background
    /// tasks or DialAsync after ConfigureAwait(false), so handlers may run off the caller's thread.
    /// </summary>
    public event Action? StateChanged;

    /// <summary>The identity used for approval: the pairing record's id when
    /// the peer is paired, otherwise the device name and app name.</summary>
    public static string DeviceIdentity(string serviceName, string deviceName)
        => deviceName.Trim().ToLowerInvariant() + "|"
           + StudioConnectTls.AppName(serviceName).Trim().ToLowerInvariant();

    /// <summary>True for content messages, which wait for device approval.</summary>
    public static bool RequiresApproval(string type) => ContentTypes.Contains(type);

    /// <summary>True when an advertised instance is a Word On Top server.</summary>
    public static bool IsWordOnTopService(string name)
        => StudioConnectTls.AppName(name).StartsWith("wordon", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the connected device already has permission. This
    /// is about the device itself, not any one connection: a device approved
    /// once stays approved, so permission survives a drop and is not asked
    /// for again.</summary>
    public bool IsConnectedDeviceApproved
    {
        get
        {
            lock (_gate)
            {
                // CurrentIdentity changes once a pairing exists, so a device approved under its
                // name needs approving again under its pairing record id. Monitor locks are
                // reentrant, so callers that already hold _gate can read this.
                return _approved.Any(d => d.Id == CurrentIdentity);
            }
        }
    }

    /// <summary>
    /// Paired peers are identified by the pairing record id, so approval follows the pairing.
    /// Others are identified by DeviceIdentity, e.g. device " Studio " gives "studio|" followed by
    /// the lower-cased app name.
    /// </summary>
    private string CurrentIdentity =>
        _pairings.RecordForPeer(ConnectedPeerKey)?.Id
        ?? DeviceIdentity(WordOnTopName, WordOnTopDevice);

    /// <summary>Asks the operator to approve the current device, once per
    /// device per launch unless they denied it. Held content waits on
    /// PendingScripture in the meantime.</summary>
    private void RequestApprovalIfNeeded()
    {
        lock (_gate)
        {
            // With no link there is nothing to name. An approved device needs no prompt.
            if (!IsConnected || IsConnectedDeviceApproved)
            {
                return;
            }
            var identity = CurrentIdentity;
            // A device denied this launch stays silent. A device already awaiting a decision is
            // not prompted again, so a burst of content messages raises one prompt.
            if (_deniedThisLaunch.Contains(identity) || PendingApproval?.Id == identity)
            {
                return;
            }
            // This replaces a prompt for a different identity. For example, when hello supplies a
            // device name, the unnamed identity's prompt gives way to the named one.
            PendingApproval = new StudioConnectApprovedDevice(
                identity, ConnectedDeviceLabel, _time.GetUtcNow());
        }

        // The log, alert and event run outside the lock, so their handlers never hold _gate.
        _log?.Invoke($"[WordOnTop] {ConnectedDeviceLabel} "
                     + "connected - its content is held until the operator allows it");
        // Native notification too, so the operator learns of the request
        // without having to look at the window.
        _alert?.Invoke(
            "studioconnect",
            "Device Approval",
            $"{ConnectedDeviceLabel} wants to send content to PelvaLia.");
        StateChanged?.Invoke();
    }

    public void ApprovePendingDevice()
    {
        lock (_gate)
        {
            // With no pending device, approving does nothing.
            var device = PendingApproval;
            if (device is null)
            {
                return;
            }
            PendingApproval = null;
            // Removing before adding keeps one entry per id. ApprovedAt is restamped with the
            // moment of approval, not of the request.
            _approved.RemoveAll(d => d.Id == device.Id);
            _approved.Add(device with { ApprovedAt = _time.GetUtcNow() });
            SaveApproved();
        }
        StateChanged?.Invoke();
    }

    public void DenyPendingDevice()
    {
        lock (_gate)
        {
            // With no pending device, denying does nothing.
            var device = PendingApproval;
            if (device is null)
            {
                return;
            }
            PendingApproval = null;
            // The denial goes only into the per-launch set. Nothing is saved, so the device is
            // asked about again after a restart.
            _deniedThisLaunch.Add(device.Id);
        }
        StateChanged?.Invoke();
    }

    /// <summary>Revokes an approved device. Its content stops appearing
    /// until it is approved again.</summary>
    public void RemoveApprovedDevice(StudioConnectApprovedDevice device)
    {
        bool removedCurrent;
        lock (_gate)
        {
            // Whether the revoked device is the live one must be read before the removal changes
            // the answer.
            removedCurrent = IsConnected && CurrentIdentity == device.Id;
            _approved.RemoveAll(d => d.Id == device.Id);
            SaveApproved();
        }

        // Revocation reaches every level: removing the device must also
        // forget its pairing record, or the next connection authenticates
        // silently - the handshake succeeds, no pairing screen appears,
        // and the device is back. The un-pair reconnect is what surfaces
        // the pairing screen, where re-pairing replaces the approval.
        if (_pairings.RecordWithId(device.Id) is { } record)
        {
            /// <summary>
            /// Forget is keyed by the record's peer name, not its id. The pairing state returns to
            /// Idle so the UI drops any "Paired" display.
            /// </summary>
            _pairings.Forget(record.PeerName);
            PairingsChanged?.Invoke();
            PairingState = new StudioConnectPairingState.Idle();
            /// <summary>
            /// Only a live link to that same peer is redialled. Without the secret, the next dial
            /// runs unauthenticated.
            /// </summary>
            if (ConnectedPeerKey == record.PeerName)
            {
                Reconnect();
            }
        }

        if (removedCurrent)
        {
            // What the revoked device put up is cleared, and a fresh approval prompt is raised at
            // once for the still-connected device (unless it was denied this launch).
            CurrentScripture = null;
            PendingScripture = null;
            RequestApprovalIfNeeded();
        }

        StateChanged?.Invoke();
    }

    private List<StudioConnectApprovedDevice> LoadApproved()
    {
        // A missing value, an empty value or JSON that does not parse all yield an empty list,
        // never an exception. Malformed stored data therefore forgets every approval.
        var json = _prefs.GetString(ApprovedDevicesKey);
        if (string.IsNullOrEmpty(json))
        {
            return new List<StudioConnectApprovedDevice>();
        }
        try
        {
            return JsonSerializer.Deserialize<List<StudioConnectApprovedDevice>>(
                       json, SuiteJson.Options)
                   ?? new List<StudioConnectApprovedDevice>();
        }
        catch (JsonException)
        {
            return new List<StudioConnectApprovedDevice>();
        }
    }

    private void SaveApproved()
    {
        // Called only while _gate is held. It rewrites the whole list each time.
        _prefs.SetString(
            ApprovedDevicesKey,
            JsonSerializer.Serialize(_approved, SuiteJson.Options));
    }

    public void StartDiscovery()
    {
        // Stopping first disposes any earlier browsers and clears both tables, so a repeated call
        // leaves no stale handlers or entries.
        StopDiscovery();
        // The pair: an instance may advertise the plain service, the TLS
        // service, or both, and either must be findable.
        _plainBrowser = _browserFactory("_studioconnect._tcp");
        _tlsBrowser = _browserFactory("_studioconnect-tls._tcp");
        // Handlers are attached before Start so that no early result is missed.
        Hook(_plainBrowser, _plain);
        Hook(_tlsBrowser, _tls);
        _plainBrowser.Start();
        _tlsBrowser.Start();
    }

    private void Hook(
        IMdnsBrowser browser,
        Dictionary<string, MdnsServiceInfo> table)
    {
        // Browse events may arrive on the browser's own thread. The table changes under the lock,
        // and HandleBrowseResults runs after the lock is released.
        browser.ServiceFound += info =>
        {
            lock (_gate)
            {
                table[info.InstanceName] = info;
            }
            HandleBrowseResults();
        };
        browser.ServiceLost += info =>
        {
            lock (_gate)
            {
                table.Remove(info.InstanceName);
            }
            HandleBrowseResults();
        };
    }

    public void StopDiscovery()
    {
        // The link itself is untouched. An existing connection stays up.
        _plainBrowser?.Dispose();
        _plainBrowser = null;
        _tlsBrowser?.Dispose();
        _tlsBrowser = null;
        lock (_gate)
        {
            _plain.Clear();
            _tls.Clear();
        }
        // With the list emptied, ScheduleReconnect and Reconnect find nothing to dial until
        // browsing resumes.
        DiscoveredInstances = Array.Empty<DiscoveredStudioConnectServer>();
    }

    /// <summary>Replaces the browse set wholesale - the seam tests drive
    /// discovery through.</summary>
    public void SetServices(
        IEnumerable<MdnsServiceInfo> plain,
        IEnumerable<MdnsServiceInfo> tls)
    {
        // Both tables are replaced inside one lock, so HandleBrowseResults never sees half of an
        // update.
        lock (_gate)
        {
            _plain.Clear();
            foreach (var info in plain)
            {
                _plain[info.InstanceName] = info;
            }
            _tls.Clear();
            foreach (var info in tls)
            {
                _tls[info.InstanceName] = info;
            }
        }
        HandleBrowseResults();
    }

    private void HandleBrowseResults()
    {
        DiscoveredStudioConnectServer? chosen = null;
        var reconnect = false;
        // Merging by name, e.g. "WordOnTop A" in both tables plus "Other" in plain, gives a single
        // entry for "WordOnTop A" carrying both records. "Other" is dropped unless its app name
        // starts with "wordon".
        lock (_gate)
        {
            // Group by instance NAME across the two services, and keep
            // only Word On Top instances.
            DiscoveredInstances = _plain.Keys
                .Union(_tls.Keys)
                .Order(StringComparer.Ordinal)
                .Where(IsWordOnTopService)
                .Select(n => new DiscoveredStudioConnectServer(
                    n, _plain.GetValueOrDefault(n), _tls.GetValueOrDefault(n)))
                .ToList();

            // While disconnected, every browse change dials the first instance. Because a dial in
            // flight still leaves IsConnected false, each change restarts the dial through
            // Connect's Disconnect.
            if (!IsConnected && DiscoveredInstances.Count > 0)
            {
                chosen = DiscoveredInstances[0];
            }
            else if (IsConnected
                && !IsEncrypted
                && _pairings.SecretForPeer(ConnectedPeerKey) is not null
                && DiscoveredInstances.Any(i =>
                    StudioConnectTls.AppName(i.Name) == ConnectedPeerKey && i.Tls is not null))
            {
                // When a TLS record for this same paired peer appears while
                // the plain connection is up, move over to it.
                reconnect = true;
            }
        }

        // Connect and Reconnect take _gate themselves and raise events, so they run after the lock
        // is released.
        if (chosen is not null)
        {
            Connect(chosen);
        }
        else if (reconnect)
        {
            Reconnect();
        }

        StateChanged?.Invoke();
    }

    /// <summary>Reconnects to the peer we're already linked with, on whichever
    /// instance name Word On Top is advertising it under now.</summary>
    private void Reconnect()
    {
        DiscoveredStudioConnectServer? peer;
        lock (_gate)
        {
            // Prefers the instance with the same app name, since it may be re-advertised under a
            // new instance name. Otherwise it falls back to the first instance, which may be a
            // different peer.
            peer = DiscoveredInstances.FirstOrDefault(
                       i => StudioConnectTls.AppName(i.Name) == ConnectedPeerKey)
                   ?? DiscoveredInstances.FirstOrDefault();
        }

        // With nothing discovered, the link is torn down rather than left pointing at a vanished
        // peer.
        if (peer is null)
        {
            Disconnect();
            return;
        }

        Connect(peer);
    }

    /// <summary>The operator's ask: begin finding Word On Top and connect
    /// when it turns up. Browsing's first result is the only candidate.</summary>
    public void RequestConnection()
    {
        // Set before browsing starts, so the UI can show "connecting" before any result arrives.
        ConnectAttempted = true;
        StartDiscovery();
    }

    public void Connect(DiscoveredStudioConnectServer instance)
    {
        // Tears down the previous link, timers, ceremony and scripture. It also clears
        // ConnectAttempted, which the next line sets again.
        Disconnect();
        ConnectAttempted = true;

        var app = StudioConnectTls.AppName(instance.Name);
        // The app name is the key for pairing lookups and status. The full instance name is shown
        // until hello supplies something better.
        ConnectedPeerKey = app;
        WordOnTopName = instance.Name;

        // A stored pairing makes the handshake mutual:
        // a device answering WITHOUT the secret is an impostor.
        var secret = _pairings.SecretForPeer(app);

        // Dial policy: TLS whenever the peer offers it.
        var choice = StudioConnectTls.ChooseDial(
            secret is not null,
            instance.Tls is not null,
            instance.Plain is not null,
            _options.RequireEncrypted);

        // Only the TLS choice carries the secret, so a plain dial never presents pairing material.
        MdnsServiceInfo? endpoint;
        byte[]? expected = null;
        switch (choice)
        {
            case StudioConnectTls.DialChoice.Tls:
                endpoint = instance.Tls;
                expected = secret;
                break;
            case StudioConnectTls.DialChoice.Plain:
                endpoint = instance.Plain;
                break;
            // The Unencrypted outcome returns without dialing or scheduling a retry, leaving the
            // link in the state Disconnect left.
            default: // Unencrypted
                _log?.Invoke(
                    $"WordOnTop {instance.Name} is paired but offers no encrypted "
                    + "link, and encryption is required");
                return;
        }

        // The chosen service record can be absent from the instance, in which case nothing is
        // dialed.
        if (endpoint is null)
        {
            return;
        }

        var id = Guid.NewGuid();
        var cts = new CancellationTokenSource();
        // The id and the token are published under the lock before the dial starts, so a
        // Disconnect that follows can cancel it and mark it stale.
        lock (_gate)
        {
            _connectionId = id;
            _dialCts = cts;
        }

        // Fire-and-forget. DialAsync catches its own failures and reports them through state and
        // events.
        _ = DialAsync(endpoint, expected, app, id, cts.Token);
    }

    private async Task DialAsync(
        MdnsServiceInfo endpoint,
        byte[]? secret,
        string app,
        Guid id,
        CancellationToken ct)
    {
        SuiteLink link;
        try
        {
            // The frame limit is passed as a function, so the transport reads the current option
            // value whenever it calls it.
            link = await SuiteTransport.DialAsync(
                    endpoint,
                    secret,
                    LocalAppName,
                    _options.TlsHandshakeTimeout,
                    () => (uint)_options.MaxFrameBytes,
                    ct)
                .ConfigureAwait(false);
        }
        catch (SuiteTlsHandshakeException ex)
        {
            // The handshake failure reason is recorded per app before the stale check, so status
            // reflects it even for a superseded dial.
            _status.RecordFailure(app, ex.Reason);
            lock (_gate)
            {
                // A stale id means Disconnect or a newer Connect has taken over. The failed dial
                // must not touch the newer connection's flags or schedule a retry.
                if (_connectionId != id)
                {
                    return;
                }
                IsConnected = false;
                IsIdentified = false;
                IsEncrypted = false;
            }
            ScheduleReconnect();
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.Invoke($"WordOnTop connection failed: {ex.Message}");
            lock (_gate)
            {
                if (_connectionId != id)
                {
                    return;
                }
                IsConnected = false;
                IsIdentified = false;
                IsEncrypted = false;
                PendingApproval = null;
            }
            ScheduleReconnect();
            StateChanged?.Invoke();
            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation only comes from Disconnect, which has already reset state.
            return;
        }

        lock (_gate)
        {
            // A link that completes after being superseded is disposed, not adopted.
            if (_connectionId != id)
            {
                link.Dispose();
                return;
            }
            _link = link;
            IsConnected = true;
            IsEncrypted = secret is not null;
            _reconnectAttempts = 0;
        }

        // TLS alone does not count: status is marked secured only when the dial was authenticated
        // with a pairing secret.
        if (secret is not null)
        {
            // Secured means authenticated under a pairing, not merely that
            // the peer advertises a TLS record.
            _status.RecordSecured(app);
        }

        // Content is held in the client until the operator allows the device
        // (IsConnectedDeviceApproved), so the connection can open before it is
        // named. The hello handler asks once there is a device to name.
        SendHello();
        // Timers start only after hello has been sent, so heartbeats never precede it.
        StartTimers();
        StateChanged?.Invoke();

        // RunAsync returns when the link ends. Each message is handed to HandleMessage along with
        // the link it came from.
        await link.RunAsync(message => HandleMessage(message, link)).ConfigureAwait(false);

        lock (_gate)
        {
            // If Disconnect or a newer dial has replaced _link, that path owns the state and this
            // ending changes nothing.
            if (_link != link)
            {
                return;
            }
            IsConnected = false;
            IsIdentified = false;
            IsEncrypted = false;
            PendingApproval = null;
        }

        StopTimers();
        StateChanged?.Invoke();
    }

    public void Disconnect()
    {
        // Timers stop first so that no heartbeat or status frame is sent on a link that is
        // closing.
        StopTimers();

        SuiteLink? link;
        string key;
        lock (_gate)
        {
            link = _link;
            _link = null;
            _dialCts?.Cancel();
            _dialCts = null;
            // Guid.Empty matches no dial, so any DialAsync in flight treats itself as stale.
            _connectionId = Guid.Empty;
            IsConnected = false;
            IsIdentified = false;
            IsEncrypted = false;
            ConnectAttempted = false;
            WordOnTopDevice = "";
            PendingApproval = null;
            CurrentScripture = null;
            PendingScripture = null;
            AvailableBookmarks = Array.Empty<StudioConnectBookmark>();
            // ConnectedPeerKey and WordOnTopName are not cleared here. The next Connect overwrites
            // them, and the key is captured for status reporting.
            key = ConnectedPeerKey;
        }

        // The link is disposed outside the lock.
        link?.Dispose();
        // This drops any half-finished pairing and returns WaitingForHost to Idle.
        ClearCeremony();
        if (key.Length > 0)
        {
            _status.RecordClosed(key);
        }

        StateChanged?.Invoke();
    }

    /// <summary>Exponential backoff, up to the configured number of attempts.</summary>
    private void ScheduleReconnect()
    {
        // Once the cap is reached, nothing resets the counter except a successful dial, so retries
        // stop.
        if (_reconnectAttempts >= _options.MaxReconnectAttempts)
        {
            _log?.Invoke(
                $"WordOnTop reconnect giving up after "
                + $"{_options.MaxReconnectAttempts} attempts");
            return;
        }

        _reconnectAttempts++;
        // Backoff with a base of 2 seconds gives 2, 4, 8, 16, then 24 from the fifth attempt on,
        // because 32 is capped at twelve times the base.
        var delay = TimeSpan.FromSeconds(
            ReconnectDelaySeconds(_reconnectAttempts, _options.TlsReconnectDelay.TotalSeconds));

        _ = Task.Run(async () =>
        {
            try
            {
                // Waiting on the injected TimeProvider lets a test clock drive the retry.
                await Task.Delay(delay, _time).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            DiscoveredStudioConnectServer? next;
            lock (_gate)
            {
                // If another path has already connected, the retry stands down. Otherwise it dials
                // the first discovered instance, which need not be the previous peer.
                next = IsConnected
                    ? null
                    : DiscoveredInstances.FirstOrDefault();
            }

            if (next is not null)
            {
                Connect(next);
            }
        });
    }

    /// <summary>Word On Top reconnect backoff: doubles per attempt,
    /// capped at 12x the base (2 s -> 24 s).</summary>
    public static double ReconnectDelaySeconds(int attempt, double baseSeconds)
        => Math.Min(
            baseSeconds * Math.Pow(2.0, attempt - 1),
            baseSeconds * 12.0);

    // --- sending (main thread only) -------------------------------

    private void Send(SuiteMessage message)
    {
        SuiteLink? link;
        lock (_gate)
        {
            // The link is read under the lock, then used outside it.
            link = _link;
        }

        if (link is null)
        {
            // With no link, messages are dropped silently and nothing is queued.
            return;
        }

        // Transport policy: ceremony frames flow over plain; content
        // waits for the secured link when security is required.
        if (!StudioConnectTls.IsCeremony(message.Type)
            && !StudioConnectTls.MaySendContent(IsEncrypted, _options.RequireEncrypted))
        {
            // Content that the security policy forbids on this link is dropped, not deferred.
            return;
        }

        link.Send(message);
    }

    private static Dictionary<string, string> P(
        params (string Key, string Value)[] items)
    {
        // Builds a message payload. Repeating a key makes ToDictionary throw.
        return items.ToDictionary(i => i.Key, i => i.Value);
    }

    // --- receiving -------------------------------------------------

    /// <summary>Test seam: handle a message as if it arrived on the link.</summary>
    public void HandleMessage(SuiteMessage message)
    {
        // A null link is passed because no live link is involved when a message is injected this
        // way.
        HandleMessage(message, null);
    }

    private void HandleMessage(SuiteMessage message, SuiteLink? from)
    {
        // Dispatch policy, applied against the client's link security.
        if (!StudioConnectTls.Admits(
                message.Type,
                IsEncrypted,
                IsIdentified,
                _pairings.RecordForPeer(ConnectedPeerKey) != null,
                _options.RequireEncrypted,
                true))
        {
            // The security policy is checked before approval, so a message it refuses never raises
            // a prompt.
            _log?.Invoke(
                $"WordOnTop {message.Type} dropped - it arrived on a plain link");
            return;
        }

        // Permission comes BEFORE content. A device that has not been given
        // it reaches nothing on screen. Ceremony and upkeep are not content.
        if (RequiresApproval(message.Type) && !IsConnectedDeviceApproved)
        {
            // Content from an unapproved device is discarded and only triggers the approval
            // prompt.
            RequestApprovalIfNeeded();
            return;
        }

        var p = message.Payload;
        switch (message.Type)
        {
            case "hello":
                // A hello marks the peer as identified even when it carries no name.
                IsIdentified = true;
                if (p.TryGetValue("name", out var name))
                {
                    WordOnTopName = name;
                }
                // Word On Top names itself both ways: "device" and
                // "deviceName". Read both, or the recognisable name never lands.
                var wordOnTopDevice = p.GetValueOrDefault("device")
                    ?? p.GetValueOrDefault("deviceName");
                // A hello without either device key keeps the earlier device name.
                if (wordOnTopDevice is not null)
                {
                    WordOnTopDevice = wordOnTopDevice;
                }
                // Identity moves with the hello, so ask now that the device
                // has a name.
                RequestApprovalIfNeeded();
                break;

            case "heartbeat":
                // Only the peer's heartbeat time is recorded. Nothing here detects a missed
                // heartbeat.
                LastHeartbeat = _time.GetUtcNow();
                break;

            case "pairOffer":
                // A pairOffer supplies the salt and capabilities. The answer waits until the
                // challenge and the operator's code are also present, whatever their order.
                _offeredSalt = SuiteBase64(p.GetValueOrDefault("salt"));
                _ceremonyCapabilities = int.TryParse(p.GetValueOrDefault("capabilities"), out var off)
                    ? (SuiteCapability)off : null;
                AnswerChallengeIfReady();
                break;

            case "pairChallenge":
                _challengeNonce = SuiteBase64(p.GetValueOrDefault("nonce"));
                // A challenge supplies the nonce. Its capabilities replace the offer's only when
                // they parse.
                if (int.TryParse(p.GetValueOrDefault("capabilities"), out var caps))
                {
                    _ceremonyCapabilities = (SuiteCapability)caps;
                }
                AnswerChallengeIfReady();
                break;

            case "pairAccepted":
                HandlePairAccepted();
                break;

            case "pairRejected":
                HandlePairRejected(p.GetValueOrDefault("reason"));
                break;

            case "scriptureAnnouncement":
                HandleAnnouncement(p);
                break;

            case "scriptureCleared":
                CurrentScripture = null;
                // When the message names no source, a fixed default is passed instead.
                ScriptureCleared?.Invoke(p.GetValueOrDefault("source") ?? "WordOnTap");
                break;

            case "bookmarkList":
                HandleBookmarkList(p);
                break;

            case "currentState":
                // Only the exact string "true" counts. Any other value leaves the current
                // scripture as it is.
                if (p.GetValueOrDefault("hasScripture") == "true")
                {
                    HandleAnnouncement(p);
                }
                break;

            case "pushText":
                // With no sink supplied, pushed content is accepted and discarded.
                _pushed?.HandleText(p);
                break;

            case "pushMediaBegin":
                _pushed?.HandleMediaBegin(p);
                break;

            case "pushMediaChunk":
                _pushed?.HandleMediaChunk(p);
                break;

            case "pushMediaEnd":
                _pushed?.HandleMediaEnd(p);
                break;
        }

        // This is raised for every dispatched message, heartbeats included, but not for dropped
        // ones.
        StateChanged?.Invoke();
    }

    private static byte[]? SuiteBase64(string? s) => SuiteJson.FromBase64(s);

    private void HandleAnnouncement(IReadOnlyDictionary<string, string> p)
    {
        // A payload that does not parse is logged and ignored, and the current scripture stays.
        var announcement = ScriptureAnnouncement.Parse(p);
        if (announcement is null)
        {
            _log?.Invoke("Invalid scripture announcement payload");
            return;
        }

        // Repeats of the same Id, such as a currentState resent after an announcement, neither
        // re-prompt nor raise the event.
        if (CurrentScripture?.Id == announcement.Id)
        {
            return;
        }

        CurrentScripture = announcement;
        // Both are set, so even a dismissed prompt reappears when a new Id arrives.
        PendingScripture = announcement;
        ScriptureAnnouncementReceived?.Invoke(announcement);
    }

    private void HandleBookmarkList(IReadOnlyDictionary<string, string> p)
    {
        if (!p.TryGetValue("bookmarks", out var raw))
        {
            return;
        }

        // The list is assigned only after every element parses. A missing "id"
        // (KeyNotFoundException), a non-number id or a non-array root (InvalidOperationException)
        // keeps the previous bookmarks.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var list = new List<StudioConnectBookmark>();
            foreach (var b in doc.RootElement.EnumerateArray())
            {
                list.Add(new StudioConnectBookmark(
                    b.GetProperty("id").GetInt32(),
                    Str(b, "reference"),
                    Str(b, "version"),
                    b.TryGetProperty("hasMedia", out var hm) && hm.ValueKind == JsonValueKind.True,
                    Str(b, "note")));
            }
            AvailableBookmarks = list;
        }
        catch (Exception ex) when (ex is JsonException
                                     or KeyNotFoundException
                                     or InvalidOperationException)
        {
            _log?.Invoke("Failed to parse bookmark list");
        }
    }

    /// <summary>
    /// A property that is missing or is not a string gives null rather than throwing.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;


    // --- pairing (invariant 12) -----------------------------------

    private void SendHello()
    {
        // The peer identifier is derived from an install id kept in preferences. It is also the
        // client identifier that AnswerChallengeIfReady feeds into both answers.
        Send(SuiteMessage.Create("hello", P(
            ("name", LocalAppName),
            ("version", "1.0"),
            ("peerIdentifier", StudioConnectPairing.PeerIdentifier(
                StudioConnectPairing.InstallId(_prefs))),
            ("device", _deviceName()))));
    }

    /// <summary>Starts a pairing with the code Word On Top's operator
    /// read off its own screen.</summary>
    public void Pair(string rawCode)
    {
        var code = rawCode.Trim();
        // Pairing needs a live link with a known peer key. Otherwise it fails at once and tells
        // the operator why.
        if (!IsConnected || ConnectedPeerKey.Length == 0)
        {
            PairingState = new StudioConnectPairingState.Failed("Not connected to Word On Top yet.");
            StateChanged?.Invoke();
            return;
        }
        if (code.Length == 0)
        {
            // A blank code is ignored without changing the state.
            return;
        }

        // Clearing first discards any offer or challenge that arrived earlier, so the host's
        // pairing messages must follow this call.
        ClearCeremony();
        _pairingCode = code;
        PairingState = new StudioConnectPairingState.WaitingForHost();
        // Hello is sent again so the host knows this device by name before the code exchange
        // begins.
        SendHello(); // announce ourselves by name before the code goes over the wire (invariant 12)
        StateChanged?.Invoke();

        var timeout = _options.TlsHandshakeTimeout;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(timeout, _time).ConfigureAwait(false);
            }
            catch
            {
                return;
            }
            // The timeout fails the pairing only if it is still waiting on this same code. A newer
            // Pair, a cancel or a completed ceremony makes it a no-op.
            if (PairingState is not StudioConnectPairingState.WaitingForHost
                || _pairingCode != code)
            {
                return;
            }
            ClearCeremony();
            PairingState = new StudioConnectPairingState.Failed(
                "Word On Top did not answer. Start pairing there first so it shows a code, then try again.");
            StateChanged?.Invoke();
        });
    }

    public void CancelPairing()
    {
        // Drops any answer still pending. A pairAccepted arriving later finds no candidate secret
        // and does nothing.
        ClearCeremony();
        PairingState = new StudioConnectPairingState.Idle();
        StateChanged?.Invoke();
    }

    private void ClearCeremony()
    {
        _pairingCode = null;
        _offeredSalt = null;
        _challengeNonce = null;
        _ceremonyCapabilities = null;
        _candidateSecret = null;
        // Failed, Rejected and Paired are left in place so the UI can still show the outcome.
        if (PairingState is StudioConnectPairingState.WaitingForHost)
        {
            PairingState = new StudioConnectPairingState.Idle();
        }
    }

    /// <summary>Answers the host's challenge once everything it needs is
    /// in hand: a pairing challenge needs the operator's code;
    /// a reconnect challenge needs nothing but the stored secret. Safe
    /// to call whenever an input arrives (invariant 12).</summary>
    private void AnswerChallengeIfReady()
    {
        // Nothing can be answered without both a nonce and capabilities.
        if (_challengeNonce is not { } nonce || _ceremonyCapabilities is not { } caps)
        {
            return; // ceremony still incomplete
        }

        var clientIdentifier = StudioConnectPairing.PeerIdentifier(
            StudioConnectPairing.InstallId(_prefs));

        // Bootstrap answer: the code and salt produce a proof to send and a candidate secret to
        // keep until the host accepts.
        if (_pairingCode is { } code && _offeredSalt is { } salt)
        {
            var (proof, candidate) = StudioConnectPairing.BootstrapAnswer(
                code, salt, nonce, caps, clientIdentifier);
            _candidateSecret = candidate;
            // Clearing the nonce prevents a second answer to the same challenge if the offer or
            // capabilities arrive again.
            _challengeNonce = null;
            Send(SuiteMessage.Create("pairAnswer", P(
                ("nonce", Convert.ToBase64String(nonce)),
                ("answer", Convert.ToBase64String(proof)))));
            return;
        }

        // Reconnect answer: it is used only when no bootstrap is under way and a stored secret
        // exists. Otherwise the nonce is kept and no answer is sent.
        if (_pairingCode is null && _offeredSalt is null
            && _pairings.SecretForPeer(ConnectedPeerKey) is { } stored)
        {
            var proof = StudioConnectPairing.ReconnectAnswer(
                nonce, caps, clientIdentifier, stored);
            _challengeNonce = null;
            Send(SuiteMessage.Create("pairAnswer", P(
                ("nonce", Convert.ToBase64String(nonce)),
                ("answer", Convert.ToBase64String(proof)))));
        }
    }

    private void HandlePairAccepted()
    {
        // An acceptance with no candidate, such as one after a reconnect answer, is ignored.
        if (_candidateSecret is not { } secret
            || _ceremonyCapabilities is not { } accepted)
        {
            return;
        }

        var label = ConnectedDeviceLabel;
        var record = _pairings.Save(ConnectedPeerKey, label, secret, accepted);
        // A null record means storage failed. The ceremony is cleared and the candidate secret is
        // lost.
        if (record is null)
        {
            ClearCeremony();
            PairingState = new StudioConnectPairingState.Failed(
                "Word On Top accepted the code, but the pairing could not be saved to the Keychain.");
            return;
        }

        // Pairing a device is how the operator says "yes, that is mine" -
        // so it approves the device for CONTENT too, with no separate
        // Approve step. Revoking is the right lever afterwards.
        lock (_gate)
        {
            // The approval is stored under the record id, which CurrentIdentity now returns for
            // this peer, so content is allowed at once.
            _approved.RemoveAll(d => d.Id == record.Id);
            _approved.Add(new StudioConnectApprovedDevice(
                record.Id, label, _time.GetUtcNow()));
            SaveApproved();
            PendingApproval = null;
        }

        // The nonce and capabilities are left here. The Reconnect that follows goes through
        // Connect's Disconnect and clears them.
        _pairingCode = null;
        _offeredSalt = null;
        _candidateSecret = null;
        PairingState = new StudioConnectPairingState.Paired();
        _log?.Invoke($"[WordOnTop] Paired with {label}");
        // Reconnect runs next, dialing with the newly stored secret whenever the dial policy picks
        // TLS.
        PairingsChanged?.Invoke();
        // Reconnecting runs the login again authenticated under the
        // new secret (invariant 12).
        Reconnect();
    }

    private void HandlePairRejected(string? reason)
    {
        // A rejection during a bootstrap ends that ceremony. Otherwise a stored pairing was
        // refused; it is kept and the operator is told to remove it.
        if (_candidateSecret is not null || _pairingCode is not null)
        {
            ClearCeremony();
            PairingState = new StudioConnectPairingState.Rejected(
                reason ?? "Word On Top did not accept that code.");
        }
        else
        {
            PairingState = new StudioConnectPairingState.Failed(
                "Word On Top no longer recognizes this pairing. Remove the device and pair again.");
        }
    }

    public void SendStudioStatus()
    {
        // The flags are encoded by SuiteText.StringsFlag. The duration is truncated toward zero,
        // so 93.7 is sent as "93".
        Send(SuiteMessage.Create("studioStatus", P(
            ("isRecording", SuiteText.StringsFlag(IsRecording)),
            ("isBroadcasting", SuiteText.StringsFlag(IsBroadcasting)),
            ("broadcastDuration", ((long)BroadcastDuration).ToString(
                System.Globalization.CultureInfo.InvariantCulture)),
            ("isNDIOnAir", SuiteText.StringsFlag(IsWordOnTopNdiOnAir)))));
    }

    public void RequestScripture(
        string book,
        int chapter,
        int startVerse,
        int endVerse,
        string version)
    {
        // Numbers use the invariant culture so they parse the same on any locale.
        Send(SuiteMessage.Create("requestScripture", P(
            ("book", book),
            ("chapter", chapter.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("startVerse", startVerse.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("endVerse", endVerse.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("version", version))));
    }

    public void TriggerBookmark(int slot)
    {
        // The slot number is sent as given.
        Send(SuiteMessage.Create("triggerBookmark", P(
            ("slot", slot.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
    }

    /// <summary>
    /// These carry no payload and are dropped when no link is up.
    /// </summary>
    public void NextVerse() => Send(SuiteMessage.Create("nextVerse"));

    public void PreviousVerse() => Send(SuiteMessage.Create("previousVerse"));

    /// <summary>Announces to Word On Top that a scripture announced by Word On Top
    /// has reached the air.</summary>
    public void AnnounceScriptureDisplayed(Guid calloutId, string reference)
    {
        // Sends the Guid in its hyphenated form, upper-cased.
        Send(SuiteMessage.Create("scriptureDisplayed", P(
            ("calloutId", calloutId.ToString().ToUpperInvariant()),
            ("reference", reference))));
    }

    /// <summary>Announces to Word On Top that PelvaLia removed the callout's
    /// back-image - the negative completion receipt.</summary>
    public void AnnounceScriptureFaded(Guid calloutId, string reference)
    {
        Send(SuiteMessage.Create("scriptureFaded", P(
            ("calloutId", calloutId.ToString().ToUpperInvariant()),
            ("reference", reference))));
    }

    /// <summary>Hands the operator's queued scripture over and clears the
    /// prompt.</summary>
    public ScriptureAnnouncement? AcceptPendingScripture()
    {
        // Returns null when nothing is queued. CurrentScripture is kept, so the same Id is not
        // offered again.
        var announcement = PendingScripture;
        PendingScripture = null;
        return announcement;
    }

    /// <summary>Clears the queued prompt WITHOUT taking it as consent to
    /// display; the next announcement raises a fresh prompt.</summary>
    public void DismissPendingScripture()
    {
        // The queued item is only cleared. CurrentScripture still blocks the same Id from coming
        // back.
        PendingScripture = null;
    }

    // --- timers (main thread only) --------------------------------

    private void StartTimers()
    {
        // Stopping first prevents duplicate timers. The first tick comes one interval after start,
        // not immediately.
        StopTimers();
        // These callbacks run on the timer's thread. Send reads the link under _gate.
        _heartbeat = _time.CreateTimer(
            _ => Send(SuiteMessage.Create("heartbeat")),
            null,
            _options.HeartbeatInterval,
            _options.HeartbeatInterval);
        _statusTimer = _time.CreateTimer(
            _ => SendStudioStatus(),
            null,
            _options.StudioStatusInterval,
            _options.StudioStatusInterval);
    }

    private void StopTimers()
    {
        _heartbeat?.Dispose();
        _heartbeat = null;
        _statusTimer?.Dispose();
        _statusTimer = null;
    }

    public void Dispose()
    {
        // Disconnect cancels any dial and closes the link. StopDiscovery then disposes the
        // browsers so that no later browse result starts a new Connect.
        Disconnect();
        StopDiscovery();
    }

    /// <summary>Raised when the paired-device list changed (pair or forget).</summary>
    public event Action? PairingsChanged;
}
