using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Suite;

/// <summary>
/// The studio's end of the SnapPresenter bridge. It picks the SnapPresenter to dial (this
/// computer, a found one, a paired one or a typed address), opens TLS with the certificate pinned
/// on first use, introduces this studio (with its saved token once the pin matches), then reads
/// one JSON message per line: slides, camera requests, media, scripture, blackout and cues go to
/// the <see cref="Handler"/> and <see cref="Cues"/> on the studio's dispatcher, while the
/// studio's state and clocks go back. A dropped link is dialled again after the bridge's
/// reconnect interval.
/// </summary>
public sealed class SnapPresenterClient : IDisposable
{
    private readonly SuiteOptions _options;
    private readonly SnapPresenterBridgeState _state;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Stream? _stream;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private int _automaticAttempt;

    public SnapPresenterClient(SuiteOptions options, SnapPresenterBridgeState state, Action<string>? log = null)
    {
        _options = options;
        _state = state;
        _log = log ?? (_ => { });
    }

    /// <summary>Whether the SnapPresenter module is unlocked; the bridge stays down while it is not (locked unless set).</summary>
    public Func<bool> IsModuleUnlocked { get; init; } = () => false;
    /// <summary>What the studio does with each presenter action.</summary>
    public ISnapPresenterHandler? Handler { get; init; }
    /// <summary>Runs the cues a song file sends.</summary>
    public CueDispatcher? Cues { get; init; }
    /// <summary>Runs work on the studio's thread.</summary>
    public Action<Action> Dispatch { get; init; } = a => a();
    /// <summary>The studio's inventory SnapPresenter shows.</summary>
    public Func<JsonObject>? StudioStateProvider { get; init; }
    /// <summary>The studio's clocks, sent whenever they change.</summary>
    public Func<JsonObject>? TimersProvider { get; init; }
    /// <summary>This studio's pairings; without it no token is kept.</summary>
    public SnapPresenterPairing? Pairing { get; init; }
    /// <summary>The SnapPresenters found on the network.</summary>
    public SnapPresenterDiscovery? Discovery { get; init; }
    /// <summary>Whether SnapPresenter runs on this computer, so loopback is worth trying.</summary>
    public Func<bool> PresenterRunsHere { get; init; } = () => true;

    /// <summary>True while a session is being dialled or is open.</summary>
    public bool IsRunning { get { lock (_gate) return _cts is not null; } }

    /// <summary>Starts the bridge when it is enabled and unlocked; does nothing when it already runs.</summary>
    public void Connect()
    {
        if (!_state.Enabled) { Status("Not connected"); return; }
        if (!IsModuleUnlocked()) { Status("The SnapPresenter module is locked"); return; }
        if (Pairing is null) { Status("Pairing is not available on this computer"); return; }
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_cts is not null) return;
            _cts = cts = new CancellationTokenSource();
        }
        Discovery?.Start();
        _ = Task.Run(() => RunAsync(cts.Token));
    }

    /// <summary>Closes the link and stops dialling.</summary>
    public void Disconnect()
    {
        CancellationTokenSource? cts;
        lock (_gate) { cts = _cts; _cts = null; }
        cts?.Cancel();
        CloseStream();
        SetConnected(false, "Not connected");
    }

    /// <summary>Drops the current link and dials again at once, while the bridge is enabled.</summary>
    public void ReconnectNow()
    {
        Disconnect();
        if (_state.Enabled) Connect();
    }

    /// <summary>Forgets a pairing and dials again, so the presenter can approve this studio afresh.</summary>
    public void RemovePairing(string instanceId)
    {
        Pairing?.RemovePairing(instanceId);
        if (_state.IdentityChangedInstanceId == instanceId) _state.IdentityChangedInstanceId = null;
        _state.RaisePresenterStateChanged();
        ReconnectNow();
    }

    /// <summary>Sends the studio's clocks to the presenter, when a link is open.</summary>
    public void BroadcastTimers()
    {
        if (TimersProvider is { } timers) _ = SendAsync(new JsonObject { ["type"] = "timers", ["timers"] = timers() });
    }

    /// <summary>Sends the presenter's own live state back (connected, blackout, app name).</summary>
    public void BroadcastPresenterState()
    {
        var payload = new JsonObject();
        foreach (var (k, v) in _state.PresenterStatePayload()) payload[k] = v;
        _ = SendAsync(new JsonObject { ["type"] = "presenterState", ["state"] = payload });
    }

    /// <summary>Sends a message to the presenter; false when no link is open.</summary>
    public bool Send(JsonObject message)
    {
        lock (_gate) if (_stream is null) return false;
        _ = SendAsync(message);
        return true;
    }

    public void Dispose() => Disconnect();

    // ---- the session loop ----

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var (target, status) = SnapPresenterTargets.Resolve(
                _state.TargetSelection, _state.ManualAddress,
                Discovery?.Found ?? [], Pairing!,
                PresenterRunsHere(), ref _automaticAttempt, _options.SnapPresenterPort, _options.SnapPresenterRemotePort);
            if (target is null)
            {
                Status(status ?? "Searching for SnapPresenter…");
            }
            else
            {
                try
                {
                    await SessionAsync(target, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or SocketException or System.Security.Authentication.AuthenticationException
                    or JsonException or TimeoutException or InvalidOperationException or ObjectDisposedException)
                {
                    _log($"Link to {target.Host}:{target.Port} ended: {ex.Message}");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                CloseStream();
                SetConnected(false, "Not connected");
            }
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _state.ReconnectSeconds)), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task SessionAsync(SnapPresenterTarget target, CancellationToken ct)
    {
        Status($"Connecting to {target.Name}…");
        using var tcp = new TcpClient();
        using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connectTimeout.CancelAfter(_options.TlsHandshakeTimeout);
            await tcp.ConnectAsync(target.Host, target.Port, connectTimeout.Token).ConfigureAwait(false);
        }
        string? fingerprint = null;
        var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
        {
            // The presenter's certificate is self-signed; trust comes from the pin, checked below.
            if (cert is null) return false;
            fingerprint = SnapPresenterTls.Fingerprint(cert);
            return true;
        });
        using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            handshake.CancelAfter(_options.TlsHandshakeTimeout);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = target.Host }, handshake.Token).ConfigureAwait(false);
        }
        var pairing = Pairing!;
        var decision = SnapPresenterTls.Decide(target.InstanceId is { } known ? pairing.Pin(known) : null, fingerprint ?? "");
        if (decision == SnapPresenterTls.PinDecision.Changed)
        {
            // A different certificate under a remembered identity: never present the token to it.
            _state.IdentityChangedInstanceId = target.InstanceId;
            Status($"{target.Name} has a new identity. Remove the pairing to approve it again.");
            ssl.Dispose();
            return;
        }
        lock (_gate) _stream = ssl;

        await SendAsync(new JsonObject
        {
            ["type"] = "hello",
            ["clientId"] = pairing.ClientId,
            ["name"] = SnapPresenterPairing.ComputerName,
            ["token"] = SnapPresenterTls.MayPresentToken(decision) && target.InstanceId is { } id ? pairing.Token(id) : null,
        }).ConfigureAwait(false);

        using var stateTimer = new PeriodicTimer(_options.SnapPresenterStudioStateInterval);
        var stateLoop = SendStudioStateLoopAsync(stateTimer, ct);
        try
        {
            var reader = new StreamReader(ssl, Encoding.UTF8, false, 4096, leaveOpen: true);
            while (!ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null) break;
                if (line.Length == 0) continue;
                if (line.Length > _options.MaxFrameBytes) throw new InvalidOperationException("Message too large.");
                if (JsonNode.Parse(line) is JsonObject message) Receive(message, target, fingerprint ?? "");
            }
        }
        finally
        {
            stateTimer.Dispose();
            try { await stateLoop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    }

    private async Task SendStudioStateLoopAsync(PeriodicTimer timer, CancellationToken ct)
    {
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            if (_state.IsConnected) SendStudioState();
    }

    private void SendStudioState()
    {
        if (StudioStateProvider is not { } build) return;
        Dispatch(() => _ = SendAsync(new JsonObject { ["type"] = "studioState", ["state"] = build() }));
    }

    // ---- messages from the presenter ----

    private void Receive(JsonObject m, SnapPresenterTarget target, string fingerprint)
    {
        switch (Str(m, "type"))
        {
            case "welcome":
                _state.ConnectedAppName = Str(m, "appName");
                _state.ConnectedMachineName = Str(m, "machineName");
                if (Str(m, "instanceId") is { Length: > 0 } instance && target.AddressKey is { } address)
                    Pairing?.Remember(instance, address);
                SetConnected(true, "Connected");
                SendStudioState();
                BroadcastTimers();
                break;
            case "paired":
                // The presenter approved this studio: keep its token, and the certificate as the pin.
                if (Str(m, "instanceId") is { Length: > 0 } pairedId && Str(m, "token") is { Length: > 0 } token)
                {
                    Pairing?.SavePairing(pairedId, token, fingerprint, Str(m, "name") is { Length: > 0 } n ? n : target.Name);
                    if (target.AddressKey is { } key) Pairing?.Remember(pairedId, key);
                }
                break;
            case "refused":
                Status(Str(m, "reason") is { Length: > 0 } why ? why : "SnapPresenter refused this studio.");
                break;
            case "slide":
                var slide = new PresenterSlideChange(
                    Str(m, "songTitle"), Str(m, "songArtist"), Str(m, "slideText"), Str(m, "slideLabel"),
                    Int(m, "slideIndex"), Int(m, "totalSlides"), Str(m, "nextSlideText"),
                    Int(m, "setlistIndex"), Int(m, "totalInSetlist"), Bool(m, "autoLowerThird"),
                    Dbl(m, "currentScore"), Dbl(m, "nextScore"), Str(m, "sceneName"),
                    m["ptzPreset"] is JsonValue p && p.TryGetValue<int>(out var preset) ? preset : null);
                Dispatch(() => Handler?.SlideChange(slide));
                break;
            case "camera":
                var camera = Str(m, "cameraId"); var on = Bool(m, "on");
                Dispatch(() => Handler?.RequestCamera(camera, on));
                break;
            case "dynamicMedia":
                var media = new PresenterDynamicMedia(Str(m, "activeKind"), Int(m, "revision"), Str(m, "text"), Str(m, "imageBase64"));
                Dispatch(() => Handler?.DynamicMedia(media));
                break;
            case "flowBackground":
                var background = new PresenterFlowBackground(Str(m, "kind"), Int(m, "revision"), Str(m, "imageBase64"));
                Dispatch(() => Handler?.FlowBackground(background));
                break;
            case "scripture":
                var scripture = new PresenterScripture(Str(m, "reference"), Str(m, "version"), Str(m, "text"), Str(m, "source"));
                Dispatch(() => Handler?.Scripture(scripture));
                break;
            case "scriptureVisibility":
                var visible = Bool(m, "isVisible");
                Dispatch(() => Handler?.ScriptureVisibility(visible));
                break;
            case "blackout":
                var blackout = Bool(m, "isBlackout");
                Dispatch(() => { _state.SetBlackout(blackout); Handler?.Blackout(blackout); BroadcastPresenterState(); });
                break;
            case "releaseCueGroup":
                Dispatch(() => Handler?.ReleaseCueCameraGroup());
                break;
            case "cue":
                Dispatch(() =>
                {
                    if (Cues?.Handle(m) is { } ack) _ = SendAsync(ack.ToJson());
                });
                break;
            case "ping":
                _ = SendAsync(new JsonObject { ["type"] = "pong" });
                break;
        }
    }

    private static string Str(JsonObject m, string key) =>
        m[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    private static int Int(JsonObject m, string key) =>
        m[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
    private static double Dbl(JsonObject m, string key) =>
        m[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
    private static bool Bool(JsonObject m, string key) =>
        m[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    // ---- plumbing ----

    private async Task SendAsync(JsonObject message)
    {
        Stream? stream;
        lock (_gate) stream = _stream;
        if (stream is null) return;
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try { await stream.WriteAsync(bytes).ConfigureAwait(false); await stream.FlushAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _log($"Send failed: {ex.Message}");
        }
        finally { _writeGate.Release(); }
    }

    private void CloseStream()
    {
        Stream? stream;
        lock (_gate) { stream = _stream; _stream = null; }
        stream?.Dispose();
    }

    private void SetConnected(bool connected, string status)
    {
        _state.StatusMessage = status;
        _state.SetConnected(connected);
        if (!connected) { _state.ConnectedAppName = ""; _state.ConnectedMachineName = ""; }
        _state.RaisePresenterStateChanged();
    }

    private void Status(string status)
    {
        _state.StatusMessage = status;
        _state.RaisePresenterStateChanged();
    }
}
