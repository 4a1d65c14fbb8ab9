/*
 * Runs the studio side of a remote producer link. It gets a room token from a guest-server broker,
 * joins the room, and exchanges JSON frames with producers who take part in it. Room callbacks are
 * posted to the dispatcher and go through ReceiveAsync. There, an unsealed join sets up a
 * per-producer secret and a pending request. Every other frame must open with that secret and
 * carry a sequence number higher than the last one accepted. Approved calls go to the studio with
 * the producer's allowed methods, and chat is reassembled from parts and relayed. While connected,
 * three loops send state, camera thumbnails and a renewed studio code. Settings live in
 * preferences, while producer records and the host key live in the secret store.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Producers;

/// <summary>
/// Runs the Remote Producer on the studio computer.
///
/// **A room, not a server.** The studio computer opens one room and producers
/// each join it as a participant.
///
/// **Authority stays here.** A producer's request goes to
/// <see cref="IProducerStudio"/>, limited to the methods that producer is
/// allowed. There is no path from a JSON object to a command that isn't the
/// app's own programmatic surface.
/// </summary>
public sealed class RemoteProducerService : IDisposable
{
    /// <summary>The secret store's own name space for this service, so its
    /// entries cannot clobber anybody else's.</summary>
    public const string SecretPrefix = "com.talsafen.pelvalia.producers/";

    /// <summary>
    /// Preference keys. The numeric settings below are stored as doubles and read back through
    /// Positive.
    /// </summary>
    private const string EnabledKey        = "remoteProducer.enabled";
    private const string AtLaunchKey       = "remoteProducer.connectsAtLaunch";
    private const string FpsKey            = "remoteProducer.previewFPS";
    private const string KbpsKey           = "remoteProducer.previewKbps";
    private const string TimeoutKey        = "remoteProducer.requestTimeoutSeconds";
    private const string StateMsKey        = "remoteProducer.stateMs";
    private const string ReconnectKey      = "remoteProducer.reconnectSeconds";
    private const string CodeMinutesKey    = "remoteProducer.codeLifetimeMinutes";
    private const string CameraMsKey       = "remoteProducer.cameraPreviewMs";
    private const string ConnectedKey      = "remoteProducer.connectedSeconds";
    private const string LastSeqKey        = "remoteProducer.lastSeq";

    private readonly IPreferences _prefs;
    private readonly ISecretStore _secrets;
    private readonly IDispatcher _dispatcher;
    private readonly IClock _clock;
    private readonly Func<IProducerRoom> _roomFactory;
    private readonly IProducerStudio _studio;
    /// <summary>
    /// Called on every broker post rather than captured once, so a studio key pasted into settings
    /// takes effect on the next request.
    /// </summary>
    private readonly Func<string> _bearer;
    /// <summary>Last accepted incoming sequence per producer; replays are dropped.</summary>
    private readonly Dictionary<string, double> _lastSeq;

    /// <summary>
    /// The current room. It is set only after Attach, and cleared by TearDownAsync or DropRoom;
    /// every send returns early while it is null.
    /// </summary>
    private IProducerRoom? _room;
    /// <summary>
    /// Cache for HostKey, so the secret store is read at most once per run after the key exists.
    /// </summary>
    private byte[]? _hostKey;
    /// <summary>
    /// Seeded with milliseconds since the Unix epoch, so each run starts above the numbers an
    /// earlier run sent, as long as that run sent fewer messages than the milliseconds that have
    /// passed since.
    /// </summary>
    private double _outgoingSeq;
    /// <summary>
    /// The user's intent to be connected. It is checked after each await in ConnectAsync and before
    /// every reconnect, so a disconnect during a connect abandons it.
    /// </summary>
    private bool _wantsConnection;
    /// <summary>
    /// Keeps a second setup transfer from starting while one is still sending parts.
    /// </summary>
    private bool _setupInFlight;
    /// <summary>
    /// Cancels the state, thumbnail and code loops together.
    /// </summary>
    private CancellationTokenSource? _loops;
    /// <summary>
    /// Cancels the broker polling started by ConnectProducer.
    /// </summary>
    private CancellationTokenSource? _pairing;
    /// <summary>
    /// Cancels the pending reconnect timer.
    /// </summary>
    private CancellationTokenSource? _reconnect;
    private bool _chatVisible;
    private readonly List<RemoteProducer> _producers = [];
    /// <summary>
    /// Producer id mapped to the time of its latest hello. Being a key here is what "online" means
    /// throughout.
    /// </summary>
    private readonly Dictionary<string, DateTime> _online = [];
    /// <summary>
    /// Joins from devices not yet known to be paired, replayed by MarkPairedAsync once pairing is
    /// confirmed.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _heldJoins = [];
    /// <summary>
    /// Device id mapped to the name the broker reported when pairing was confirmed in this process.
    /// </summary>
    private readonly Dictionary<string, string> _pairedDevices = [];
    /// <summary>
    /// Producer id mapped to the setup signature that producer is believed to hold. Only mirroring
    /// producers have an entry.
    /// </summary>
    private readonly Dictionary<string, string> _mirrorSetups = [];
    /// <summary>
    /// Producers who reported their view as not showing. They are skipped by the thumbnail loop.
    /// </summary>
    private readonly HashSet<string> _notLooking = [];
    /// <summary>
    /// One call being reassembled per producer: the call id, the method, and the assembler. A new
    /// callParts replaces an unfinished one.
    /// </summary>
    private readonly Dictionary<string, (JsonNode?, string, SetupAssembler)> _callAssemblers = [];
    /// <summary>
    /// Keyed by producer id, a colon and the message id. _incompleteOrder keeps insertion order so
    /// the oldest is evicted past eight.
    /// </summary>
    private readonly Dictionary<string, IncompleteChat> _incompleteChats = [];
    private readonly List<string> _incompleteOrder = [];
    /// <summary>
    /// Chat history, capped at the newest 50 by AppendChat.
    /// </summary>
    private readonly List<ControlRoomMessage> _chat = [];
    /// <summary>
    /// Join requests waiting for the studio to approve or decline them.
    /// </summary>
    private readonly List<ProducerRequest> _pending = [];
    /// <summary>
    /// The header of an inbound chat whose picture or voice parts are still arriving.
    /// </summary>
    private sealed class IncompleteChat
    {
        public required string Text;
        public int Parts;
        public bool IsPrivate;
        public bool IsAudio;
        public double? Duration;
        /// <summary>
        /// Part index mapped to bytes. A repeated index overwrites, so the count equals Parts only
        /// when every index has arrived.
        /// </summary>
        public readonly Dictionary<int, byte[]> Received = [];
    }
    /// <summary>
    /// The key handed to producers in the welcome. It is replaced on each connect and on each
    /// revoke.
    /// </summary>
    private string _mediaKey = ProducerCrypto.RandomSecret();

    /// <summary>Whether the Remote Producer module is unlocked.</summary>
    public Func<bool> ModuleUnlocked { get; set; } = () => true;

    /// <summary>
    /// Settings are read lazily from preferences, while stored sequences, producer records and the
    /// pairing choice are loaded here once.
    /// </summary>
    public RemoteProducerService(
        IPreferences prefs, ISecretStore secrets, IDispatcher dispatcher, IClock clock,
        Func<IProducerRoom> roomFactory, IProducerStudio studio, Func<string> bearer,
        Func<string> brokerBaseUrl, HttpClient? http = null)
    {
        _prefs = prefs;
        _secrets = secrets;
        _dispatcher = dispatcher;
        _clock = clock;
        _roomFactory = roomFactory;
        _studio = studio;
        _bearer = bearer;
        // The timeout is read through a lambda, so a changed RequestTimeoutSeconds applies to the
        // next request.
        Broker = new ProducerBroker(http ?? new HttpClient(), brokerBaseUrl, () => RequestTimeoutSeconds);
        _outgoingSeq = (clock.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
        _lastSeq    = LoadLastSeq();
        LoadProducers();
        LoadPairingChoice();
    }

    public ProducerBroker Broker { get; }

    /// <summary>Fires after any state change, on whichever thread changed it.</summary>
    public event Action? Changed;

    /// <summary>Fires <b>once</b> when a producer comes online — on the edge, not for
    /// every hello they send.</summary>
    public event Action<RemoteProducer>? ProducerArrived;

    // MARK: - Settings

    public bool Enabled
    {
        // Off until ConnectAsync or the user turns it on.
        get => _prefs.GetBool(EnabledKey, false);
        set { _prefs.SetBool(EnabledKey, value); Raise(); }
    }

    /// <summary>Connect when the app opens.</summary>
    public bool ConnectsAtLaunch
    {
        get => _prefs.GetBool(AtLaunchKey, true);
        set { _prefs.SetBool(AtLaunchKey, value); Raise(); }
    }

    public int PreviewFramesPerSecond
    {
        // Stored as a double and read back as an int, falling back to 15 when the value is missing
        // or not positive.
        get => Positive(FpsKey, 15);
        // Clamped to 1 through 30 before storing, so the stored value is always positive and the
        // fallback applies only when nothing is stored.
        set { _prefs.SetDouble(FpsKey, Math.Clamp(value, 1, 30)); Raise(); }
    }

    public int PreviewBitrateKbps
    {
        get => Positive(KbpsKey, 1500);
        set { _prefs.SetDouble(KbpsKey, Math.Clamp(value, 250, 8000)); Raise(); }
    }

    /// <summary>How long to wait for the guest server to answer.</summary>
    public double RequestTimeoutSeconds
    {
        // Positive truncates, so a stored 7.5 reads back as 7 seconds.
        get => Positive(TimeoutKey, 20);
        set { _prefs.SetDouble(TimeoutKey, Math.Clamp(value, 5d, 120d)); Raise(); }
    }

    /// <summary>How often the scene's state is broadcast, stored in milliseconds.</summary>
    public double StateIntervalSeconds
    {
        // Stored in milliseconds: setting 0.25 stores 250, which reads back as 250 / 1000 = 0.25
        // seconds.
        get => Positive(StateMsKey, 1000) / 1000.0;
        set { _prefs.SetDouble(StateMsKey, Math.Clamp(value, 0.25, 10d) * 1000); Raise(); }
    }

    public double ReconnectSeconds
    {
        get => Positive(ReconnectKey, 5);
        set { _prefs.SetDouble(ReconnectKey, Math.Clamp(value, 1d, 120d)); Raise(); }
    }

    /// <summary>How long before the broker retires a studio code.</summary>
    public int CodeLifetimeMinutes
    {
        // FetchCodeAsync sends this in seconds, so the default of 30 becomes lifetimeSeconds 1800.
        get => Positive(CodeMinutesKey, 30);
        set { _prefs.SetDouble(CodeMinutesKey, Math.Clamp(value, 1, 1440)); Raise(); }
    }

    public double CameraPreviewSeconds
    {
        get => Positive(CameraMsKey, 2000) / 1000.0;
        // Clamped to 0.5 through 30 seconds and stored as 500 through 30000 milliseconds.
        set { _prefs.SetDouble(CameraMsKey, Math.Clamp(value, 0.5, 30d) * 1000); Raise(); }
    }

    public int ConnectedSeconds
    {
        get => Positive(ConnectedKey, 6);
        set { _prefs.SetDouble(ConnectedKey, Math.Clamp(value, 1, 60)); Raise(); }
    }

    /// <summary>
    /// A missing key reads as 0 and falls back. A stored value below 1, such as 0.5, truncates to 0
    /// and also falls back.
    /// </summary>
    private int Positive(string key, int fallback)
        => (int)_prefs.GetDouble(key, 0) is var v && v > 0 ? v : fallback;

    // MARK: - Pairing choice

    /// <summary>Role given to the next completed pairing.</summary>
    public const string PairingRoleKey       = "remoteProducer.pairingRole";
    /// <summary>
    /// Stored as a JSON array of raw ability names, sorted by ordinal comparison.
    /// </summary>
    public const string PairingAbilitiesKey  = "remoteProducer.pairingAbilities";

    /// <summary>
    /// Defaults used until LoadPairingChoice finds a stored role that parses.
    /// </summary>
    private ProducerRole _pairingRole = ProducerRole.Junior;
    private HashSet<ProducerAbility> _pairingAbilities = ProducerAbilities.Preset(ProducerRole.Junior);

    public ProducerRole PairingRole
    {
        get => _pairingRole;
        // Persisted as the raw role name, which ProducerAbilities.ParseRole reads back at the next
        // launch.
        set { _pairingRole = value; _prefs.SetString(PairingRoleKey, ProducerAbilities.Raw(value)); Raise(); }
    }

    public IReadOnlySet<ProducerAbility> PairingAbilities
    {
        get => _pairingAbilities;
        set
        {
            // Copied into a new set, so a caller changing its own collection later does not change
            // the pairing choice.
            _pairingAbilities = [.. value];
            _prefs.SetString(PairingAbilitiesKey,
                new JsonArray(value.Select(a => ProducerAbilities.Raw(a)).Order(StringComparer.Ordinal)
                    .Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()).ToJsonString());
            Raise();
        }
    }

    private void LoadPairingChoice()
    {
        // With no readable stored role, the stored abilities are ignored as well, and the Junior
        // defaults stay.
        if (ProducerAbilities.ParseRole(_prefs.GetString(PairingRoleKey)) is not { } role) return;
        _pairingRole = role;
        // A stored array goes through Migrated. Anything that is not an array falls back to the
        // preset for the stored role.
        _pairingAbilities = JsonParse(_prefs.GetString(PairingAbilitiesKey)) is JsonArray a
            ? ProducerAbilities.Migrated(a.Select(n => n?.GetValue<string>() ?? ""))
            : ProducerAbilities.Preset(role);
    }

    /// <summary>A nil or mistyped payload reads as nothing rather than throwing.</summary>
    private static JsonNode? JsonParse(string? text)
    {
        // A null text becomes an empty string, which JsonNode.Parse rejects with a JsonException,
        // so null input also returns null.
        try { return JsonNode.Parse(text ?? ""); }
        catch (JsonException) { return null; }
    }

    // MARK: - Surface

    public IReadOnlyList<RemoteProducer> Producers => _producers;
    public IReadOnlyDictionary<string, DateTime> Online => _online;
    public bool IsConnected { get; private set; }
    public bool IsConnecting { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>The studio's own code, handed out by the guest server.</summary>
    public string? StudioCode { get; private set; }

    /// <summary>When the code lapses.</summary>
    public DateTime? CodeExpiresAt { get; private set; }

    public IReadOnlyList<ProducerRequest> PendingRequests => _pending;

    /// <summary>See StudioCode — this says <i>how</i> it failed.</summary>
    public string? CodeError { get; private set; }

    /// <summary>Kept <i>separate</i> from LastError because this one belongs
    /// on the request card.</summary>
    public string? ApprovalError { get; private set; }

    /// <summary>The producer number being paired with, while pairing runs.</summary>
    public string? WaitingForProducerNumber { get; private set; }
    public string? PairError { get; private set; }
    public PairingEvent? LastPairing { get; private set; }
    public IReadOnlyDictionary<string, string> PairedDevices => _pairedDevices;

    /// <summary>Shown to the connecting device on its welcome.</summary>
    public string StudioName => _studio.StudioName;

    public IReadOnlyList<ControlRoomMessage> ChatMessages => _chat;

    /// <summary>Chat that came while the chat wasn't open.</summary>
    public int UnreadChatCount { get; private set; }

    /// <summary>Why a send didn't happen, or null.</summary>
    public string? ChatError { get; private set; }

    /// <summary>Whether the studio is looking at chat. Reading chat is what clears its badge.</summary>
    public bool IsChatVisible
    {
        get => _chatVisible;
        // Opening the chat clears the badge. Closing it leaves the count at zero until new
        // producer chat arrives.
        set { _chatVisible = value; if (value) UnreadChatCount = 0; Raise(); }
    }

    /// <summary>Who a typed message goes to — null = everyone.</summary>
    public string? ChatTargetId { get; set; }

    /// <summary>The studio's private key, created and stored on first use.</summary>
    private byte[] HostKey
    {
        get
        {
            // The key is checked in order: cache, then the stored base64url value, then a new key.
            if (_hostKey is not null) return _hostKey;
            var stored = ProducerCrypto.Base64UrlDecode(_secrets.Get(SecretPrefix + "hostKey"));
            // A stored value that does not decode to exactly 32 bytes is ignored and overwritten
            // by a new key, which changes HostPublicKey and StudioId.
            if (stored is not null && stored.Length == 32) return _hostKey = stored;
            _hostKey = ProducerCrypto.NewPrivateKey();
            _secrets.Set(SecretPrefix + "hostKey", ProducerCrypto.Base64UrlEncode(_hostKey));
            return _hostKey;
        }
    }

    public string HostPublicKey => ProducerCrypto.PublicKey(HostKey);

    /// <summary>
    /// Derived from the public key, so the broker sees the same studio id for as long as the stored
    /// host key lasts.
    /// </summary>
    public string StudioId => ProducerCrypto.StudioId(HostPublicKey);

    /// <summary>The room the programme is published to, or null while offline.</summary>
    public IProducerRoom? ProgramRoom => IsConnected ? _room : null;

    /// <summary>Only while connected <i>and somebody there</i>.</summary>
    public bool WantsProgramFrames => IsConnected && _online.Count > 0;

    // MARK: - Connections

    public void StartIfEnabled()
    {
        // An auto-connect needs at least one producer that is not revoked. The connect task is
        // started and not awaited.
        if (Enabled && ConnectsAtLaunch && ModuleUnlocked() && _producers.Any(p => !p.IsRevoked))
            ConnectAsync();
    }

    /// <summary>
    /// Flow: fetch a room token that proves the studio key, make and attach a fresh room, connect
    /// with a new media key, then start the loops and re-assert approvals. A failure drops the room
    /// and either schedules a retry or stops wanting a connection.
    /// </summary>
    public async Task ConnectAsync()
    {
        // A second call while connected or connecting does nothing.
        if (IsConnected || IsConnecting) return;
        if (!ModuleUnlocked())
        {
            LastError = L10n.Get("Remote Producer needs its subscription. See Settings ▸ Feature Packs.");
            Raise();
            return;
        }
        Enabled = true;                // turning on turns it on
        _wantsConnection = true;
        IsConnecting = true;
        LastError = null;
        Raise();
        try
        {
            var token = await PostAsync("/producer/host-token", new JsonObject(), true);
            // DisconnectAsync may have run while the token request was in flight. Nothing has been
            // attached yet, so returning is enough.
            if (!_wantsConnection) return;
            if (Jn.Str(token, "url") is not { } url || Jn.Str(token, "token") is not { } accessToken)
                throw new ProducerNetworkException(L10n.Get("The guest server returned a token that could not be read."));
            // A new media key for every connection. Producers get it in their welcome.
            _mediaKey = ProducerCrypto.RandomSecret();
            var room = _roomFactory();
            // Handlers are attached before connecting, so events raised during the connect are
            // already routed to this service.
            Attach(room);
            _room = room;
            await room.ConnectAsync(url, accessToken,
                new ProducerRoomOptions(_mediaKey, true, PreviewFramesPerSecond, PreviewBitrateKbps),
                CancellationToken.None);
            // A disconnect during the connect already tore down, or will tear down, this room.
            if (!_wantsConnection) return;
            IsConnected = true;
            // SyncApprovalsAsync is not awaited; its refusals are swallowed inside it.
            StartLoops();
            SyncApprovalsAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LastError = ex.Message;
            DropRoom();
            // Only retryable errors keep _wantsConnection set. ScheduleReconnect checks that flag
            // before it arms a timer.
            if (ProducerBroker.IsRetryable(ex)) ScheduleReconnect();
            else _wantsConnection = false;
        }
        finally { IsConnecting = false; Raise(); }
    }

    /// <summary>Turns off, or goes away quietly on quit.</summary>
    public async Task DisconnectAsync(bool turnOff = true)
    {
        _wantsConnection = false;
        _reconnect?.Cancel();
        if (turnOff) Enabled = false;
        // Online producers are told "stopped" before teardown, because SendAsync needs _room,
        // which TearDownAsync clears.
        foreach (var p in _producers.Where(p => _online.ContainsKey(p.Id) && !p.IsRevoked).ToList())
            await SendAsync(new JsonObject { ["t"] = "disconnect", ["mode"] = "stopped" }, p);
        await TearDownAsync();
    }

    /// <summary>
    /// Clears connection-scoped state: loops, pairing, held joins, the code, pending requests,
    /// presence and half-received chats. Producer records, chat history and stored sequences stay.
    /// </summary>
    private async Task TearDownAsync()
    {
        _loops?.Cancel(); _loops = null;
        _pairing?.Cancel(); _pairing = null;
        WaitingForProducerNumber = null;
        _heldJoins.Clear();
        StudioCode = null;
        CodeExpiresAt = null;
        _pending.Clear();
        var room = _room;
        // Handlers are detached before the room is disconnected, so the room's own Disconnected
        // event cannot reach DroppedAsync and schedule a reconnect.
        if (room is not null) Detach(room);
        _room = null;
        if (room is not null)
        {
            // Errors from disconnecting are ignored, so the room is always disposed.
            try { await room.DisconnectAsync(); } catch (Exception ex) when (ex is not OperationCanceledException) { }
            room.Dispose();
        }
        _online.Clear();
        _incompleteChats.Clear();
        _incompleteOrder.Clear();
        IsConnected = false;
        Raise();
    }

    /// <summary>Drops a failed attempt's room and changes nothing else.</summary>
    private void DropRoom()
    {
        // Synchronous and quiet: no disconnect call, no presence changes. It is used after a
        // failed connect and on Dispose.
        if (_room is { } r) { Detach(r); r.Dispose(); }
        _room = null;
    }

    private void ScheduleReconnect()
    {
        // Does nothing after a deliberate disconnect or a non-retryable failure.
        if (!_wantsConnection) return;
        _reconnect?.Cancel();
        var cts = _reconnect = new CancellationTokenSource();
        // The wait is read now, so a setting changed during the delay applies to the next
        // reconnect only.
        var wait = ReconnectSeconds;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(wait), cts.Token); }
            catch (OperationCanceledException) { return; }
            _dispatcher.Post(() =>
            {
                // Rechecked on the dispatcher, because a cancel or a manual connect may have
                // happened after the delay finished.
                if (cts.IsCancellationRequested || !_wantsConnection || IsConnected) return;
                _ = ConnectAsync();
            });
        });
    }

    private void Attach(IProducerRoom room)
    {
        // Room events arrive on the room's own threads. The handlers only filter and then post to
        // the dispatcher.
        room.DataReceived += OnData;
        room.ParticipantDisconnected += OnLeft;
        room.Disconnected += OnDisconnected;
    }

    private void Detach(IProducerRoom room)
    {
        room.DataReceived -= OnData;
        room.ParticipantDisconnected -= OnLeft;
        room.Disconnected -= OnDisconnected;
    }

    // Rooms call back from their own threads.
    private void OnData(string identity, string topic, byte[] data)
    {
        // Data on any other topic is ignored.
        if (topic != "pelvalia.producer") return;
        _dispatcher.Post(() => ReceiveAsync(data, identity));
    }

    private void OnLeft(string identity)
    {
        // Only participants whose identity carries the producer prefix are tracked. The rest of
        // the identity is the producer id.
        if (!identity.StartsWith("producer-", StringComparison.Ordinal)) return;
        var id = identity["producer-".Length..];
        _dispatcher.Post(() =>
        {
            // Leaving the room takes the producer offline and drops any held join or pending
            // request from that device.
            _online.Remove(id);
            _heldJoins.Remove(id);
            _pending.RemoveAll(r => r.Id == id);
            Raise();
        });
    }

    private void OnDisconnected(string? error)
        => _dispatcher.Post(() => DroppedAsync(error));

    /// <summary>
    /// Tears down first, then records the room's error, so the message stays visible while a
    /// reconnect is pending.
    /// </summary>
    private async Task DroppedAsync(string? error)
    {
        await TearDownAsync();
        if (error is not null) LastError = error;
        // Reconnects only if the user still wants a connection. A drop after DisconnectAsync stays
        // down.
        ScheduleReconnect();
        Raise();
    }

    // MARK: - Loops
    // One loop each for state, camera thumbnails, and the studio code. Each
    // tick waits for the one before it, so a slow uplink delays the next tick
    // instead of stacking sends up behind it.
    private void StartLoops()
    {
        // Cancelling the previous source stops the loops of an earlier connection before new ones
        // start.
        _loops?.Cancel();
        var cts = _loops = new CancellationTokenSource();

        Loop(cts.Token, () => StateIntervalSeconds, async () =>
        {
            // Recomputed each tick, so producers who come online between ticks get state on the
            // next one.
            var audience = OnlineAudience();
            if (audience.Count == 0) return;     // nobody to tell
            await SendStateAsync(audience);
            // After the state is sent, mirroring producers whose setup signature is out of date
            // get a new setup.
            await SendSetupIfChangedAsync();
        });

        Loop(cts.Token, () => CameraPreviewSeconds, async () =>
        {
            // Paused producers and those not looking get no thumbnails.
            var audience = OnlineAudience()
                .Where(p => !p.IsPaused && !_notLooking.Contains(p.Id)).ToList();
            if (audience.Count > 0)
                await SendCameraPreviewsAsync(audience);
        });

        // The code loop is started and not awaited. It runs on the caller's context rather than
        // through the dispatcher.
        CodeLoopAsync(cts.Token);
    }

    /// <summary>
    /// Each tick is posted to the dispatcher, and the background task waits for it to finish before
    /// sleeping. The interval is read again after every tick and floored at 0.1 seconds. Exceptions
    /// from a tick are swallowed, so one failure never ends the loop.
    /// </summary>
    private void Loop(CancellationToken ct, Func<double> seconds, Func<Task> tick)
        => _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                var tcs = new TaskCompletionSource();
                _dispatcher.Post(async () =>
                {
                    // A tick queued just before cancellation is skipped, but the completion source
                    // is still set, so the loop can exit.
                    try { if (!ct.IsCancellationRequested) await tick(); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { }
                    finally { tcs.TrySetResult(); }
                });
                await tcs.Task;
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.1, seconds())), ct); }
                catch (OperationCanceledException) { break; }
            }
        });

    /// <summary>Fetches the studio code, then renews it near its expiry.</summary>
    private async Task CodeLoopAsync(CancellationToken ct)
    {
        // The first fetch asks for a new code. Every later fetch asks to renew it.
        var renew = false;
        while (!ct.IsCancellationRequested)
        {
            var wait = await FetchCodeAsync(renew);
            renew = true;
            // Floored at one second, so a zero or negative wait cannot spin the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, wait)), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One fetch, returning how long the loop should wait before the
    /// next.</summary>
    internal async Task<double> FetchCodeAsync(bool renew)
    {
        try
        {
            var resp = await PostAsync("/producer/code", new JsonObject
            {
                ["studioId"]        = StudioId,
                ["lifetimeSeconds"] = CodeLifetimeMinutes * 60,
                ["renew"]           = renew,
            });
            if (Jn.Str(resp, "code") is not { } code || Jn.Num(resp, "expiresAt") is not { } at)
                throw new ProducerNetworkException(L10n.Get("The guest server returned a studio code that could not be read."));
            StudioCode = code;
            // expiresAt is milliseconds since the Unix epoch.
            CodeExpiresAt = DateTime.UnixEpoch.AddMilliseconds(at);
            CodeError = null;
            Raise();
            // Floored at the request timeout.
            return Math.Max(RequestTimeoutSeconds, (CodeExpiresAt.Value - _clock.UtcNow).TotalSeconds - RequestTimeoutSeconds);
        }
        catch (Exception ex) when (ex is ProducerRefusedException or ProducerNetworkException)
        {
            CodeError = L10n.Get("Could not get a studio code: %@", ex.Message);
            Raise();
            // After a refusal or network failure, the loop tries again after one request timeout.
            return RequestTimeoutSeconds;
        }
    }

    /// <summary>
    /// Producers with presence that are not revoked. Paused producers are removed from _online by
    /// PauseAsync and are not let back in until they say hello unpaused.
    /// </summary>
    private List<RemoteProducer> OnlineAudience()
        => _producers.Where(p => _online.ContainsKey(p.Id) && !p.IsRevoked).ToList();

    // MARK: - Pairing

    /// <summary>Validates the producer's number and starts polling the broker to pair with it.</summary>
    public void ConnectProducer(string number)
    {
        // Only ASCII digits are kept: "12-34" becomes "1234".
        var digits = new string(number.Where(char.IsAsciiDigit).ToArray());
        // An earlier pairing attempt is cancelled even when the new number is then rejected.
        _pairing?.Cancel();
        PairError = null;
        // The expected length follows the current studio code, or 4 when there is none.
        var required = StudioCode?.Length ?? 4;
        if (digits.Length != required)
        {
            PairError = L10n.Get("Their number is %lld digits.", required);
            Raise();
            return;
        }
        WaitingForProducerNumber = digits;
        Raise();
        var cts = _pairing = new CancellationTokenSource();
        // Started without awaiting. Its outcome shows through WaitingForProducerNumber, PairError,
        // LastPairing or StudioNumberEntered.
        PairLoopAsync(digits, cts.Token);
    }

    /// <summary>
    /// Polls the broker until the device is paired, the number is refused for good, or pairing is
    /// cancelled. Each wait is the larger of the server's pollSeconds (or a quarter of the timeout)
    /// and twice the last request's duration. With a timeout of 20, no pollSeconds, and a request
    /// that took 3 seconds, the next poll comes after max(5, 6) = 6 seconds.
    /// </summary>
    private async Task PairLoopAsync(string digits, CancellationToken ct)
    {
        double retryAfter = 0;
        while (!ct.IsCancellationRequested)
        {
            if (retryAfter > 0)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(retryAfter), ct); }
                catch (OperationCanceledException) { break; }
            }
            var started = _clock.Monotonic;
            JsonObject ready;
            try
            {
                ready = await PostAsync("/producer/pair/connect", new JsonObject
                {
                    ["studioId"]       = StudioId,
                    ["producerNumber"] = digits,
                });
                // Checked after the await, so a pairing cancelled during the request does not go
                // on to admit the device.
                if (ct.IsCancellationRequested) break;
                if (Jn.Bool(ready, "paired") && Jn.Str(ready, "deviceId") is { } paired)
                {
                    WaitingForProducerNumber = null;
                    await MarkPairedAsync(paired, Jn.Str(ready, "name") ?? "", Jn.Str(ready, "publicKey"));
                    break;
                }
                var elapsed = _clock.Monotonic - started;
                var serverDelay = Jn.Num(ready, "pollSeconds") ?? RequestTimeoutSeconds / 4;
                retryAfter = Math.Max(serverDelay, 2 * elapsed.TotalSeconds);
            }
            catch (ProducerRefusedException ex) when (ex.IsStudioNumber)
            {
                WaitingForProducerNumber = null;
                Raise();
                StudioNumberEntered?.Invoke(digits);
                break;
            }
            catch (ProducerRefusedException ex) when (ex.Status is not 408 and not 429)
            {
                WaitingForProducerNumber = null;
                PairError = ex.Message;
                Raise();
                break;
            }
            catch (Exception ex) when (ex is ProducerRefusedException or ProducerNetworkException)
            {
                var delay = RequestTimeoutSeconds / 4;
                var elapsed = _clock.Monotonic - started;
                retryAfter = Math.Max(delay, 2 * elapsed.TotalSeconds);
            }
        }
    }

    /// <summary>Cancels with no banner — it was the user's own button.</summary>
    public void CancelPairing()
    {
        // Cancelling ends PairLoopAsync at its next check or delay, without setting PairError.
        _pairing?.Cancel(); _pairing = null;
        WaitingForProducerNumber = null;
        Raise();
    }

    /// <summary>Fires when the broker refuses the entered number as a studio number.</summary>
    public event Action<string>? StudioNumberEntered;

    /// <summary>Admits a broker-paired device with the pairing role and abilities.</summary>
    /// <remarks>
    /// Both sides hold each other's <b>public</b> key, so each derives the
    /// secret alone, by ECDH. Nothing secret moved.
    /// </remarks>
    public async Task MarkPairedAsync(string deviceId, string name, string? publicKey = null)
    {
        _pairedDevices[deviceId] = name;

        if (publicKey is not null && !_producers.Any(p => p.Id == deviceId && p.PublicKey == publicKey && !p.IsRevoked))
        {
            var secret = ProducerCrypto.DeriveSecret(HostKey, publicKey, deviceId);
            // A key that cannot be used yields no secret, so nothing is approved here. The held
            // join is still replayed below and is rejected there for the same reason.
            if (secret is not null)
            {
                var request = new ProducerRequest(deviceId, name.Length == 0 ? L10n.Get("Producer") : name, publicKey,
                                                  ProducerCrypto.Fingerprint(secret), _clock.UtcNow) { Secret = secret };
                Approve(request, PairingRole, PairingAbilities);
            }
        }
        // The id is in _pairedDevices by now, so the replayed join cannot be held again.
        if (_heldJoins.Remove(deviceId, out var held))
            await ReceiveJoinAsync(held, deviceId);

        LastPairing = new PairingEvent(deviceId, _clock.UtcNow);
        Raise();
    }

    /// <summary>A join from an unknown device: find out whether it paired
    /// <i>before</i> this process was running. A device not paired at all
    /// gets nothing back, and waits.</summary>
    private async Task AskServerAboutPairingAsync(string id)
    {
        // Started without awaiting by ReceiveJoinAsync. An unpaired answer leaves the join held
        // until the device is paired or leaves the room.
        try
        {
            var check = await PostAsync("/producer/pair/check", new JsonObject
            {
                ["studioId"] = StudioId,
                ["deviceId"] = id,
            });
            if (Jn.Bool(check, "paired"))
                await MarkPairedAsync(id, Jn.Str(check, "name") ?? "", Jn.Str(check, "publicKey"));
        }
        catch (Exception ex) when (ex is ProducerRefusedException or ProducerNetworkException)
        {
            // Quietly — the next join from this device asks again.
        }
    }

    /// <summary>Re-asserts every approved producer on connect. A refusal is
    /// dropped: this runs unattended.</summary>
    private async Task SyncApprovalsAsync()
    {
        // Runs one request at a time, for records that have a public key. Unlike Approve, it does
        // not send the key again.
        foreach (var p in _producers.Where(p => !p.IsRevoked && p.PublicKey is not null).ToList())
        {
            try
            {
                await PostAsync("/producer/approve", new JsonObject
                {
                    ["studioId"]   = StudioId,
                    ["producerId"] = p.Id,
                });
            }
            catch (Exception ex) when (ex is ProducerRefusedException or ProducerNetworkException)
            {
                // Non-fatal.
            }
        }
    }

    /// <summary>
    /// Removes the pending card, then updates the record with that id or creates one. It clears the
    /// id's stored sequence, saves, and confirms with the broker in the background. Then it sends
    /// the welcome, which carries the media key, and a first state. The welcome and state sends are
    /// not awaited.
    /// </summary>
    public RemoteProducer Approve(ProducerRequest request, ProducerRole role, IEnumerable<ProducerAbility> abilities)
    {
        _pending.RemoveAll(r => r.Id == request.Id);
        var producer = _producers.FirstOrDefault(p => p.Id == request.Id);
        if (producer is not null)
        {
            producer.Name = request.Name;
            producer.Set(role, abilities);
            producer.Secret = request.Secret;
            producer.PublicKey = request.PublicKey;
            producer.RevokedAt = null;      // pairing the same phone again un-revokes it
        }
        else
        {
            producer = new RemoteProducer { Id = request.Id, Name = request.Name, Secret = request.Secret,
                                            PublicKey = request.PublicKey, CreatedAt = _clock.UtcNow };
            producer.Set(role, abilities);
            _producers.Add(producer);
        }
        // Without this, a re-paired device whose sequence restarts low would have every message
        // dropped as a replay.
        _lastSeq.Remove(producer.Id);       // a re-pair may restart its outgoing sequence
        SaveLastSeq();
        SaveProducers();
        Raise();
        // The broker request runs off the dispatcher. Only the ApprovalError updates are posted
        // back to it.
        _ = Task.Run(async () =>
        {
            try
            {
                await PostAsync("/producer/approve", new JsonObject
                {
                    ["studioId"]   = StudioId,
                    ["producerId"] = request.Id,
                    ["publicKey"]  = request.PublicKey,
                });
                _dispatcher.Post(() =>
                {
                    ApprovalError = null;
                    Raise();
                });
            }
            catch (Exception e) when (e is ProducerRefusedException or ProducerNetworkException)
            {
                _dispatcher.Post(() =>
                {
                    ApprovalError = L10n.Get("%@ is approved on this computer, but the guest server did not confirm, so they will need the studio code again next time: %@",
                                             producer.Name, e.Message);
                    Raise();
                });
            }
        });

        SendWelcomeAsync(producer);
        SendStateAsync([producer]);    // present in the very next second
        return producer;
    }

    /// <summary>
    /// Nothing is recorded about the decline, so the device can send another join and show up as
    /// pending again.
    /// </summary>
    public void Decline(ProducerRequest request)
    {
        _pending.RemoveAll(r => r.Id == request.Id);
        _ = SendClearAsync(new JsonObject { ["t"] = "declined" }, request.Id);
        Raise();
    }

    public RemoteProducer? ActiveProducer(string id)
        => _producers.FirstOrDefault(p => p.Id == id && !p.IsRevoked);

    /// <summary>
    /// Flow: a join needs a public key from which a secret can be derived. A revoked record is told
    /// "declined", and a record with the same key is told it is approved. A device not known to be
    /// paired in this process is held while the broker is asked. Anything else becomes a pending
    /// request, answered "pending" with the host's public key so the device can derive the same
    /// secret.
    /// </summary>
    private async Task ReceiveJoinAsync(JsonObject message, string id)
    {
        var key = Jn.Str(message, "publicKey");
        if (key is null) return;
        var secret = ProducerCrypto.DeriveSecret(HostKey, key, id);
        if (secret is null) return;
        var name = (Jn.Str(message, "name") ?? "").Trim();
        // Names are trimmed and cut to 40 characters, so a 50-character name keeps its first 40.
        if (name.Length > 40) name = name[..40];

        var existing = _producers.FirstOrDefault(p => p.Id == id);
        if (existing is not null)
        {
            if (existing.IsRevoked)
            {
                await SendClearAsync(new JsonObject { ["t"] = "declined" }, id);
                return;
            }
            // A different key from a known device falls through and is treated as a new request,
            // which needs approval again.
            if (existing.PublicKey == key)
            {
                await SendClearAsync(new JsonObject { ["t"] = "joined", ["status"] = "approved",
                                                      ["publicKey"] = HostPublicKey }, id);
                return;
            }
        }
        if (!_pairedDevices.ContainsKey(id))
        {
            // Not paired with this process: hold the join and ask the server.
            _heldJoins[id] = message;
            AskServerAboutPairingAsync(id);
            return;
        }

        var paired = _pairedDevices[id];
        // Order of choice: the name in the join, then the name from pairing, then the generic
        // label.
        var displayName = name.Length > 0 ? name
                          : paired is { Length: > 0 } ? paired
                          : L10n.Get("Producer");
        var request = new ProducerRequest(id, displayName, key, ProducerCrypto.Fingerprint(secret),
                                          _clock.UtcNow) { Secret = secret };

        var index = _pending.FindIndex(r => r.Id == id);
        // A repeated join replaces the earlier request in place, keeping its position in the list.
        if (index >= 0) _pending[index] = request;
        else _pending.Add(request);
        Raise();
        await SendClearAsync(new JsonObject { ["t"] = "joined", ["status"] = "pending",
                                              ["publicKey"] = HostPublicKey }, id);
    }

    public void Update(string id, string name, ProducerRole role, IEnumerable<ProducerAbility> abilities)
    {
        // Only a known id is updated. Revoked records are updated too.
        if (_producers.FirstOrDefault(p => p.Id == id) is not { } producer) return;
        producer.Name = name;
        producer.Set(role, abilities);
        SaveProducers();
        // An online producer is sent a new welcome, so changed abilities reach its device without
        // a reconnect.
        if (_online.ContainsKey(id)) SendWelcomeAsync(producer);
        Raise();
    }

    /// <summary>Revokes a producer here and at the guest server, then rekeys
    /// the media for everyone still online.</summary>
    public async Task RevokeAsync(string id)
    {
        // The revocation is saved locally first. A broker failure only sets LastError and does not
        // undo it.
        if (_producers.FirstOrDefault(p => p.Id == id) is not { } producer) return;
        producer.RevokedAt = _clock.UtcNow;
        SaveProducers();
        // "revoked" is sent while the secret is still usable. SendAsync does not check presence,
        // so it goes out even to an offline producer while a room exists.
        await SendAsync(new JsonObject { ["t"] = "revoked" }, producer);
        _online.Remove(id);
        try
        {
            await PostAsync("/producer/revoke", new JsonObject
            {
                ["studioId"]   = StudioId,
                ["producerId"] = id,
            });
        }
        catch (Exception ex) when (ex is ProducerRefusedException or ProducerNetworkException)
        {
            LastError = L10n.Get("%@ is revoked on this computer, but the guest server did not confirm: %@",
                                 producer.Name, ex.Message);
        }
        // A new media key is set on the room and then sent to producers still online.
        // OnlineAudience excludes the revoked producer, which only knew the old key.
        _mediaKey = ProducerCrypto.RandomSecret();
        _room?.SetMediaKey(_mediaKey);
        foreach (var p in OnlineAudience())
            await SendAsync(new JsonObject { ["t"] = "rekey", ["mediaKey"] = _mediaKey }, p);
        Raise();
    }

    public async Task PauseAsync(string id)
    {
        // Pausing is saved, so it lasts across restarts. The producer's secret and the media key
        // are left as they are.
        if (_producers.FirstOrDefault(p => p.Id == id) is not { } producer) return;
        producer.IsPaused = true;
        SaveProducers();
        await SendAsync(new JsonObject { ["t"] = "disconnect", ["mode"] = "paused" }, producer);
        _online.Remove(id);
        // A private chat target that is no longer online is cleared, so typed messages go to
        // everyone.
        if (ChatTargetId == id) ChatTargetId = null;
        Raise();
    }

    public void LetBackIn(string id)
    {
        // Clears the flag only. The producer becomes online again with its next hello.
        if (_producers.FirstOrDefault(p => p.Id == id) is not { } producer) return;
        producer.IsPaused = false;
        SaveProducers();
        Raise();
    }

    /// <summary>Disconnects, revokes, then deletes the record — and with it
    /// the secret.</summary>
    public async Task UnpairAsync(string id)
    {
        // Order matters: the "unpaired" notice goes first, RevokeAsync then marks the record
        // revoked, and only a revoked record passes Delete's check.
        if (_producers.FirstOrDefault(p => p.Id == id) is not { } producer) return;
        await SendAsync(new JsonObject { ["t"] = "disconnect", ["mode"] = "unpaired" }, producer);
        await RevokeAsync(id);
        if (ChatTargetId == id) ChatTargetId = null;
        Delete(id);
    }

    public void Delete(string id)
    {
        var p = _producers.FirstOrDefault(p => p.Id == id);
        // Deleting an active producer does nothing, so a record can only leave the list once
        // revoked.
        if (p is null || !p.IsRevoked) return;      // pair again rather than un-revoke
        _producers.RemoveAll(p => p.Id == id);
        _lastSeq.Remove(id);
        SaveLastSeq();
        SaveProducers();
        Raise();
    }

    /// <summary>
    /// Flow: strip the identity prefix and parse the frame. A join goes to ReceiveJoinAsync.
    /// Anything else must belong to an active producer, open with that producer's secret, and carry
    /// a fresh sequence. Then it is handled by type.
    /// </summary>
    public async Task ReceiveAsync(byte[] data, string identity)
    {
        if (!identity.StartsWith("producer-", StringComparison.Ordinal)) return;
        var id = identity["producer-".Length..];

        var frame = Jn.Parse(data);
        if (frame is null) return;

        // join isn't sealed: it is precisely what establishes the key.
        if (Jn.Str(frame, "t") == "join")
        {
            await ReceiveJoinAsync(frame, id);
            return;
        }

        // The frame's "p" must match the room identity, so a frame naming another producer's id is
        // dropped before any decryption.
        if (ActiveProducer(id) is not { } producer || Jn.Str(frame, "p") != id) return;
        var message = ProducerCrypto.Open(frame, id, producer.Secret, "up");
        if (message is null) return;

        // A message is accepted only if its seq is above the last one stored. With no stored value
        // the floor is 0, so the first seq must be positive. A replayed or reordered older frame
        // is dropped.
        if (Jn.Num(message, "seq") is not { } seq || seq <= _lastSeq.GetValueOrDefault(id)) return;
        _lastSeq[id] = seq;
        // Saved on every accepted message, so the replay floor survives a restart.
        SaveLastSeq();

        var type = Jn.Str(message, "t");
        // Handled before the pause check, so a paused producer can still say goodbye and clear its
        // mirror and view state.
        if (type == "bye")
        {
            _online.Remove(id);
            _mirrorSetups.Remove(id);
            _notLooking.Remove(id);
            if (ChatTargetId == id) ChatTargetId = null;
            Raise();
            return;
        }
        // A paused producer gets nothing but a repeated "paused" disconnect in answer to a hello.
        if (producer.IsPaused)
        {
            if (type == "hello")
                await SendAsync(new JsonObject { ["t"] = "disconnect", ["mode"] = "paused" }, producer);
            return;
        }

        switch (type)
        {
            case "hello":
            {
                // Read before the update, so ProducerArrived fires only when a producer goes from
                // offline to online.
                var wasOnline = _online.ContainsKey(id);
                _online[id] = _clock.UtcNow;
                // Every hello gets a new welcome and state, so a reconnecting device has its media
                // key and the current scene at once.
                await SendWelcomeAsync(producer);
                await SendStateAsync([producer]);
                if (Jn.Bool(message, "mirror"))
                {
                    // Records the setup signature the device reports. A missing one is stored as
                    // empty, so any real signature counts as stale and a setup is sent.
                    _mirrorSetups[id] = Jn.Str(message, "setup") ?? "";
                    SendSetupIfChangedAsync();
                }
                else
                {
                    _mirrorSetups.Remove(id);
                    _notLooking.Remove(id);
                }
                // History is sent again on each hello, skipping private messages meant for other
                // producers.
                foreach (var m in _chat.Where(m => ShouldDeliver(m, id)).ToList())
                    await DeliverAsync(m, producer);
                Raise();
                if (!wasOnline) ProducerArrived?.Invoke(producer);
                break;
            }
            case "view":
            {
                // Only an explicit false marks the producer as not looking. A missing or
                // non-boolean value counts as looking.
                if (message["showing"] is JsonValue showing && showing.TryGetValue<bool>(out var isShowing) && !isShowing)
                    _notLooking.Add(id);
                else
                    _notLooking.Remove(id);
                break;
            }
            case "chat":
                await ReceiveChatAsync(message, producer);
                break;
            case "chatPart":
                await ReceiveChatPartAsync(message, producer);
                break;
            case "callParts":
            {
                // Begins a multi-part call. The call id's JSON text is the assembler's key, and
                // callPart must present the same key.
                if (Jn.Str(message, "method") is not { } method || message["id"] is not { } callId
                    || Jn.Num(message, "parts") is not { } parts) return;
                var assembler = new SetupAssembler();
                assembler.Begin(callId.ToJsonString(), (int)parts, "");
                // Cloned because the id is later put into the reply object, and a JSON node that
                // already has a parent cannot be added to another.
                _callAssemblers[id] = (callId.DeepClone(), method, assembler);
                break;
            }
            case "callPart":
            {
                if (!_callAssemblers.TryGetValue(id, out var call) || Jn.Num(message, "i") is not { } index
                    || Jn.Str(message, "data") is not { } encoded) return;
                byte[] bytes;
                try { bytes = Convert.FromBase64String(encoded); }
                catch (FormatException) { return; }
                // Returns the joined bytes only once every part has arrived, and null until then.
                var whole = call.Item3.Add(call.Item1?.ToJsonString() ?? "null", (int)index, bytes);
                if (whole is null) return;
                _callAssemblers.Remove(id);
                var raw = SetupWire.Decompress(whole);
                // If decompressing or parsing fails, the call still runs, with empty parameters.
                var parameters = raw is not null ? Jn.Parse(raw) ?? new JsonObject() : new JsonObject();
                await RunCallAsync(call.Item2, call.Item1, parameters, producer);
                break;
            }
            case "call":
            {
                if (Jn.Str(message, "method") is not { } method || message["id"] is not { } callId) return;
                // An absent or non-object params becomes an empty object.
                var parameters = Jn.Obj(message, "params")?.DeepClone() as JsonObject ?? new JsonObject();
                await RunCallAsync(method, callId.DeepClone(), parameters, producer);
                break;
            }
        }
    }

    /// <summary>Runs a producer's command through the studio, limited to what
    /// that producer is allowed, and answers with the result.</summary>
    private async Task RunCallAsync(string method, JsonNode? callId, JsonObject parameters, RemoteProducer producer)
    {
        // The text is read before the call, so it can be added to chat once the studio reports
        // success.
        var text = method == "transient_message" ? Jn.Str(parameters, "text")?.Trim() : null;
        // The studio decides which methods this producer may run, using the allowed list passed
        // here.
        var result = await _studio.ExecuteAsync(method, parameters, producer.Name, producer.AllowedMethods);
        // The reply echoes the call id and copies every field of the studio's result, with each
        // value cloned so it can be given a new parent.
        var reply = new JsonObject { ["t"] = "result", ["id"] = callId?.DeepClone() };
        foreach (var (key, value) in result)
            reply[key] = value?.DeepClone();
        await SendAsync(reply, producer);
        // A message sent to the screen also shows in chat.
        if (text is { Length: > 0 } && Jn.Bool(result, "ok"))
            await FinishChatAsync(Guid.NewGuid().ToString().ToUpperInvariant(), producer, Clip(text, 4000),
                                  null, null, null, true);
        // Every online producer gets new state after any call, since the call may have changed the
        // scene.
        await SendStateAsync(OnlineAudience());
    }

    private static string Clip(string text, int max)
        => text.Length <= max ? text : text[..max];

    /// <summary>
    /// A lead producer is sent every ability plus "goLive". Everyone else gets their own abilities,
    /// sorted by raw name. The welcome also carries the current media key.
    /// </summary>
    private async Task SendWelcomeAsync(RemoteProducer producer)
    {
        var abilities = new JsonArray();
        if (producer.IsLead)
        {
            foreach (var ability in ProducerAbilities.All)
                abilities.Add(ProducerAbilities.Raw(ability));
            abilities.Add("goLive");
        }
        else
        {
            foreach (var raw in producer.Abilities.Select(a => ProducerAbilities.Raw(a)).Order(StringComparer.Ordinal))
                abilities.Add(raw);
        }
        var versions = new JsonArray();
        foreach (var version in _studio.ScriptureVersions)
            versions.Add(version);
        await SendAsync(new JsonObject
        {
            ["t"] = "welcome",
            ["mediaKey"] = _mediaKey,
            ["name"] = producer.Name,
            ["isLead"] = producer.IsLead,
            ["role"] = ProducerAbilities.Title(producer.Role),
            ["abilities"] = abilities,
            ["studio"] = StudioName,
            ["setup"] = true,
            ["ptz"] = new JsonObject { ["maxMoveSeconds"] = _studio.MaxMoveSeconds },
            ["scriptureVersions"] = versions,
            ["movements"] = _studio.Movements(),
        }, producer);
    }

    /// <summary>A copy of the state without the parts this producer may not see.</summary>
    public static JsonObject Strip(JsonObject state, RemoteProducer producer)
    {
        // A deep copy, so removing keys for one producer never changes the snapshot shared with
        // the others.
        var stripped = (JsonObject)state.DeepClone();
        if (producer.IsLead) return stripped;
        foreach (var (ability, keys) in AbilityStateKeys)
        {
            if (producer.Abilities.Contains(ability)) continue;
            foreach (var key in keys) stripped.Remove(key);
        }
        if (!SportsAbilities.Any(producer.Abilities.Contains))
            stripped.Remove("sports");
        return stripped;
    }

    private async Task SendStateAsync(IReadOnlyList<RemoteProducer> audience)
    {
        // One snapshot per call, with the list of everyone online. It is then stripped separately
        // for each recipient.
        if (audience.Count == 0) return;
        var state = _studio.Snapshot();
        var present = new JsonArray();
        // The presence list covers all online producers, not only this call's audience.
        foreach (var p in OnlineAudience())
            present.Add(new JsonObject { ["name"] = p.Name, ["isLead"] = p.IsLead,
                                         ["role"] = ProducerAbilities.Title(p.Role) });
        state["producers"] = present;
        foreach (var p in audience)
            await SendAsync(new JsonObject { ["t"] = "state", ["state"] = Strip(state, p) }, p);
    }

    private async Task SendCameraPreviewsAsync(IReadOnlyList<RemoteProducer> audience)
    {
        foreach (var id in _studio.CameraIds())
        {
            // Each camera is captured once and its image shared by the whole audience. Cameras
            // that return nothing are skipped.
            var jpeg = await _studio.CameraPreviewJpegAsync(id, 6000);
            if (jpeg is null || jpeg.Length == 0) continue;
            var message = new JsonObject
            {
                ["t"] = "thumb",
                ["id"] = id.ToString("D").ToUpperInvariant(),
                ["data"] = Convert.ToBase64String(jpeg),
            };
            foreach (var p in audience)
                await SendAsync((JsonObject)message.DeepClone(), p);
        }
    }

    /// <summary>Sends the studio setup, in parts, to mirroring producers whose
    /// copy is out of date.</summary>
    private async Task SendSetupIfChangedAsync()
    {
        // Sends only to online, unpaused mirroring producers whose recorded signature differs from
        // the studio's current one.
        if (_setupInFlight || _mirrorSetups.Count == 0) return;
        var mirroring = OnlineAudience().Where(p => !p.IsPaused && _mirrorSetups.ContainsKey(p.Id)).ToList();
        if (mirroring.Count == 0) return;
        var signature = _studio.SetupSignature();
        var stale = mirroring.Where(p => _mirrorSetups[p.Id] != signature).ToList();
        if (stale.Count == 0) return;
        _setupInFlight = true;
        try
        {
            var payload = _studio.SetupPayload();
            // Compression runs on the thread pool. The flag stays set until every send is done, so
            // ticks meanwhile return early.
            var compressed = await Task.Run(() => SetupWire.Compress(payload));
            var parts = SetupWire.Split(compressed, 6000);
            // One transfer id covers all recipients of this round.
            var sid = Guid.NewGuid().ToString().ToUpperInvariant();
            foreach (var p in stale)
            {
                // Recorded before the parts are sent. A later hello that reports another signature
                // changes the entry and stops the part loop below.
                _mirrorSetups[p.Id] = signature;
                await SendAsync(new JsonObject { ["t"] = "setup", ["sid"] = sid, ["parts"] = parts.Count,
                                                 ["sig"] = signature }, p);
                for (var i = 0; i < parts.Count; i++)
                {
                    // Stops sending parts once the producer goes offline or a newer setup state is
                    // recorded for it.
                    if (!_online.ContainsKey(p.Id) || _mirrorSetups.GetValueOrDefault(p.Id) != signature) break;
                    await SendAsync(new JsonObject { ["t"] = "setupPart", ["sid"] = sid, ["i"] = i,
                                                     ["data"] = Convert.ToBase64String(parts[i]) }, p);
                }
            }
        }
        finally { _setupInFlight = false; }
    }

    /// <summary>Whether this message should reach this producer. A private
    /// one is for one producer and nobody else.</summary>
    public static bool ShouldDeliver(ControlRoomMessage message, string producerId)
        => !message.IsPrivate || message.PeerId == producerId;

    /// <summary>Who a message is relayed to, besides the studio's own
    /// window. The speaker is skipped.</summary>
    public IReadOnlyList<RemoteProducer> RelayAudience(ControlRoomMessage message, string? excluding)
        => message.IsPrivate
            ? []
            : _producers.Where(p => !p.IsRevoked && !p.IsPaused && _online.ContainsKey(p.Id) && p.Id != excluding).ToList();

    /// <summary>Sends a chat message from the studio to everyone, or privately
    /// to one online producer.</summary>
    public void SendChat(string text, byte[]? jpeg = null, byte[]? voice = null, double? voiceSeconds = null,
                         string? producerId = null)
    {
        // Ceiling division into 6000-byte parts: 13000 bytes gives (13000 + 5999) / 6000 = 3. The
        // limit of 64 parts allows up to 384000 bytes.
        static int Parts(byte[] bytes) => (bytes.Length + 6000 - 1) / 6000;

        var body = Clip(text.Trim(), 4000);
        // A message with only whitespace is still sent if it carries a picture or voice note.
        if (body.Length == 0 && jpeg is null && voice is null) return;
        if (!IsConnected)
        {
            ChatError = L10n.Get("Not connected. Turn on Remote Producer in Control Room first.");
            Raise();
            return;
        }
        RemoteProducer? recipient = null;
        if (producerId is not null)
        {
            var target = ActiveProducer(producerId);
            if (target is null || !_online.ContainsKey(producerId))
            {
                ChatError = L10n.Get("That producer is not online, so a private message can't reach them.");
                Raise();
                return;
            }
            recipient = target;
        }
        if (jpeg is not null && Parts(jpeg) > 64)
        {
            ChatError = L10n.Get("That picture is too large to send. Try a smaller one.");
            Raise();
            return;
        }
        if (voice is not null && Parts(voice) > 64)
        {
            ChatError = L10n.Get("That voice message is too long to send. Record a shorter one.");
            Raise();
            return;
        }
        ChatError = null;
        // The id is built from 16 hex characters taken from two GUIDs.
        var message = new ControlRoomMessage(
            Guid.NewGuid().ToString("N")[..12] + Guid.NewGuid().ToString("N")[..4],
            StudioName, "studio", _clock.UtcNow, body)
        {
            ImageData = jpeg, IsPrivate = recipient is not null, PeerId = recipient?.Id,
            PeerName = recipient?.Name, Audio = voice, Duration = voiceSeconds,
        };
        // The studio's own messages never count as unread.
        AppendChat(message, false);
        if (recipient is null)
        {
            // A broadcast excludes nobody, since the studio is not a producer.
            RelayAsync(message, null);
            return;
        }
        DeliverAsync(message, recipient);
    }

    private void AppendChat(ControlRoomMessage message, bool countsAsUnread)
    {
        // A message whose id is already in history is ignored.
        if (_chat.Any(m => m.Id == message.Id)) return;
        _chat.Add(message);
        // Only the newest 50 messages are kept.
        if (_chat.Count > 50) _chat.RemoveRange(0, _chat.Count - 50);
        if (countsAsUnread && !IsChatVisible) UnreadChatCount++;
        Raise();
    }

    // MARK: Inbound

    /// <summary>A chat header. With no parts it is complete; otherwise its
    /// parts are awaited, at most eight messages at a time.</summary>
    private async Task ReceiveChatAsync(JsonObject message, RemoteProducer producer)
    {
        var mid = Jn.Str(message, "mid");
        if (mid is null || mid.Length > 64) return;
        var text = Clip(Jn.Str(message, "text") ?? "", 4000);
        var parts = (int)Math.Clamp(Jn.Num(message, "parts").GetValueOrDefault(), 0d, 64d);
        var isPrivate = Jn.Bool(message, "private");
        if (parts == 0)
        {
            if (text.Length == 0) return;
            await FinishChatAsync(mid, producer, text, null, null, null, isPrivate);
            return;
        }
        var key = producer.Id + ":" + mid;
        // A repeated header keeps its place in the eviction order but replaces the entry, dropping
        // any parts already received.
        if (!_incompleteChats.ContainsKey(key)) _incompleteOrder.Add(key);
        _incompleteChats[key] = new IncompleteChat
        {
            Text = text, Parts = parts, IsPrivate = isPrivate,
            IsAudio = Jn.Str(message, "mime") == "audio/mp4",
            Duration = Jn.Num(message, "duration"),
        };
        // A ninth unfinished message evicts the oldest, whose later parts are then ignored.
        while (_incompleteOrder.Count > 8)
        {
            _incompleteChats.Remove(_incompleteOrder[0]);
            _incompleteOrder.RemoveAt(0);
        }
    }

    private async Task ReceiveChatPartAsync(JsonObject message, RemoteProducer producer)
    {
        if (Jn.Str(message, "mid") is not { } mid || Jn.Num(message, "i") is not { } index
            || Jn.Str(message, "data") is not { } encoded) return;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(encoded); }
        catch (FormatException) { return; }
        // Parts over 6000 bytes, parts with no matching header, and indexes outside 0 to Parts - 1
        // are dropped.
        if (bytes.Length > 6000) return;
        var key = producer.Id + ":" + mid;
        var i = (int)index;
        if (!_incompleteChats.TryGetValue(key, out var chat) || i < 0 || i >= chat.Parts) return;
        chat.Received[i] = bytes;
        if (chat.Received.Count != chat.Parts) return;
        _incompleteChats.Remove(key);
        _incompleteOrder.Remove(key);
        // Joined in index order, so parts arriving as 2, 0, 1 are joined as 0, 1, 2.
        var whole = Enumerable.Range(0, chat.Parts).SelectMany(n => chat.Received[n]).ToArray();
        await FinishChatAsync(mid, producer, chat.Text, chat.IsAudio ? null : whole, chat.IsAudio ? whole : null,
                              chat.Duration, chat.IsPrivate);
    }

    /// <summary>
    /// Adds a producer's finished chat to history as unread, then relays it to the other online
    /// producers, skipping the sender.
    /// </summary>
    private async Task FinishChatAsync(string mid, RemoteProducer producer, string text, byte[]? image,
                                       byte[]? audio, double? duration, bool isPrivate)
    {
        // A message id already in history is dropped, so a resent message is not shown or relayed
        // twice.
        if (_chat.Any(m => m.Id == mid)) return;
        var message = new ControlRoomMessage(mid, producer.Name, "producer", _clock.UtcNow, text)
        {
            ImageData = image, Audio = audio, Duration = duration, IsPrivate = isPrivate,
            PeerId = isPrivate ? producer.Id : null, PeerName = isPrivate ? producer.Name : null,
        };
        AppendChat(message, true);
        await RelayAsync(message, producer.Id);
    }

    private async Task RelayAsync(ControlRoomMessage message, string? excluding)
    {
        foreach (var p in RelayAudience(message, excluding))
            await DeliverAsync(message, p);
    }

    /// <summary>Sends a chat message to one producer: a header, then any
    /// picture or voice note in parts.</summary>
    private async Task DeliverAsync(ControlRoomMessage message, RemoteProducer producer)
    {
        // A voice note takes priority over a picture when both are set.
        var blob = message.Audio ?? message.ImageData;
        const int size = 6000;
        // Example: a 13000-byte picture gives 3 parts, sliced as 0–6000, 6000–12000 and
        // 12000–13000.
        var parts = blob is null ? 0 : (blob.Length + size - 1) / size;
        var header = new JsonObject
        {
            ["t"] = "chat",
            ["mid"] = message.Id,
            ["text"] = message.Text,
            ["parts"] = parts,
            ["from"] = message.From,
            ["fromRole"] = message.FromRole,
        };
        // The date goes out as whole milliseconds since the Unix epoch.
        header["at"] = (long)(message.Date - DateTime.UnixEpoch).TotalMilliseconds;
        if (parts > 0) header["mime"] = message.Audio is not null ? "audio/mp4" : "image/jpeg";
        if (message.IsPrivate) header["private"] = true;
        if (message.Duration is { } duration && message.Audio is not null) header["duration"] = duration;
        await SendAsync(header, producer);
        for (var i = 0; i < parts; i++)
        {
            var chunk = blob![(i * size)..Math.Min(blob.Length, (i + 1) * size)];
            await SendAsync(new JsonObject { ["t"] = "chatPart", ["mid"] = message.Id, ["i"] = i,
                                             ["data"] = Convert.ToBase64String(chunk) }, producer);
        }
    }

    // MARK: - Sending

    /// <summary>Unsealed — only for answers to a join, before there is a key.</summary>
    private async Task SendClearAsync(JsonObject message, string producerId)
    {
        var room = _room;
        if (room is null) return;
        // Plain UTF-8 JSON sent to the one participant whose identity has the producer prefix.
        // Send errors are ignored.
        try { await room.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), "producer-" + producerId); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>
    /// Writes the next outgoing seq into the message itself, seals it with the producer's secret
    /// for the "down" direction, and sends it only to that producer. If sealing fails or the room
    /// throws, the message is dropped silently.
    /// </summary>
    private async Task SendAsync(JsonObject message, RemoteProducer producer)
    {
        var room = _room;
        if (room is null) return;
        // The counter goes up even when sealing then fails, so numbers sent to a producer can skip
        // but never repeat.
        _outgoingSeq++;
        message["seq"] = _outgoingSeq;
        var sealedMessage = ProducerCrypto.Seal(message, producer.Id, producer.Secret, "down", null);
        if (sealedMessage is null) return;
        try { await room.SendAsync(Encoding.UTF8.GetBytes(sealedMessage.ToJsonString()), "producer-" + producer.Id); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>Posts to the guest server with the studio's bearer, resolved
    /// at call time. When proving the studio key, the body also carries the
    /// studio's public key and its signature over the bearer.</summary>
    private async Task<JsonObject> PostAsync(string path, JsonObject body, bool provingStudioKey = false)
    {
        var bearer = _bearer();
        // An empty bearer fails at once with a 401-style refusal, without contacting the broker.
        if (bearer.Length == 0)
            throw new ProducerRefusedException(401, L10n.Get("No studio key. Paste the one from the guest server into Settings ▸ Streaming ▸ Remote Guests."), false);
        if (provingStudioKey)
        {
            body["studioKey"]       = HostPublicKey;
            // Signs the bearer with the host key, binding the request to this studio's identity.
            body["studioSignature"] = ProducerCrypto.StudioSignature(HostKey, bearer);
        }
        var (status, json) = await Broker.PostAsync(path, body, bearer, default);
        // Check turns the status and body into the result object, or throws the refusal or network
        // exceptions handled by the callers.
        return ProducerBroker.Check(status, json);
    }

    // MARK: - Storage

    private void LoadProducers()
    {
        // Missing or unreadable storage leaves the list empty. Entries that FromJson rejects are
        // skipped.
        if (JsonParse(_secrets.Get(SecretPrefix + "producers")) is not JsonArray stored) return;
        foreach (var item in stored.OfType<JsonObject>())
            if (RemoteProducer.FromJson(item) is { } producer)
                _producers.Add(producer);
    }

    /// <summary>
    /// The whole list, secrets included, is rewritten to the secret store on every change.
    /// </summary>
    private void SaveProducers()
        => _secrets.Set(SecretPrefix + "producers",
            new JsonArray(_producers.Select(p => (JsonNode?)p.ToJson()).ToArray()).ToJsonString());

    private Dictionary<string, double> LoadLastSeq()
    {
        var seqs = new Dictionary<string, double>();
        // Entries whose values are not numbers are skipped.
        if (JsonParse(_prefs.GetString(LastSeqKey)) is JsonObject stored)
            foreach (var (key, value) in stored)
                if (value is JsonValue v && v.TryGetValue<double>(out var seq))
                    seqs[key] = seq;
        return seqs;
    }

    private void SaveLastSeq()
    {
        var stored = new JsonObject();
        foreach (var (key, seq) in _lastSeq)
            stored[key] = seq;
        // Stored in preferences, not the secret store, and rewritten on every accepted message.
        _prefs.SetString(LastSeqKey, stored.ToJsonString());
    }

    /// <summary>
    /// Handlers run at once, on the thread that made the change.
    /// </summary>
    private void Raise() => Changed?.Invoke();

    /// <summary>
    /// Cancels everything and disposes of the room without telling producers or waiting for the
    /// room to disconnect.
    /// </summary>
    public void Dispose()
    {
        _loops?.Cancel();
        _pairing?.Cancel();
        _reconnect?.Cancel();
        DropRoom();
    }

    /// <summary>State keys a producer sees only with the matching ability.</summary>
    private static readonly Dictionary<ProducerAbility, string[]> AbilityStateKeys = new()
    {
        [ProducerAbility.Audio]    = ["audio"],
        [ProducerAbility.Cameras]  = ["ptz"],
        [ProducerAbility.Graphics] = ["ticker", "scripture"],
    };

    /// <summary>Any one of these shows the sports state.</summary>
    private static readonly ProducerAbility[] SportsAbilities =
        [ProducerAbility.Scorekeeper, ProducerAbility.Commercials, ProducerAbility.Replays];
}
