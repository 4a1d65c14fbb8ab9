using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// One conversation with an Mevo camera — the brand's <c>PTZCamera</c>: the
/// connection plus its command protocol. Persistent: we open once, authorize once,
/// and reuse, rather than paying discovery→connect→authorize per command as the
/// app does. Commands are serialized (the app throws <c>busy</c> on an in-flight
/// one), and a connection dropped between requests is rebuilt transparently —
/// power-off commands are never replayed onto a fresh connection.
/// </summary>
public sealed class MevoCamera : IDisposable
{
    private readonly IMevoTransport _transport;
    private readonly TimeSpan _timeout;
    private readonly object _gate = new();

    /// <summary>Receive buffer. A reassembly buffer, not a single-read buffer: frames
    /// can split across reads.</summary>
    private MevoFrameDecoder _decoder = new();
    private IMevoConnection? _connection;
    private bool _authorized;
    /// <summary>One command in flight at a time, across every caller on this conversation.</summary>
    private bool _inFlight;

    public MevoTarget Target { get; }

    public string ClientId { get; }
    public string AppVersion { get; }

    public MevoCamera(
        MevoTarget target,
        string clientId,
        string appVersion,
        TimeSpan timeout,
        IMevoTransport? transport = null)
    {
        Target = target;
        ClientId = clientId;
        AppVersion = appVersion;
        _timeout = timeout;
        _transport = transport ?? new MevoTlsTransport();
    }

    /// <summary>
    /// Drops the connection; the next command rebuilds and re-authorizes. Also how
    /// the power-off path ends the conversation.
    /// </summary>
    public void Close()
    {
        IMevoConnection? doomed;
        lock (_gate)
        {
            doomed = _connection;
            _connection = null;
            _authorized = false;
            // A fresh decoder keeps leftover bytes from the old stream from being read as the
            // start of the next connection's frames.
            _decoder = new MevoFrameDecoder();
        }
        // Disposed outside the lock so a slow or blocking dispose never holds the gate. Exceptions
        // are swallowed because the link may already be torn down.
        try { doomed?.Dispose(); } catch { /* already gone */ }
    }

    public void Dispose() => Close();

    /// <summary>
    /// Sends one command and returns the camera's reply. <paramref name="fields"/> go
    /// straight out as the request body's extra keys.
    /// Throws <see cref="MevoException"/> for every failure mode.
    /// </summary>
    public async Task<MevoReply> SendAsync(string name, JsonObject? fields = null)
    {
        lock (_gate)
        {
            // A second caller is refused with busy rather than queued. The flag is checked and set
            // under the gate so two callers can't both pass.
            if (_inFlight) throw MevoException.Busy();
            _inFlight = true;
        }
        try
        {
            var payload = MevoProtocol.Command(name, fields);
            bool pooled;
            // Captured before EnsureAuthorizedAsync runs, so only a connection that already
            // existed before this call earns a replay. A connection built during this call that
            // then fails is not retried.
            lock (_gate) pooled = _connection != null && _authorized;
            try
            {
                await EnsureAuthorizedAsync().ConfigureAwait(false);
                var commandName = name;
                var reply = await TransactAsync(payload).ConfigureAwait(false);
                return Finish(commandName, reply);
            }
            catch (Exception e) when (pooled && !MevoProtocol.PowerOffCommands.Contains(name) && IsDrop(e))
            {
                // A pooled connection can die between transactions (the camera timed
                // it out). Rebuild once and replay — only ever for commands that
                // didn't just turn the camera off.
                Close();
                // The replay gets no catch of its own, so a second drop propagates to the caller.
                await EnsureAuthorizedAsync().ConfigureAwait(false);
                var commandName = name;
                var reply = await TransactAsync(payload).ConfigureAwait(false);
                return Finish(commandName, reply);
            }
        }
        finally { lock (_gate) _inFlight = false; }
    }

    /// <summary>
    /// The camera's effective settings. Sends only the keys current firmware
    /// reports; keys it has renamed come back as nulls rather than failing the call.
    /// </summary>
    public async Task<JsonObject> GetSettingsAsync()
    {
        var fields = new JsonObject
        {
            ["settings"] = new JsonArray(MevoProtocol.SettingKeys.Select(k => (JsonNode?)JsonValue.Create(k)).ToArray()),
        };
        var reply = await SendAsync("get_settings", fields).ConfigureAwait(false);
        return MevoProtocol.ParseSettings(reply.Raw);
    }

    public Task SetSettingsAsync(JsonObject values) => SendAsync("set_settings", values);

    public Task PingAsync() => SendAsync("ping");

    /// <summary>
    /// Restarts the camera. The conversation is over when this returns, whether the
    /// reply arrived or the socket dropped with the camera.
    /// </summary>
    public async Task RebootAsync()
    {
        // Close runs only when SendAsync returns normally. If it throws, the caller sees the
        // exception instead.
        await SendAsync("reboot").ConfigureAwait(false);
        Close();
    }

    /// <summary>
    /// Powers the camera off. The reply land and the socket drop are two orderings
    /// of the same success (see <see cref="MevoProtocol.PowerOffCommands"/>).
    /// </summary>
    public async Task ShutDownAsync()
    {
        await SendAsync("shut_down").ConfigureAwait(false);
        Close();
    }

    private static bool IsDrop(Exception e) => e is MevoException { Kind: MevoErrorKind.Closed } or IOException or System.Net.Sockets.SocketException;

    private static MevoReply Finish(string name, MevoReply reply)
    {
        if (reply.Unsupported) throw MevoException.Unsupported(name);
        // An empty error description is replaced by a generic message that names the command.
        if (!reply.Result) throw MevoException.CommandFailed(reply.ErrorDescription.Length == 0 ? $"The camera could not complete {name}." : reply.ErrorDescription);
        return reply;
    }

    // MARK: - Connection lifecycle

    /// <summary>
    /// Ensures an authorized connection, building one if needed — a single handshake
    /// for the whole app, shared by every caller (the app's model does the same).
    /// </summary>
    private async Task EnsureAuthorizedAsync()
    {
        lock (_gate)
        {
            if (_connection != null && _authorized) return;
        }
        // This also discards a connection that is open but never finished authorizing.
        Close();
        await OpenAsync().ConfigureAwait(false);

        MevoReply reply;
        try
        {
            reply = await TransactAsync(MevoProtocol.AuthorizePayload(AppVersion, ClientId)).ConfigureAwait(false);
        }
        catch (MevoException e) when (e.Kind == MevoErrorKind.Closed)
        {
            // The camera closed on the authorization attempt — refused.
            Close();
            throw MevoException.AuthorizationRejected("");
        }

        if (!reply.Result)
        {
            var msg = reply.ErrorDescription;
            Close();
            throw MevoException.AuthorizationRejected(msg);
        }
        // Set only after a successful authorize reply. Every failure path above closes first, so a
        // half-authorized connection is never pooled.
        lock (_gate) _authorized = true;
    }

    private async Task OpenAsync()
    {
        // The decoder is reset before the connection exists, so no bytes from a previous socket
        // can reach it.
        lock (_gate) _decoder = new MevoFrameDecoder();
        var conn = await GuardedAsync(ct => _transport.OpenAsync(Target, ct)).ConfigureAwait(false);
        lock (_gate) _connection = conn;
    }

    /// <summary>
    /// One command out, one reply in. Stray <c>_notification</c> frames can precede
    /// the reply and are skipped via the transaction's name (one arriving between two
    /// transactions is the next one's problem — the cursor protocol handles that).
    /// </summary>
    private async Task<MevoReply> TransactAsync(JsonObject payload)
    {
        IMevoConnection conn;
        MevoFrameDecoder decoder;
        lock (_gate)
        {
            // The connection and decoder are captured together under the gate. A concurrent Close
            // swaps in new ones without disturbing this transaction.
            conn = _connection ?? throw MevoException.NotConnected();
            decoder = _decoder;
        }
        // If the payload has no command key, the name is empty and replies are classified against
        // an empty name.
        var name = BrandJson.AsString(payload["command"]) ?? "";
        var frame = MevoProtocol.EncodeFrame(payload);
        var notifications = new List<string>();
        var power = MevoProtocol.PowerOffCommands.Contains(name);

        return await GuardedAsync(async ct =>
        {
            await conn.SendAsync(frame, ct).ConfigureAwait(false);
            while (true)
            {
                try
                {
                    // Buffered frames are drained before reading again, because an earlier read
                    // may already hold the reply.
                    while (decoder.NextFrame() is { } j)
                    {
                        switch (MevoProtocol.Classify(j, name))
                        {
                            case MevoProtocol.Classified.Reply { Value: var reply }:
                                reply.Notifications = notifications;
                                return reply;
                            case MevoProtocol.Classified.Notification n:
                                notifications.Add(n.Name);
                                // "On the way down" — the reply may never come; the
                                // socket drop that follows is the success.
                                if (power && n.Name == "camera_will_shutdown_notification")
                                    return MevoReply.SynthesizedSuccess(name, notifications, false);
                                break;
                        }
                    }
                    var chunk = await conn.ReceiveAsync(ct).ConfigureAwait(false);
                    decoder.Append(chunk);
                }
                catch (MevoException e) when (e.Kind == MevoErrorKind.Closed && power)
                {
                    // For power-off commands the camera closing the socket counts as success. The
                    // true flag records that it ended by a drop, not by a notification.
                    return MevoReply.SynthesizedSuccess(name, notifications, true);
                }
            }
        }).ConfigureAwait(false);
    }

    // MARK: - Bounded awaits

    /// <summary>
    /// The single timeout policy: without one, a dead peer would park the caller
    /// until the OS gave up. A timed-out link is closed — it's in an unknown state.
    /// </summary>
    private async Task<T> GuardedAsync<T>(Func<CancellationToken, Task<T>> operation)
    {
        // One deadline covers the whole operation: the send and every read until the reply, not
        // each read separately.
        using var cts = new CancellationTokenSource(_timeout);
        // On expiry the live connection is disposed, so a send or receive blocked in the transport
        // is released instead of waiting on the token.
        using var registration = cts.Token.Register(() =>
        {
            IMevoConnection? conn;
            lock (_gate) conn = _connection;
            try { conn?.Dispose(); } catch { /* already gone */ }
        });
        try
        {
            return await operation(cts.Token).ConfigureAwait(false);
        }
        catch when (cts.IsCancellationRequested)
        {
            // Once the deadline has passed, whatever exception surfaced becomes Timeout, including
            // the one thrown by the socket disposed above.
            Close();
            throw MevoException.Timeout();
        }
    }
}
