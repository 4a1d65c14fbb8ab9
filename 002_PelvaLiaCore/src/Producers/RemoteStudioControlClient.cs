using System.Text;
using System.Text.Json.Nodes;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Producers;

/// The Producer side of Remote Control: pairing with a studio through the
/// broker, the sealed session in the studio's room, the mirror of what the
/// studio publishes, and the actions sent back over it.
public sealed class RemoteStudioControlClient : IDisposable
{
    // ---- Durable state. Survives quitting and reopening. --------------------

    /// This Producer's key and pairing, in the secret store as one JSON blob.
    private const string DeviceKey = "com.talsafen.pelvalia.remotecontrol/device";
    private const string TimeoutKey = "remoteControl.requestTimeoutSeconds";
    private const string NameKey = "remoteControl.displayName";

    // ---- Collaborators. ------------------------------------------------------

    private readonly IPreferences _prefs;
    private readonly ISecretStore _secrets;
    private readonly IDispatcher _dispatcher;
    private readonly IClock _clock;
    private readonly Func<IProducerRoom> _roomFactory;
    /// This computer's own studio id, so it never pairs with itself. Empty
    /// when there is none.
    private readonly Func<string> _ownStudioId;
    /// The name used for this computer when none is stored.
    private readonly Func<string> _defaultName;

    // ---- Session. --------------------------------------------------------------

    private RemoteStudioDevice _device;
    private IProducerRoom _room;
    private RemoteProducer _producer;
    private double _sequenceOut;
    private double _joinSeconds;
    private double _roundTripSeconds;
    private double _stateGapSeconds;
    private double _lastStateAt;
    private readonly ProducerSequence _sequenceIn = new();
    private readonly SetupAssembler _setupAssembler = new();
    private readonly Dictionary<int, (TaskCompletionSource<CallReply> Completion, double Start)> _pendingCalls = new();
    private readonly HashSet<string> _actionsOnTheirWay = new();
    private readonly Dictionary<string, RemoteStudioAction> _newestWaitingAction = new();
    private int _nextCallId = 1;

    private double Now => _clock.Monotonic.TotalSeconds;

    // ---- What the state machine owns. ----------------------------------------

    public RemoteStudioPhase Phase { get; private set; } = RemoteStudioPhase.Idle;
    public string MyNumber { get; private set; } = "";
    public string Fingerprint { get; private set; } = "";
    /// The studio's name from its welcome. "" until then.
    public string StudioName { get; private set; } = "";
    public IReadOnlySet<ProducerAbility> Abilities { get; private set; } = new HashSet<ProducerAbility>();
    public string RoleTitle { get; private set; } = "";
    public RemoteStudioState State { get; private set; } = new();

    public bool IsConnected => Phase.IsSession;

    /// Whether the screen offers to reconnect. RemoteStudioPhase decides.
    public bool OffersReconnect =>
        RemoteStudioPhase.OffersReconnect(Phase, RemembersStudio, LinkLost);

    /// The link is down and will be retried.
    public bool LinkLost { get; private set; }

    /// When the broker's number expires. It is registered again before then
    /// while it is still shown.
    public DateTime? NumberExpiresAt { get; private set; }

    /// Whether the studio's welcome marked this Producer as its lead.
    public bool IsLead { get; private set; }

    /// Whether the studio's welcome allows going live. Actions check it.
    public bool CanGoLive { get; private set; }

    /// Why the last call failed. Null when it did not; the caller reads this
    /// right after CallAsync returns.
    public string LastCallError { get; private set; }

    /// No state has arrived for longer than the usual gap between states.
    public bool IsStale { get; private set; }

    /// Whether a paired studio is stored for this device.
    public bool RemembersStudio => _device?.RemembersStudio ?? LoadDevice().RemembersStudio;

    /// Why the last pairing attempt did not go through. Null when there is
    /// nothing to say.
    public string PairingNotice { get; private set; }

    /// What is wrong while the session waits on the studio. Null while
    /// nothing is.
    public string WaitingNotice { get; private set; }

    /// Every definition the studio has published, applied. Null until the
    /// first one arrives.
    public JsonObject Setup { get; private set; }

    /// The fraction of Setup that has arrived while it is still on its way.
    public double SetupProgress => _setupAssembler.Progress;

    /// Set when a published setup could not be read, or the studio cannot
    /// send one. The link is still up.
    public string SetupTrouble { get; private set; }

    // ---- Declared to the studio. ---------------------------------------------

    /// Whether the screen is showing. The studio is told, and hiding it drops
    /// the stored stills.
    public bool IsShowing
    {
        get => _showing;
        set
        {
            if (_showing == value)
            {
                return;
            }
            _showing = value;
            if (!value)
            {
                // A still from before it was hidden is a still of an old
                // programme now, and must not be what the screen shows the
                // next time it opens.
                lock (_cameraPictures) { _cameraPictures.Clear(); }
            }
            TellStudioWhetherShowing();
            Raise();
        }
    }

    private bool _showing;
    private string _setupSignature = "";

    /// The last still each camera sent. Replaced as the next arrives, so it
    /// holds one picture per camera, never an archive.
    private readonly Dictionary<Guid, byte[]> _cameraPictures = new();

    /// A camera's last still, or null.
    public byte[] CameraPicture(Guid sourceId)
    {
        lock (_cameraPictures)
        {
            return _cameraPictures.GetValueOrDefault(sourceId);
        }
    }

    // ---- Wire. ---------------------------------------------------------------

    private readonly ProducerBroker _broker;

    /// The broker this client pairs through.
    public ProducerBroker Broker => _broker;

    public event Action Changed;

    /// Program frames from the studio's room, as BGRA with width and height.
    public event Action<byte[], int, int> ProgramFrame;

    // ---- The phase machine's state. -------------------------------------------

    private void Apply(RemoteStudioEvent e)
    {
        Phase = RemoteStudioPhase.Reduce(Phase, e);
        switch (e.Kind)
        {
            case RemoteStudioEventKind.LinkLost:
            case RemoteStudioEventKind.RetryScheduled:
            case RemoteStudioEventKind.Rejoining:
            case RemoteStudioEventKind.Connecting:
            case RemoteStudioEventKind.NumberExpired:
                LinkLost = true;
                break;
            case RemoteStudioEventKind.Welcome:
                LinkLost = false;
                break;
        }
        Raise();
    }

    /// The name the studio sees for this computer, at most 40 characters.
    public string DisplayName
    {
        get
        {
            var stored = _prefs.GetString(NameKey) ?? "";
            var name = stored.Length > 0 ? stored : _defaultName();
            // Lengths count UTF-16 code units.
            return name.Length <= 40 ? name : name[..40];
        }
        set
        {
            _prefs.SetString(NameKey, value.Length > 40 ? value[..40] : value);
            Raise();
        }
    }

    /// How long to wait for an answer before calling a call failed: 20
    /// seconds unless set, kept between 5 and 120.
    public double RequestTimeoutSeconds
    {
        get
        {
            var stored = _prefs.GetDouble(TimeoutKey, 0);
            return stored > 0 ? stored : 20;
        }
        set { _prefs.SetDouble(TimeoutKey, Math.Clamp(value, 5, 120)); Raise(); }
    }

    public RemoteStudioControlClient(
        IPreferences prefs,
        ISecretStore secrets,
        IDispatcher dispatcher,
        IClock clock,
        Func<IProducerRoom> roomFactory,
        Func<string> brokerBaseUrl,
        Func<string> ownStudioId,
        Func<string> defaultName = null,
        System.Net.Http.HttpClient http = null)
    {
        _prefs = prefs;
        _secrets = secrets;
        _dispatcher = dispatcher;
        _clock = clock;
        _roomFactory = roomFactory;
        _ownStudioId = ownStudioId;
        _defaultName = defaultName ?? (() => Environment.MachineName);
        // The timeout is read on each request, so a change applies to the next one.
        _broker = new ProducerBroker(http ?? new System.Net.Http.HttpClient(),
                                     brokerBaseUrl, () => RequestTimeoutSeconds);
    }

    // ---- Screens. --------------------------------------------------------------

    /// Show the screen and open the link.
    public void Show()
    {
        IsShowing = true;
        Open();
    }

    public void Pair(string studioNumber)
    {
        IsShowing = true;
        switch (Phase.Kind)
        {
            // While registering, the number is kept and RegisterAsync connects with it once the
            // number is shown.
            case RemoteStudioPhaseKind.ShowNumber:
                Connect(studioNumber);
                break;
            case RemoteStudioPhaseKind.Registering:
                _pendingStudioNumber = studioNumber;
                break;
            case RemoteStudioPhaseKind.Idle:
            case RemoteStudioPhaseKind.Declined:
            case RemoteStudioPhaseKind.Revoked:
            case RemoteStudioPhaseKind.SentAway:
            // From a finished or failed state, pairing starts afresh even when a studio is
            // remembered. Other phases ignore the number.
            case RemoteStudioPhaseKind.Failed:
                _pendingStudioNumber = studioNumber;
                Open(pairingFresh: true);
                break;
        }
    }

    private string _pendingStudioNumber;

    /// Open the link: rejoin a remembered studio, or register for a new
    /// number. Does nothing while a pairing or session is already under way.
    public void Open(bool pairingFresh = false)
    {
        switch (Phase.Kind)
        {
            case RemoteStudioPhaseKind.Idle:
            case RemoteStudioPhaseKind.Declined:
            case RemoteStudioPhaseKind.Revoked:
            case RemoteStudioPhaseKind.SentAway:
            case RemoteStudioPhaseKind.Failed:
                break;
            default:
                return;
        }
        // Start again from Idle.
        _leaving = false;
        PairingNotice = null;
        // Reset directly so the Opened event always starts from Idle, whatever phase ended the
        // last session.
        Phase = RemoteStudioPhase.Idle;
        Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Opened));

        _device = LoadDevice();
        if (_device.RemembersStudio && !pairingFresh)
        {
            RejoinRememberedAsync();
            return;
        }
        RegisterAsync();
    }

    // ---- This device's own key and pairing, in the secret store. ---------------

    private RemoteStudioDevice LoadDevice()
    {
        var stored = _secrets.Get(DeviceKey);
        if (stored != null)
        {
            // An unreadable blob, or one without a key, is replaced by a new device. Its pairing
            // is lost.
            var parsed = Jn.Parse(Encoding.UTF8.GetBytes(stored));
            if (parsed != null)
            {
                var device = RemoteStudioDevice.FromJson(parsed);
                if (device?.Key != null)
                {
                    return device;
                }
            }
        }
        var fresh = RemoteStudioDevice.Make();
        SaveDevice(fresh);
        return fresh;
    }

    private void SaveDevice(RemoteStudioDevice d)
    {
        _secrets.Set(DeviceKey, d.ToJson().ToJsonString());
    }

    private void ClearStudio()
    {
        if (_device == null)
        {
            return;
        }
        // StudioId is set to null, so RejoinBody sends no studioId.
        _device = _device with { StudioId = null, Room = "" };
        SaveDevice(_device);
    }

    // ---- Registration, renewal and expiry. ------------------------------------

    public async Task RegisterAsync()
    {
        var device = _device;
        if (device == null)
        {
            return;
        }
        // Passing through NumberExpired also sets LinkLost, so a failed registration still counts
        // as a link to retry.
        Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.NumberExpired));
        try
        {
            var (status, body) = await _broker.PostAsync(
                "/producer/pair/register",
                new JsonObject
                {
                    ["deviceId"] = device.Id,
                    ["publicKey"] = device.PublicKey,
                    ["name"] = DisplayName,
                });
            if (status is < 200 or >= 300 || Jn.Str(body, "number") is not { } number)
            {
                Phase = RemoteStudioPhase.Failed(Jn.Str(body, "error") ?? $"HTTP {status}");
                Raise();
                return;
            }
            MyNumber = number;
            var expiresAt = Jn.Num(body, "expiresAt") ?? 0;
            // expiresAt is milliseconds since the Unix epoch. A missing or zero value leaves no
            // expiry, and ScheduleRenewal then schedules nothing.
            NumberExpiresAt = expiresAt > 0
                ? DateTime.UnixEpoch.AddMilliseconds(expiresAt)
                : null;
            Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Registered));
            ScheduleRenewal();
            if (_pendingStudioNumber is { } pending)
            {
                _pendingStudioNumber = null;
                Connect(pending);
            }
        }
        catch (ProducerNetworkException e)
        {
            Phase = RemoteStudioPhase.Failed(e.Message);
            Raise();
        }
    }

    private CancellationTokenSource _renewal;
    private void ScheduleRenewal()
    {
        _renewal?.Cancel();
        if (NumberExpiresAt is not { } expires)
        {
            return;
        }
        // Expiry and now are both wall-clock seconds since the Unix epoch, because the broker
        // gives expiry as a wall time. Monotonic Now could not be compared with it.
        var wait = RemoteStudioTiming.NumberRenewalWait(
            RequestTimeoutSeconds,
            (expires - DateTime.UnixEpoch).TotalSeconds,
            (_clock.UtcNow - DateTime.UnixEpoch).TotalSeconds);
        var cts = _renewal = new CancellationTokenSource();
        After(wait, cts.Token, () =>
        {
            // A renewal that fires after pairing moved on does nothing.
            if (Phase.Kind == RemoteStudioPhaseKind.ShowNumber)
            {
                RegisterAsync();
            }
        });
    }

    private void After(double seconds, CancellationToken ct, Action action)
    {
        _ = Task.Run(async () =>
        {
            // Task.Delay rejects negative spans, so a wait already past, such as a renewal due
            // before now, runs after 10 ms instead.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.01, seconds)), ct); }
            catch (OperationCanceledException) { return; }
            // The token is checked again on the dispatcher. A cancel that lands after the delay
            // but before the post runs still stops the action.
            _dispatcher.Post(() => { if (!ct.IsCancellationRequested) action(); });
        });
    }

    // ---- Pairing. ----------------------------------------------------------------

    /// Join the studio with the number typed in. Only while this computer's
    /// own number is shown, and only with as many digits as it has.
    public void Connect(string studioNumber)
    {
        if (Phase.Kind != RemoteStudioPhaseKind.ShowNumber || _device is not { } device)
        {
            return;
        }
        // Non-digits are dropped and anything past the length of this computer's number is cut
        // off. With a six-digit number, "12-34 56" and "1234567" both become "123456", and "12345"
        // is ignored. An empty MyNumber ignores every input.
        var digits = new string(studioNumber.Where(char.IsAsciiDigit)
            .Take(MyNumber.Length).ToArray());
        if (digits.Length == 0 || digits.Length != MyNumber.Length)
        {
            return;
        }
        PairingNotice = null;
        // Replacing the token makes FinishPairingAsync ignore the answer to any earlier join still
        // in flight.
        _pairTask?.Cancel();
        var cts = _pairTask = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                var (status, body) = await _broker.PostAsync("/producer/join", new JsonObject
                {
                    ["code"] = digits,
                    ["number"] = MyNumber,
                    ["name"] = DisplayName,
                    ["deviceId"] = device.Id,
                    ["publicKey"] = device.PublicKey,
                });
                // The broker call runs off the dispatcher; its answer is handled on it, and this
                // task waits until that handling has finished.
                await OnUi(() => FinishPairingAsync(SeatReply.Classify(status, body), cts.Token));
            }
            catch (ProducerNetworkException e)
            {
                _dispatcher.Post(() => { PairingNotice = e.Message; Raise(); });
            }
        });
    }

    /// Run work on the dispatcher and wait until it has finished.
    private Task OnUi(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        _dispatcher.Post(async () =>
        {
            try { await work(); }
            finally { done.TrySetResult(); }
        });
        return done.Task;
    }

    /// Stop waiting for the studio to answer a number.
    public void CancelWaiting()
    {
        _pairTask?.Cancel();
        _pairTask = null;
        if (Phase.Kind == RemoteStudioPhaseKind.WaitingForStudio)
        {
            Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.StudioNumberChanged));
        }
    }

    private async Task FinishPairingAsync(SeatReply reply, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return;
        }
        switch (reply.Kind)
        {
            case SeatReplyKind.Seat:
                await TakeSeatAsync(reply);
                break;
            case SeatReplyKind.Waiting:
                // Only the first Waiting reply moves the phase on. Later ones come back through
                // the poll loop, which continues on Waiting.
                if (Phase.Kind == RemoteStudioPhaseKind.ShowNumber)
                {
                    Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.StudioNumberPending));
                }
                await WaitForStudioAsync(reply.PollSeconds, ct);
                break;
            case SeatReplyKind.NumberExpired:
                PairingNotice = L10n.Get("Your number expired. A new one is shown; tell the studio.");
                await RegisterAsync();
                break;
            case SeatReplyKind.StudioNumberChanged:
                Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.StudioNumberChanged));
                PairingNotice = L10n.Get("The studio's number changed. Enter the new one.");
                Raise();
                break;
            default:
                if (Phase.Kind == RemoteStudioPhaseKind.WaitingForStudio)
                {
                    Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.StudioNumberChanged));
                }
                // A final refusal, or one that arrives while the number is still shown, only sets
                // the notice. Any other refusal fails the session.
                if (reply.Final || Phase.Kind == RemoteStudioPhaseKind.ShowNumber)
                {
                    PairingNotice = reply.Message;
                }
                else
                {
                    Phase = RemoteStudioPhase.Failed(reply.Message);
                }
                Raise();
                break;
        }
    }

    /// Poll for the studio's answer until the seat is confirmed, refused or
    /// we give up.
    private async Task WaitForStudioAsync(double? pollSeconds, CancellationToken ct)
    {
        if (_device is not { } device)
        {
            return;
        }
        double? server = pollSeconds;
        while (!ct.IsCancellationRequested && Phase.Kind == RemoteStudioPhaseKind.WaitingForStudio)
        {
            var wait = RemoteStudioTiming.PollWait(server, RequestTimeoutSeconds, _broker.LastRoundTripSeconds);
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct); }
            catch (OperationCanceledException) { break; }
            // Cancelling the wait or answering the studio may have moved the phase while this
            // slept.
            if (Phase.Kind != RemoteStudioPhaseKind.WaitingForStudio)
            {
                return; // the phase moved on while sleeping
            }
            try
            {
                var (status, body) = await _broker.PostAsync("/producer/pair/status", new JsonObject
                {
                    ["deviceId"] = device.Id,
                    ["number"] = MyNumber,
                }, null, ct);
                var reply = SeatReply.Classify(status, body);
                if (reply.Kind == SeatReplyKind.Waiting)
                {
                    // A reply without a hint keeps the previous one.
                    server = reply.PollSeconds ?? server;
                    continue;
                }
                await FinishPairingAsync(reply, ct);
            }
            catch (ProducerNetworkException e)
            {
                // Keep the number on screen and keep trying.
                PairingNotice = e.Message;
                Raise();
                continue;
            }
            // Any non-Waiting reply ends polling after FinishPairingAsync has handled it.
            break;
        }
    }

    private async Task TakeSeatAsync(SeatReply seat)
    {
        // Checked before anything is stored, so a number for this computer's own studio is never
        // remembered.
        if (IsOwnStudio(seat.StudioId, _ownStudioId()))
        {
            PairingNotice = L10n.Get("That number is this computer's own studio.");
            if (Phase.Kind == RemoteStudioPhaseKind.WaitingForStudio)
            {
                Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.StudioNumberChanged));
            }
            Raise();
            return;
        }
        // Stored first, so a later launch can rejoin this studio.
        if (seat.StudioId.Length > 0 && _device is not null)
        {
            _device = _device with { StudioId = seat.StudioId, Room = "" };
            SaveDevice(_device);
        }
        Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Seated));
        await JoinRoomAsync(seat);
    }

    /// Whether a seat is this computer's own studio.
    public static bool IsOwnStudio(string seatStudioId, string ownStudioId) =>
        !string.IsNullOrEmpty(ownStudioId) && seatStudioId.Length > 0 && seatStudioId == ownStudioId;

    private JsonObject RejoinBody(RemoteStudioDevice device)
    {
        var body = new JsonObject
        {
            ["deviceId"] = device.Id,
            ["name"] = DisplayName,
        };
        // A device without a stored studio sends no studioId at all.
        if (device.StudioId is { } id)
        {
            body["studioId"] = id;
        }
        return body;
    }

    /// Try again from the start, with the notice cleared.
    public void Retry()
    {
        PairingNotice = null;
        Open();
    }

    /// Reconnect at once. While the link is being restored, rejoin now
    /// unless a rejoin is already running; otherwise open again.
    public void ReconnectNow()
    {
        if (Phase.Kind == RemoteStudioPhaseKind.Connecting)
        {
            if (_rejoinInFlight)
            {
                return;
            }
            // The scheduled attempt is dropped and the attempt count set to zero, so the next wait
            // after a failure starts from the first step again.
            _rejoin?.Cancel();
            _rejoinAttempt = 0;
            _ = RejoinAfterDropAsync();
            return;
        }
        PairingNotice = null;
        Open();
    }

    /// Rejoin a remembered studio through the broker. If the broker refuses
    /// it for good, forget it and start a new pairing.
    private async Task RejoinRememberedAsync()
    {
        if (_device is not { } device)
        {
            return;
        }
        try
        {
            var (status, body) = await _broker.PostAsync("/producer/rejoin", RejoinBody(device));
            var reply = SeatReply.Classify(status, body);
            switch (reply.Kind)
            {
                case SeatReplyKind.Seat:
                    // Replays the steps a fresh pairing passes through, since a rejoin never shows
                    // a number.
                    Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Registered));
                    Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Seated));
                    await JoinRoomAsync(reply);
                    break;
                case SeatReplyKind.Refused:
                    if (reply.Final)
                    {
                        await StartPairingOverAsync(reply.Message);
                    }
                    else
                    {
                        Phase = RemoteStudioPhase.Failed(reply.Message);
                        Raise();
                    }
                    break;
                default:
                    // Any other reply, Waiting or an expired number included, forgets the studio
                    // and pairs afresh.
                    await StartPairingOverAsync();
                    break;
            }
        }
        catch (ProducerNetworkException e)
        {
            Phase = RemoteStudioPhase.Failed(e.Message);
            Raise();
        }
    }

    private async Task StartPairingOverAsync(string notice = null)
    {
        ClearStudio();
        PairingNotice = notice;
        Phase = RemoteStudioPhase.Idle;
        Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Opened));
        await RegisterAsync();
    }

    // ---- The Producer room. --------------------------------------------------------

    private async Task JoinRoomAsync(SeatReply seat)
    {
        var started = Now;
        try
        {
            var room = _roomFactory();
            // Handlers are attached before connecting so events raised during the connect are not
            // missed.
            Attach(room);
            _room = room;
            // A new room needs a new join; HandshakeOnceAsync sends one while _producer is null.
            _producer = null;
            await room.ConnectAsync(seat.Url, seat.Token,
                new ProducerRoomOptions(null, false, 15, 1500));
            _joinSeconds = Now - started;
            _rejoinAttempt = 0;
            Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Connected));
            StartHandshake();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            DropRoom();
            // Only a session still under way fails here.
            if (Phase.Kind is RemoteStudioPhaseKind.Connecting or RemoteStudioPhaseKind.Controlling)
            {
                Phase = RemoteStudioPhase.Failed(e.Message);
                Raise();
            }
        }
    }

    private void Attach(IProducerRoom room)
    {
        room.DataReceived += OnData;
        room.ParticipantConnected += OnParticipant;
        room.ProgramFrameArrived += OnProgram;
        room.Disconnected += OnDisconnected;
    }

    private void Detach(IProducerRoom room)
    {
        room.DataReceived -= OnData;
        room.ParticipantConnected -= OnParticipant;
        room.ProgramFrameArrived -= OnProgram;
        room.Disconnected -= OnDisconnected;
    }

    private void DropRoom()
    {
        TakeRoom()?.Dispose();
    }

    /// Take ownership of the current room without disposing it, so the
    /// caller can observe how its close finishes before releasing it.
    private IProducerRoom TakeRoom()
    {
        var room = _room;
        if (room != null)
        {
            // Detached first, so a room that is closing can no longer reach this client's
            // handlers.
            Detach(room);
        }
        _room = null;
        return room;
    }

    private static async Task CloseAsync(IProducerRoom room)
    {
        if (room == null)
        {
            return;
        }
        try { await room.DisconnectAsync(); }
        catch (Exception e) when (e is not OperationCanceledException) { }
        room.Dispose();
    }

    private void OnData(string identity, string topic, byte[] data)
    {
        if (topic != "pelvalia.producer" || identity != "pelvalia-host")
        {
            return;
        }
        // Room events may arrive on any thread. Handling is posted so every change to the session
        // happens on the dispatcher.
        _dispatcher.Post(() => HandleAsync(data));
    }

    private void OnParticipant(string identity)
    {
        if (identity == "pelvalia-host")
        {
            // The host's arrival triggers a handshake at once instead of waiting for the next
            // round of the loop.
            _dispatcher.Post(() => HandshakeOnceAsync());
        }
    }

    private void OnProgram(byte[] bgra, int width, int height)
    {
        // Not posted: handlers receive each frame on whatever thread the room raises it.
        ProgramFrame?.Invoke(bgra, width, height);
    }

    private void OnDisconnected(string error)
    {
        _dispatcher.Post(() =>
        {
            // A close this client started is not a drop and must not schedule a rejoin.
            if (_leaving)
            {
                return;
            }
            DropRoom();
            FailPending(L10n.Get("The connection dropped before PelvaLia answered."));
            Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Disconnected));
            ScheduleRejoin();
        });
    }

    // ---- The session handshake and traffic. ----------------------------------------

    private void StartHandshake()
    {
        _handshake?.Cancel();
        var cts = _handshake = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                var keepGoing = true;
                await OnUi(async () =>
                {
                    // Read on the dispatcher, where room and phase change. The loop stops once the
                    // room is gone or the session has ended.
                    keepGoing = _room != null &&
                                Phase.Kind is RemoteStudioPhaseKind.Connecting or RemoteStudioPhaseKind.Controlling;
                    if (keepGoing)
                    {
                        await HandshakeOnceAsync();
                    }
                });
                if (!keepGoing)
                {
                    break;
                }
                var wait = RemoteStudioTiming.AnswerWait(_stateGapSeconds, _roundTripSeconds, _joinSeconds, RequestTimeoutSeconds);
                try { await Task.Delay(TimeSpan.FromSeconds(wait), cts.Token); }
                catch (OperationCanceledException) { return; }
            }
            // Reached only when the loop stops by itself. A cancel returns above, and the closing
            // code clears the notice instead.
            _dispatcher.Post(() =>
            {
                WaitingNotice = null;
                Raise();
            });
        });
    }

    internal async Task HandshakeOnceAsync()
    {
        if (_room is not { } room ||
            Phase.Kind is not (RemoteStudioPhaseKind.Connecting or RemoteStudioPhaseKind.Controlling))
        {
            return;
        }
        if (!room.RemoteIdentities.Contains("pelvalia-host"))
        {
            WaitingNotice = L10n.Get("The studio isn't online. On the studio computer, open Control Room and click Link with a Producer.");
            Raise();
            return;
        }
        try
        {
            // Before a secret exists only the clear join can be sent. After it, each round sends a
            // sealed hello carrying the current setup signature.
            if (_producer == null)
            {
                await SendJoinAsync();
            }
            else
            {
                await SendAsync(Hello);
            }
            WaitingNotice = null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            WaitingNotice = L10n.Get("Couldn't reach the studio: %@", e.Message);
        }
        Raise();
    }

    /// <summary>
    /// A new object each time, because SendAsync writes "seq" into the message it is given.
    /// </summary>
    private JsonObject Hello => new()
    {
        ["t"] = "hello",
        ["mirror"] = true,
        ["setup"] = _setupSignature,
    };

    private Task SendJoinAsync()
    {
        if (_device is not { } device)
        {
            return Task.CompletedTask;
        }
        return SendClearAsync(new JsonObject
        {
            ["t"] = "join",
            ["name"] = DisplayName,
            ["publicKey"] = device.PublicKey,
        });
    }

    private async Task SendClearAsync(JsonObject message)
    {
        if (_room is not { } room)
        {
            throw new InvalidOperationException(L10n.Get("Not connected to the studio yet."));
        }
        await room.SendAsync(
            Encoding.UTF8.GetBytes(message.ToJsonString()),
            "pelvalia-host");
    }

    private async Task SendAsync(JsonObject message)
    {
        if (_room is not { } room || _producer is not { } producer)
        {
            throw new InvalidOperationException(L10n.Get("Not connected to the studio yet."));
        }
        // Sequence numbers rise by at least one per send and never fall below the wall clock in
        // milliseconds. A client started afresh therefore begins above what it sent before, as
        // long as the clock has not gone back. Two sends in the same millisecond get consecutive
        // numbers.
        _sequenceOut = Math.Max(_sequenceOut + 1, (_clock.UtcNow - DateTime.UnixEpoch).TotalMilliseconds);
        message["seq"] = _sequenceOut;
        // Outgoing messages are sealed as "up"; HandleAsync opens only "down".
        var envelope = ProducerCrypto.Seal(message, producer.Id, producer.Secret, "up")
            ?? throw new InvalidOperationException(L10n.Get("The message could not be sealed."));
        await room.SendAsync(
            Encoding.UTF8.GetBytes(envelope.ToJsonString()),
            "pelvalia-host");
    }

    internal async Task HandleAsync(byte[] data)
    {
        if (Jn.Parse(data) is not { } parsed)
        {
            return;
        }
        switch (Jn.Str(parsed, "t"))
        {
            case "joined":
                await ReceiveJoinedAsync(parsed);
                return;
            case "declined":
                await ReceiveDeclinedAsync();
                return;
        }

        // "joined" and "declined" come in clear before a secret exists. Everything else must be
        // sealed with this Producer's id or it is ignored.
        if (_producer is not { } producer || Jn.Str(parsed, "p") != producer.Id)
        {
            return;
        }
        if (ProducerCrypto.Open(parsed, producer.Id, producer.Secret, "down") is not { } message)
        {
            return;
        }
        // Messages the sequence does not accept are dropped.
        if (!_sequenceIn.Accept(Jn.Num(message, "seq")))
        {
            return;
        }

        switch (Jn.Str(message, "t"))
        {
            case "welcome":
                if (RemoteStudioWelcome.FromJson(message) is not { } welcome)
                {
                    return;
                }
                _room?.SetMediaKey(welcome.MediaKey);
                Abilities = welcome.Abilities;
                CanGoLive = welcome.CanGoLive;
                RoleTitle = welcome.Role;
                StudioName = welcome.Studio;
                IsLead = welcome.IsLead;
                SetupTrouble = welcome.SendsSetup
                    ? null
                    : L10n.Get("%@ is running an older PelvaLia that can't be controlled from this computer. Update PelvaLia there; this computer reconnects by itself.", welcome.Studio);
                Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Welcome));
                // Must follow Apply: TellStudioWhetherShowing only sends while Controlling.
                TellStudioWhetherShowing();
                return;
            case "rekey":
                if (Jn.Str(message, "mediaKey") is { } rekeyed)
                {
                    _room?.SetMediaKey(rekeyed);
                }
                return;
            case "revoked":
                await ReceiveRevokedAsync();
                return;
            case "disconnect":
                await ReceiveDisconnectAsync(Jn.Str(message, "mode"));
                return;
            case "state":
                if (Jn.Obj(message, "state") is not { } state)
                {
                    return;
                }
                ReceiveState(RemoteStudioState.FromJson(state));
                return;
            case "result":
                ReceiveResult(message);
                return;
            case "thumb":
                // A picture for a camera's handle, kept only while the
                // screen is showing.
                if (IsShowing && Guid.TryParse(Jn.Str(message, "id"), out var cameraId) &&
                    Jn.Str(message, "data") is { } still)
                {
                    try
                    {
                        lock (_cameraPictures) { _cameraPictures[cameraId] = Convert.FromBase64String(still); }
                        Raise();
                    }
                    catch (FormatException)
                    {
                        // A still that does not decode is dropped, not fatal.
                    }
                }
                return;
            case "setup":
                // The first part. A publication that supersedes an unfinished
                // one simply replaces its parts as they arrive.
                if (Jn.Str(message, "sid") is { } sid && Jn.Num(message, "parts") is { } parts)
                {
                    _setupAssembler.Begin(sid, (int)parts, Jn.Str(message, "sig") ?? "");
                    SetupTrouble = null;
                    Raise();
                }
                return;
            case "setupPart":
                if (Jn.Str(message, "sid") is not { } partSid ||
                    Jn.Num(message, "i") is not { } index ||
                    Jn.Str(message, "data") is not { } encoded)
                {
                    return;
                }
                byte[] chunk;
                try { chunk = Convert.FromBase64String(encoded); }
                catch (FormatException) { return; }
                // Captured before the part is added, because the part may complete the
                // publication. The setup is then stored with the signature its Begin gave.
                var signature = _setupAssembler.Signature;
                if (_setupAssembler.Add(partSid, (int)index, chunk) is { } packed)
                {
                    ReceiveSetup(packed, signature);
                }
                Raise();
                return;
        }
    }

    private async Task ReceiveJoinedAsync(JsonObject reply)
    {
        if (_device is not { } device ||
            device.Key is not { } key ||
            Jn.Str(reply, "publicKey") is not { } studioKey ||
            ProducerCrypto.DeriveSecret(key, studioKey, device.Id) is not { } secret)
        {
            return;
        }
        _producer = new RemoteProducer { Id = device.Id, Name = DisplayName, Secret = secret };
        // A new secret starts a new incoming sequence.
        _sequenceIn.Reset();
        Fingerprint = ProducerCrypto.Fingerprint(secret);

        var approved = Jn.Str(reply, "status") == "approved";
        Apply(RemoteStudioEvent.Joined(approved, Fingerprint));
        if (approved)
        {
            try { await SendAsync(Hello); }
            catch (Exception e) when (e is not OperationCanceledException) { }
        }
    }

    private async Task ReceiveDeclinedAsync()
    {
        // Set before closing so the room's Disconnected event does not start a rejoin.
        _leaving = true;
        await CloseRoomAsync();
        ClearStudio();
        Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Declined));
        Fingerprint = "";
    }

    private async Task ReceiveRevokedAsync()
    {
        _leaving = true;
        await CloseRoomAsync();
        ClearStudio();
        DropMirror();
        Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Revoked));
    }

    private async Task ReceiveDisconnectAsync(string mode)
    {
        var studio = StudioName.Length == 0 ? L10n.Get("The studio") : StudioName;
        var message = mode switch
        {
            "paused" => L10n.Get("%@ disconnected you for now.", studio),
            "unpaired" => L10n.Get("%@ unpaired this computer. Pair again to come back.", studio),
            "stopped" => L10n.Get("%@ stopped Remote Producer.", studio),
            _ => null,
        };
        if (message == null)
        {
            // An unknown mode is ignored entirely and the link stays up.
            return;
        }
        _leaving = true;
        await CloseRoomAsync();
        // Only "unpaired" forgets the studio. "paused" and "stopped" keep the pairing so a later
        // open can rejoin.
        if (mode == "unpaired")
        {
            ClearStudio();
        }
        DropMirror();
        ResetSession();
        Apply(RemoteStudioEvent.SentAway(message));
    }

    private void ResetSession()
    {
        State = new RemoteStudioState();
        Abilities = new HashSet<ProducerAbility>();
        CanGoLive = false;
        Fingerprint = "";
        IsStale = false;
        // Zero marks no previous state, so the first state of the next session does not measure a
        // gap across sessions.
        _lastStateAt = 0;
    }

    private void ReceiveState(RemoteStudioState state)
    {
        var now = Now;
        // The first state has no previous one to measure a gap from.
        if (_lastStateAt > 0)
        {
            _stateGapSeconds = RemoteStudioTiming.Smoothed(_stateGapSeconds, now - _lastStateAt);
        }
        _lastStateAt = now;
        State = state;
        IsStale = false;
        Raise();

        _stale?.Cancel();
        // No stale check until a gap has been measured.
        if (_stateGapSeconds <= 0)
        {
            return;
        }
        var cts = _stale = new CancellationTokenSource();
        // Each new state cancels the previous check. With a gap of 0.5 s, the check runs 1.51 s
        // after the state.
        After(3 * _stateGapSeconds + 0.01, cts.Token, () =>
        {
            IsStale = RemoteStudioTiming.IsStale(Now, _lastStateAt, _stateGapSeconds);
            Raise();
        });
    }

    private void ReceiveSetup(byte[] packed, string signature)
    {
        var unpacked = SetupWire.Decompress(packed);
        if (unpacked == null || Jn.Parse(unpacked) is not { } definitions)
        {
            SetupTrouble = L10n.Get("The setup from %@ couldn't be read.",
                StudioName.Length == 0 ? L10n.Get("the studio") : StudioName);
            Raise();
            return;
        }
        Setup = definitions;
        // The signature is stored only when the setup was read. The next hello then advertises the
        // setup actually held, and a failed read keeps the previous Setup and signature.
        _setupSignature = signature;
        Raise();
    }

    /// Ask for the setup again: a hello with an empty signature makes the
    /// studio send every part once more.
    public void ReloadSetup()
    {
        SetupTrouble = null;
        _setupSignature = "";
        // Dropped without a notice while not connected.
        _ = SafeSendAsync(Hello);
    }

    private async Task SafeSendAsync(JsonObject message)
    {
        try { await SendAsync(message); }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    /// Tell the studio whether this screen is showing, so it knows whether
    /// to send pictures.
    private void TellStudioWhetherShowing()
    {
        // Without control there is no one to tell; the welcome sends it.
        if (Phase.Kind != RemoteStudioPhaseKind.Controlling)
        {
            return;
        }
        _ = SafeSendAsync(new JsonObject { ["t"] = "view", ["showing"] = IsShowing });
    }

    private void DropMirror()
    {
        SetupTrouble = null;
        lock (_cameraPictures) { _cameraPictures.Clear(); }
        // An order still in the air is answered by the old link or not at
        // all, and its answer cannot change the new one's screen.
        _actionsOnTheirWay.Clear();
        _newestWaitingAction.Clear();
        // An empty publication discards any parts still being assembled.
        _setupAssembler.Begin("", 0, "");
        _setupSignature = "";
        Setup = null;
    }

    // ---- Actions. --------------------------------------------------------------------

    /// Messages for the operator when an action is refused or fails.
    public event Action<string> Notice;

    /// Send one action. False when it was refused before sending.
    public bool Perform(RemoteStudioAction action)
    {
        var studio = StudioName.Length == 0 ? L10n.Get("the other studio") : StudioName;
        if (Phase.Kind != RemoteStudioPhaseKind.Controlling)
        {
            Notice?.Invoke(L10n.Get("Not connected to %@.", studio));
            return false;
        }
        if (!action.IsAllowed(Abilities, CanGoLive))
        {
            Notice?.Invoke(L10n.Get("Your access to %@ doesn't include that.", studio));
            return false;
        }
        if (action.CoalescingKey is { } key)
        {
            if (_actionsOnTheirWay.Contains(key))
            {
                // A coalescing control (a drag) never queues one order per
                // movement: the newest value waits, behind the one already
                // on its way.
                _newestWaitingAction[key] = action;
                // Reported as performed although the value waits; it is sent, or replaced by a
                // newer one, after the current order is answered.
                return true;
            }
            _actionsOnTheirWay.Add(key);
        }
        _ = RunActionAsync(action);
        return true;
    }

    private async Task RunActionAsync(RemoteStudioAction action)
    {
        RemoteStudioAction sending = action;
        while (sending != null)
        {
            var reply = await CallAsync(sending.Method, sending.Params);
            // A refusal's message goes to the operator as it came.
            if (!reply.Ok && reply.Message is { } refused)
            {
                Notice?.Invoke(refused);
            }
            // Only the newest waiting value is sent next; the ones it replaced are never sent.
            // Example: a drag sends 1, then 2, 3 and 4 while 1 is on its way. 4 goes after 1 is
            // answered, and 2 and 3 are dropped.
            sending = sending.CoalescingKey is { } key && _newestWaitingAction.Remove(key, out var newest)
                ? newest : null;
        }
        if (action.CoalescingKey is { } done)
        {
            // The key is released only once no newer value is waiting, so Perform starts a new
            // runner only after this one has finished.
            _actionsOnTheirWay.Remove(done);
        }
    }

    /// Exactly once for one call: the deadline answers it locally; the
    /// dictionary entry is taken by whichever of the answer or the deadline
    /// wins, so nothing can complete the task twice.
    public async Task<CallReply> CallAsync(string method, JsonObject parameters = null)
    {
        parameters ??= new JsonObject();
        LastCallError = null;
        // Call ids are never reused within this client. A result arriving after a drop has already
        // failed its call therefore matches nothing.
        var id = _nextCallId++;
        var wire = Encoding.UTF8.GetBytes(parameters.ToJsonString());
        // Parameters bigger than one message go compressed and in parts.
        var parts = wire.Length > 6000
            ? SetupWire.Split(SetupWire.Compress(wire), 6000)
            : null;
        // The deadline grows with the number of parts.
        var wait = RemoteStudioTiming.AnswerWait(_stateGapSeconds, _roundTripSeconds, _joinSeconds, RequestTimeoutSeconds)
            * Math.Max(1, parts?.Count ?? 1);

        var done = new TaskCompletionSource<CallReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingCalls[id] = (done, Now);
        var timeout = new CancellationTokenSource();
        // Finish removes the entry first, so whichever of the deadline, a send failure or the
        // result comes first decides the reply, and the others find nothing.
        After(wait, timeout.Token, () => Finish(id, new CallReply(false,
            L10n.Get("PelvaLia didn't answer. It may still have done it; check the picture before trying again."))));
        try
        {
            if (parts != null)
            {
                await SendAsync(new JsonObject
                {
                    ["t"] = "callParts",
                    ["id"] = id,
                    ["method"] = method,
                    ["parts"] = parts.Count,
                });
                for (var i = 0; i < parts.Count; i++)
                {
                    await SendAsync(new JsonObject
                    {
                        ["t"] = "callPart",
                        ["i"] = i,
                        ["data"] = Convert.ToBase64String(parts[i]),
                    });
                }
            }
            else
            {
                await SendAsync(new JsonObject
                {
                    ["t"] = "call",
                    ["id"] = id,
                    ["method"] = method,
                    ["params"] = parameters.DeepClone(),
                });
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Finish(id, new CallReply(false, e.Message));
        }

        var reply = await done.Task;
        // Stops the deadline once an answer has arrived; its posted action also checks the token.
        timeout.Cancel();
        if (!reply.Ok)
        {
            LastCallError = reply.Message;
            Raise();
        }
        return reply;
    }

    private void ReceiveResult(JsonObject message)
    {
        if (Jn.Num(message, "id") is not { } number ||
            !_pendingCalls.TryGetValue((int)number, out var pending))
        {
            return;
        }
        // The round trip is measured from the start time stored with the entry. It feeds the
        // answer, poll and rejoin waits.
        _roundTripSeconds = RemoteStudioTiming.Smoothed(_roundTripSeconds, Now - pending.Start);
        var ok = Jn.Bool(message, "ok");
        var error = Jn.Str(Jn.Obj(message, "error"), "message");
        Finish((int)number, new CallReply(ok, ok
            ? null
            : error ?? L10n.Get("PelvaLia refused that.")));
    }

    private void Finish(int id, CallReply reply)
    {
        if (_pendingCalls.Remove(id, out var pending))
        {
            pending.Completion.TrySetResult(reply);
        }
    }

    private void FailPending(string message)
    {
        // Copied first because Finish removes entries while the loop runs.
        foreach (var id in _pendingCalls.Keys.ToList())
        {
            Finish(id, new CallReply(false, message));
        }
    }

    // ---- Reconnection. -----------------------------------------------------------------

    private CancellationTokenSource _pairTask;
    private CancellationTokenSource _handshake;
    private CancellationTokenSource _rejoin;
    private CancellationTokenSource _stale;
    private int _rejoinAttempt;
    private bool _leaving;
    private bool _rejoinInFlight;

    /// Schedule the next rejoin attempt. RemoteStudioTiming.RejoinWait says
    /// how long to wait.
    private void ScheduleRejoin()
    {
        _rejoin?.Cancel();
        _rejoinAttempt++;
        var wait = RemoteStudioTiming.RejoinWait(
            _joinSeconds, _roundTripSeconds, _stateGapSeconds, _rejoinAttempt, RequestTimeoutSeconds);
        var cts = _rejoin = new CancellationTokenSource();
        After(wait, cts.Token, () =>
        {
            // Checked again when the timer fires, because leaving may have begun after it was
            // scheduled.
            if (!_leaving)
            {
                _ = RejoinAfterDropAsync();
            }
        });
    }

    private async Task RejoinAfterDropAsync()
    {
        // With no remembered studio there is nothing to rejoin, so pairing starts afresh.
        if (_device is not { } device || !device.RemembersStudio)
        {
            await StartPairingOverAsync();
            return;
        }
        // Covers ReconnectNow and a timer that both start a rejoin.
        if (_rejoinInFlight)
        {
            return;
        }
        _rejoinInFlight = true;
        try
        {
            var (status, body) = await _broker.PostAsync("/producer/rejoin", RejoinBody(device));
            var reply = SeatReply.Classify(status, body);
            if (reply.Kind == SeatReplyKind.Seat)
            {
                await JoinRoomAsync(reply);
                return;
            }
            if (reply.Kind == SeatReplyKind.Refused && reply.Final)
            {
                // The old room is closed before pairing afresh so it cannot raise events into the
                // new pairing.
                await CloseRoomAsync();
                await StartPairingOverAsync(reply.Message);
                return;
            }
            // A refusal that is not final, or any other reply, tries again after a longer wait.
            ScheduleRejoin();
        }
        catch (ProducerNetworkException)
        {
            ScheduleRejoin();
        }
        finally
        {
            _rejoinInFlight = false;
        }
    }

    // ---- Sign out. -------------------------------------------------------

    private async Task CloseRoomAsync()
    {
        // Timers are stopped first so no rejoin, handshake or stale check runs against a room
        // being closed.
        _rejoin?.Cancel();
        _handshake?.Cancel();
        _stale?.Cancel();
        WaitingNotice = null;
        var room = TakeRoom();
        FailPending(L10n.Get("The connection dropped before PelvaLia answered."));
        await CloseAsync(room);
    }

    /// Leave the studio: the link closes and the pairing stays stored.
    public async Task LeaveAsync()
    {
        _leaving = true;
        // Set directly, not through IsShowing, so no view message goes to a studio being left.
        // DropMirror clears the stills below.
        _showing = false;
        LinkLost = false;
        _pairTask?.Cancel();
        _renewal?.Cancel();
        if (Phase.Kind == RemoteStudioPhaseKind.Controlling)
        {
            // Sent before the room is taken, because SendAsync needs _room.
            await SafeSendAsync(new JsonObject { ["t"] = "bye" });
        }
        var room = TakeRoom();
        FailPending(L10n.Get("The connection dropped before PelvaLia answered."));
        _rejoin?.Cancel();
        _handshake?.Cancel();
        _stale?.Cancel();
        WaitingNotice = null;
        await CloseAsync(room);
        DropMirror();
        ResetSession();
        Apply(RemoteStudioEvent.Of(RemoteStudioEventKind.Left));
    }

    /// Forget the paired studio first, then leave, so the next open pairs
    /// afresh.
    public Task ForgetStudioAsync()
    {
        if (_device == null)
        {
            // ClearStudio does nothing without a loaded device, so it is loaded first.
            _device = LoadDevice();
        }
        ClearStudio();
        return LeaveAsync();
    }

    private void Raise() => Changed?.Invoke();

    public void Dispose()
    {
        _renewal?.Cancel();
        _pairTask?.Cancel();
        _handshake?.Cancel();
        _rejoin?.Cancel();
        _stale?.Cancel();
        // Disposes the room without disconnecting it first.
        DropRoom();
    }

    /// A call's answer. When Ok is false, Message says why.
    public sealed record CallReply(bool Ok, string Message);
}
