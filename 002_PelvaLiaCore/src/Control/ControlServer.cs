namespace PelvaLia.Core.Control;

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The listener, and the router behind it.
///
/// <para>The MECHANISM is here: binding, accepting, framing, checking, replying, shutting down.
/// It knows a method NAME, a grant, and a JSON object, and nothing about a publisher, an encoder,
/// or a scene.</para>
///
/// <para>The POLICY is reached through {@link #IStudioCommands} and {@link #ControlCommandTable}:
/// which methods are gated, and what each one does. This is the file a method gets registered in;
/// it is not the file a method is implemented in.</para>
///
/// <para>The body is {@code {method, params, token}} and the reply {@code {ok, result|error}}.
/// A connection whose request reaches {@code MaxRequestBytes} is dropped.</para></summary>
public sealed class ControlServer : IAsyncDisposable
{
    private readonly IStudioCommands _studio;
    private readonly ControlSessions _sessions;
    private readonly IControlSettings _settings;
    private readonly IControlHost _host;
    private readonly ControlServerOptions _options;
    private readonly ControlContext _context;

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _watchTick;
    private readonly object _gate = new();

    // The port and reach actually in force. Recorded rather than re-read from settings, so a
    // Settings change mid-run is visible to the host as a changed value without the next accept
    // quietly re-homing.
    private int _boundPort;
    private bool _boundLan;

    public ControlServer(
        IStudioCommands studio, ControlSessions sessions, IControlSettings settings, IControlHost host,
        ControlServerOptions? options = null)
    {
        _studio = studio;
        _sessions = sessions;
        _settings = settings;
        _host = host;
        // Without explicit options, the server uses the same limits as the session store.
        _options = options ?? sessions.Options;
        _context = new ControlContext(studio, _options, settings);
        // This gives BoundPort the configured value before StartAsync has bound anything.
        _boundPort = settings.Port;
    }

    /// <summary>The port actually bound — the live one after a rebind.</summary>
    public int BoundPort => _boundPort;

    public bool IsListening { get; private set; }

    public Task StartAsync()
    {
        lock (_gate)
        {
            // A second start while already listening does nothing.
            if (_listener != null) return Task.CompletedTask;

            bool lan = _settings.AllowsLan;
            int port = _settings.Port;
            try
            {
                // Without the LAN opt-in, only loopback is bound, so other machines can't connect
                // at all.
                var listener = new TcpListener(lan ? IPAddress.Any : IPAddress.Loopback, port);
                listener.Start(64);
                _listener = listener;
                // The port is read back from the socket, so a configured port of 0 records the
                // port the OS picked.
                _boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                _boundLan = lan;
                IsListening = true;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // Capture the listener rather than reading the field: RebindAsync can reassign
                // _listener while this loop is still draining the old one.
                _loop = Task.Run(() => AcceptLoopAsync(listener, ct));
                _host.ListeningChanged(true, lan ? "0.0.0.0" : "127.0.0.1", _boundPort, null);
            }
            catch (Exception e)
            {
                // Port in use (often a stale copy), or LAN off and nothing routable. Say so.
                IsListening = false;
                // A failed bind reports the requested port, because nothing got bound.
                _host.ListeningChanged(false, lan ? "0.0.0.0" : "127.0.0.1", port, e.Message);
            }
        }
        return Task.CompletedTask;
    }

    public async Task RebindAsync()
    {
        await StopAsync("The control port changed").ConfigureAwait(false);
        await StartAsync().ConfigureAwait(false);
    }

    public async Task StopAsync(string reason = "PelvaLia is shutting down")
    {
        Task? loop;
        lock (_gate)
        {
            // Cancelling first means a loop woken by Stop sees the token set and exits, instead of
            // accepting on a dead listener.
            _cts?.Cancel();
            try { _listener?.Stop(); } catch { } // interrupts AcceptSocketAsync immediately
            _listener = null;
            loop = _loop;
            _loop = null;
            IsListening = false;
        }
        // The old loop must finish before the session ends, so a request it is still accepting
        // can't outlive the teardown.
        if (loop != null) try { await loop.ConfigureAwait(false); } catch { }
        // A rebind also goes through here, so a port change ends the operator's session.
        _sessions.EndSessionNow(reason);
        // This reports the port and reach that were last bound, not what settings say now.
        _host.ListeningChanged(false, _boundLan ? "0.0.0.0" : "127.0.0.1", _boundPort, null);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket client;
            try { client = await listener.AcceptSocketAsync(ct).ConfigureAwait(false); }
            catch { break; } // StopAsync cancelled, or the listener was stopped out from under us

            // Each connection runs on its own. The shared token lets StopAsync cancel reads still
            // in flight.
            _ = Task.Run(() => HandleAsync(client, ct));
        }
    }

    private async Task HandleAsync(Socket socket, CancellationToken ct)
    {
        try
        {
            socket.NoDelay = true;
            await using var stream = new NetworkStream(socket, ownsSocket: true);

            var buffer = new List<byte>();
            var chunk = new byte[_options.ReceiveChunkBytes];
            while (true)
            {
                int n = await stream.ReadAsync(chunk.AsMemory(), ct).ConfigureAwait(false);
                if (n == 0) return;
                buffer.AddRange(new ArraySegment<byte>(chunk, 0, n));
                // The cap covers header plus body together. A request that reaches it is dropped
                // without a reply.
                if (buffer.Count >= _options.MaxRequestBytes) return;

                // The buffer is searched from the start on every read, so a terminator split
                // across two reads is still found.
                var data = buffer.ToArray();
                int headerEnd = ControlHttp.IndexOfHeaderEnd(data);
                if (headerEnd < 0) continue;

                string header = System.Text.UTF8Encoding.UTF8.GetString(data, 0, headerEnd);
                // A bad length is answered with 400 as soon as the header is complete, without
                // waiting for a body.
                int? length = ControlHttp.ContentLength(header, _options.MaxRequestBytes);
                if (length == null)
                {
                    await stream.WriteAsync(ControlHttp.Response(400, "Bad Request", ControlHttp.BadRequestBody), ct).ConfigureAwait(false);
                    return;
                }
                int bodyStart = headerEnd + 4;
                // Bytes beyond the declared length are never read. Only length bytes are copied
                // below.
                if (data.Length - bodyStart < length.Value) continue; // body still arriving

                // The origin check runs only once the whole request has arrived, just before
                // routing.
                if (!ControlHttp.IsLocallyOriginated(header, _boundPort, _boundLan))
                {
                    await stream.WriteAsync(ControlHttp.Response(403, "Forbidden", ControlHttp.ForbiddenBody), ct).ConfigureAwait(false);
                    return;
                }

                var body = new byte[length.Value];
                System.Buffer.BlockCopy(data, bodyStart, body, 0, body.Length);
                var result = await RouteAsync(body, ct).ConfigureAwait(false);
                // Method-level errors still go out as 200. The outcome is in the envelope's
                // ok/error.
                await stream.WriteAsync(ControlHttp.Response(200, "OK", result.ToJsonString()), ct).ConfigureAwait(false);
                return;
            }
        }
        catch
        {
            // A bad client must never take the listener down; there's nobody to report to.
        }
    }

    /// <summary>Route one body. Public so harnesses can drive the method table without a socket.</summary>
    public async Task<JsonObject> RouteAsync(ReadOnlyMemory<byte> body, CancellationToken ct = default)
    {
        JsonObject? request = null;
        // JSON that parses to an array or scalar becomes null and gets the same bad_request reply
        // as a parse error.
        try { request = JsonNode.Parse(body.Span) as JsonObject; }
        catch (JsonException) { /* fall through to the malformed-envelope reply */ }
        string method;
        // "method" must be a JSON string. A number or an object is refused.
        if (request is null || request["method"] is not JsonValue m || !m.TryGetValue<string>(out method!))
        {
            return ControlEnvelope.Failure("bad_request", "Body must be JSON with a \"method\".");
        }

        // Missing or non-object params become an empty object, so handlers never see null here.
        var p = request["params"] as JsonObject ?? new JsonObject();
        string? token = ControlParams.Str(request, "token");
        // Derived access keys are not tokens. A panel or watch key looks up its own row and
        // resolves to a grant limited to the methods its kind permits.
        var panelGrant = _sessions.PanelGrant(ControlParams.Str(request, "panelKey"));
        var watchGrant = _sessions.WatchGrant(ControlParams.Str(request, "watchKey"));

        switch (method)
        {
            // Outside the one-at-a-time policy by design: discovery, status, watchdog snapshot,
            // and the session handshake have to work before (or without) one.
            case "ping": return ControlEnvelope.Success(PingPayload());
            case "status": return ControlEnvelope.Success(await StatusPayloadAsync().ConfigureAwait(false));
            case "cameras":
                return ControlEnvelope.Success(new JsonObject { ["cameras"] = CameraPayloads() });
            case "diagnostics": return ControlEnvelope.Success(DiagnosticsPayload(p));
            case "session": return ControlEnvelope.Success(_sessions.SessionPayload());
            case "watch_state": return ControlEnvelope.Success(await WatchStatePayloadAsync().ConfigureAwait(false));
            case "request_control": return (await RequestControlAsync(p, ct).ConfigureAwait(false)).ToEnvelopeValue();
            case "end_control":
                return _sessions.EndWithToken(token)
                    ? ControlEnvelope.Success(new JsonObject { ["ended"] = true })
                    : ControlEnvelope.Failure("no_session", "That token does not match an active session.");
        }

        // Read-only: the watchdog path (see ReadOnlyMethods).
        if (ControlSessions.ReadOnlyMethods.Contains(method))
            return await PerformAsync(method, p, ControlSessions.ReadOnlyGrant).ConfigureAwait(false);

        // Derived-key session. These grants deliberately know no operator token.
        if (panelGrant is not null)
            return await PerformAsync(method, p, panelGrant).ConfigureAwait(false);

        if (watchGrant is not null)
        {
            // A watch accepts ONLY its declared list. A refusal must not echo the params.
            if (watchGrant.AllowedMethods?.Contains(method) != true)
                return ControlEnvelope.Failure("not_permitted", $"The Apple Watch key can't call {method}.");
            return await PerformAsync(method, p, watchGrant).ConfigureAwait(false);
        }

        // The operator token is the last route. It is reached only when neither derived key
        // resolved.
        var session = _sessions.Authorized(token);
        if (session == null)
        {
            return ControlEnvelope.Failure(
                "needs_approval", "No approved control session. Call request_control and have the operator approve it in PelvaLia.");
        }
        return await PerformAsync(method, p, session).ConfigureAwait(false);
    }

    private Task<ControlResult> RequestControlAsync(JsonObject? p, CancellationToken ct)
    {
        return _sessions.RequestControlAsync(
            ControlParams.Str(p, "client") ?? "Unidentified agent",
            ControlParams.Str(p, "reason") ?? "No reason given",
            ControlParams.Dbl(p, "seconds") ?? _options.MaxSessionDuration.TotalSeconds,
            ct);
    }

    /// <summary>Asks for a control session on behalf of a local caller, answered as an envelope.</summary>
    public async Task<JsonObject> RequestLocalSessionAsync(string client, string reason, double seconds)
        => (await _sessions.RequestControlAsync(client, reason, seconds, default).ConfigureAwait(false)).ToEnvelopeValue();

    /// <summary>Runs a method for a local caller holding a session token, with the same
    /// session gate as {@code RouteAsync}.</summary>
    public async Task<JsonObject> ExecuteLocalAsync(string method, JsonObject p, string? token)
    {
        // There is no open-method or read-only shortcut here, so every method needs a live
        // session.
        var session = _sessions.Authorized(token);
        if (session == null)
        {
            return ControlEnvelope.Failure(
                "needs_approval",
                "The control session has ended. Ask the operator for a new one.");
        }
        return await PerformAsync(method, p, session).ConfigureAwait(false);
    }

    /// <summary>A Remote Producer's turn.
    ///
    /// <para>{@code allowedMethods} is the producer's own grants list; {@code null} means a
    /// Sr. Producer, who may call everything on-air. {@code ping}, {@code status} and
    /// {@code cameras} are answered before any grant check; the session handshake and
    /// diagnostics are refused.</para></summary>
    public async Task<JsonObject> ExecuteRemoteProducerAsync(
        string method, JsonObject p, string producerName,
        IReadOnlySet<string>? allowedMethods,
        Func<string, JsonObject, JsonObject>? leadOnly = null)
    {
        // A producer must never take OR end control.
        switch (method)
        {
            // Allowed in every state: who we are, what we can do.
            case "ping": return ControlEnvelope.Success(PingPayload());
            case "cameras":
                return ControlEnvelope.Success(new JsonObject { ["cameras"] = CameraPayloads() });
            case "status": return ControlEnvelope.Success(await StatusPayloadAsync().ConfigureAwait(false));
            // A producer's handshake and control transitions are wrong-caller refusals.
            case "session":
            case "request_control":
            case "end_control":
            case "diagnostics":
            case "watch_state":
                return ControlEnvelope.Failure("not_permitted", $"Remote producers can't call {method}.");
        }

        // Read-only methods skip the producer's grants list entirely.
        if (ControlSessions.ReadOnlyMethods.Contains(method))
            return await PerformAsync(method, p, ControlSessions.ReadOnlyGrant).ConfigureAwait(false);

        // Only the Sr. Producer changes setup; contributors keep their grants list.
        if (method is "settings_patch" or "setup_patch")
        {
            // A null list marks the Sr. Producer. Any list at all, even one naming this method, is
            // refused.
            if (allowedMethods != null)
            {
                _sessions.Note($"Refused {method} from producer {producerName}");
                return ControlEnvelope.Failure("not_permitted", "Only a Sr. Producer can change this studio's setup.");
            }
            _sessions.Note($"Producer {producerName}: {method}");
            // Without a leadOnly handler, a permitted setup change still fails as unavailable.
            return leadOnly?.Invoke(method, p)
                ?? ControlEnvelope.Failure("unavailable", $"{method} is not available yet in PelvaLia for Windows.");
        }

        // Remote-backed actions follow the producer's grants, not the operator session.
        if (allowedMethods != null && !allowedMethods.Contains(method))
        {
            _sessions.Note($"Refused {method} from producer {producerName}");
            return ControlEnvelope.Failure("not_permitted", $"{producerName} doesn't have permission for that.");
        }

        // This grant is built fresh for each call: it has no token, never expires, and always
        // carries on-air permission, so the producer's list is the only limit.
        var grant = new ControlGrant("", $"Producer {producerName}", "Remote Producer",
            DateTimeOffset.UtcNow, DateTimeOffset.MaxValue, AllowsOnAir: true, allowedMethods);
        _sessions.Note($"Producer {producerName}: {method}");
        return await PerformAsync(method, p, grant).ConfigureAwait(false);
    }

    public IEnumerable<string> RecentActions(int count)
        => _sessions.ActionLog.Take(count).Select(e => e.Text);

    private async Task<JsonObject> PerformAsync(string method, JsonObject? p, ControlGrant grant)
    {
        // The readiness check runs before any routing, so ptz and unknown methods also get
        // not_ready during startup.
        if (!_studio.IsReady)
            return ControlEnvelope.Failure("not_ready", "PelvaLia is still starting up.");

        ControlResult result;
        // "ptz" is not a command-table row: its own router branches off {@code action}.
        if (method == "ptz")
            result = await PtzRouter.RouteAsync(NewCall(method, grant), p, _context).ConfigureAwait(false);
        else if (ControlCommandTable.TryGet(method, out var command))
        {
            // Anything that isn't read-only needs a grant with on-air permission.
            if (command.Gate != ControlGate.None && !grant.AllowsOnAir)
                return ControlEnvelope.Failure(
                    "not_permitted",
                    command.Gate == ControlGate.OnAirLong
                        ? "This session was approved without on-air permission. The operator must grant a new session with on-air enabled."
                        : "This session was approved without on-air permission.");
            result = await command.Handler(NewCall(method, grant), p, _context).ConfigureAwait(false);
        }
        else
            return ControlEnvelope.Failure("unknown_method", $"{method} is not a control method.");

        return result.ToEnvelope();
    }

    private ControlCall NewCall(string method, ControlGrant grant)
        => new(method, grant, _sessions.Note);

    private JsonObject PingPayload() => new()
    {
        ["app"] = _options.AppName,
        ["version"] = _options.Version,
        ["build"] = _options.Build,
        ["controlApi"] = 1,
    };

    private JsonArray CameraPayloads()
    {
        var arr = new JsonArray();
        int position = 0;
        foreach (var cam in _studio.OrderedCameras())
        {
            // Positions count from 1, in the order OrderedCameras returns them.
            position++;
            arr.Add(new JsonObject
            {
                // 1-based.
                ["position"] = position,
                // What the camera IS, for an agent that can't rely on its position number.
                ["label"] = cam.Label,
                ["id"] = cam.Id.ToString().ToUpperInvariant(),
                ["kind"] = cam.Kind,
                ["name"] = cam.Name,
                ["fps"] = cam.Fps,
                ["onAir"] = cam.OnAir,
                ["onDeck"] = cam.OnDeck,
            });
        }
        return arr;
    }

    /// <summary>The status snapshot, for local callers.</summary>
    public Task<JsonObject> LocalStatusAsync() => StatusPayloadAsync();

    private async Task<JsonObject> StatusPayloadAsync()
    {
        // Before startup, only "ready": false is sent, without the session block.
        if (!_studio.IsReady) return new JsonObject { ["ready"] = false };
        var payload = await _studio.StatusAsync().ConfigureAwait(false);
        payload["session"] = _sessions.SessionPayload();
        return payload;
    }

    /// <summary>The presentation answer for an approved Apple Watch: the studio's watch snapshot,
    /// marked active with a rising tick, plus how often to refresh.</summary>
    private async Task<JsonObject> WatchStatePayloadAsync()
    {
        // Before startup the reply is empty and the tick is not advanced.
        if (!_studio.IsReady) return new JsonObject();
        var snapshot = await _studio.WatchSnapshotAsync().ConfigureAwait(false);
        snapshot["link"] = "active";
        // One counter is shared by every caller, and handlers run concurrently, hence Interlocked.
        snapshot["tick"] = Interlocked.Increment(ref _watchTick);
        return new JsonObject { ["snapshot"] = snapshot, ["refreshSeconds"] = _options.WatchRefreshSeconds };
    }

    private JsonObject DiagnosticsPayload(JsonObject? p)
    {
        // The lines value is clamped between 1 and DiagnosticsMaxLines: 0 or a negative becomes 1,
        // and with a maximum of 200, 5000 becomes 200.
        int wanted = Math.Min(Math.Max(1, ControlParams.Int(p, "lines") ?? _options.DiagnosticsDefaultLines), _options.DiagnosticsMaxLines);
        // A path from the provider takes precedence over the fixed path.
        var path = _options.DiagnosticsLogPathProvider?.Invoke() ?? _options.DiagnosticsLogPath;
        try
        {
            // A missing file is thrown into the catch, so it gets the same "not readable" reply as
            // a read failure.
            if (path is null || !File.Exists(path)) throw new IOException();
            // ReadWrite sharing lets the logger keep writing while this reads.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long tail = _options.DiagnosticsTailBytes;
            // Only the last DiagnosticsTailBytes are read. For a 1 MB log with a 64 KB tail,
            // reading starts 65536 bytes from the end, so the first line may be cut short.
            if (stream.Length > tail) stream.Seek(stream.Length - tail, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var arr = new JsonArray();
            foreach (var line in lines.TakeLast(wanted)) arr.Add(line);
            return new JsonObject { ["lines"] = arr };
        }
        catch
        {
            return new JsonObject { ["lines"] = new JsonArray(), ["note"] = "The diagnostic log is not readable" };
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync("PelvaLia is shutting down").ConfigureAwait(false);
}

internal static class ControlResultExtensions
{
    /// <summary>
    /// A failure with no message is sent with an empty string, not null.
    /// </summary>
    public static JsonObject ToEnvelopeValue(this ControlResult result)
        => result.IsOk ? ControlEnvelope.Success(result.Value ?? new JsonObject()) : ControlEnvelope.Failure(result.Code, result.Message ?? "");
}
