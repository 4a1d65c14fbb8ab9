/*
 * Serves live RTP video and audio to RTSP players that connect over TCP. Start opens the listener,
 * a housekeeping timer and an accept loop. Each accepted connection gets a reader task, which
 * parses RTSP requests and passes them to Handle, and a writer task, which drains that client's
 * outbox onto the socket. The caller pushes already-packetized RTP through SendVideo and
 * SendAudio, which queue the packets for every client that has reached PLAY. Housekeeping closes
 * connections that have gone silent and emits RTCP sender reports. The client list and per-client
 * session state are shared across these tasks and are only changed under _gate.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Channels;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Streaming.RtspOutput;

/// <summary>
/// PelvaLia's own RTSP server.
///
/// One listening socket, several client sockets. Everything is TCP-interleaved
/// (RFC 2326 §10.12); UDP transport is refused. Each client gets its own queue and a
/// writer task, so a client stalled on its video cannot hold the other clients back.
///
/// Handle() does its work under _gate, as does every fan-out Write, so a TEARDOWN reply
/// is queued in order with the media before the client is closed.
/// </summary>
public sealed class RtspServer : IDisposable
{
    /// <summary>
    /// The realm is sent in authentication challenges and also checked when a client's credentials
    /// are verified.
    /// </summary>
    private const string Realm = "PelvaLia";

    /// <summary>
    /// Port 0 lets the OS pick a port, which BoundPort then reports. A null Bind listens on every
    /// interface. Authentication is enforced only when both Username and Password are set.
    /// </summary>
    public sealed record Options(
        int Port, string Path, string? Username, string? Password, RtspOutputConfig Config, IPAddress? Bind = null);

    /// <summary>
    /// Reported through OnStateChange: Listening after a successful Start, Failed with a message
    /// when the port is out of range or binding fails, and Stopped after Stop.
    /// </summary>
    public abstract record State
    {
        public sealed record Stopped : State;
        public sealed record Listening : State;
        public sealed record Failed(string Message) : State;
    }

    private readonly Options _options;
    /// <summary>
    /// One clock per stream, shared by all clients. SendVideo and SendAudio record the latest RTP
    /// timestamp and wall time in it, and sender reports extrapolate from those values.
    /// </summary>
    private readonly StreamClock _video;
    private readonly StreamClock _audio;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Timer? _housekeeping;
    /// <summary>
    /// Guards _clients and the per-client session fields, which Handle, the fan-out methods,
    /// Housekeeping and Close all read and change.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Client> _clients = new();
    private long _lastReport = Environment.TickCount64;

    /// <summary>
    /// Receives the host part of the request URL and returns the SDP body. A null result makes
    /// DESCRIBE answer 503.
    /// </summary>
    public Func<string, string?>? SdpProvider { get; set; }
    public Action<State>? OnStateChange { get; set; }
    /// <summary>
    /// Arguments are the number of playing clients and the total number of connected clients.
    /// </summary>
    public Action<int, int>? OnClientsChange { get; set; }
    public Action? OnPlayStarted { get; set; }

    public uint VideoSsrc => _video.Ssrc;
    public uint AudioSsrc => _audio.Ssrc;

    /// <summary>What the OS gave us. Differs from the requested port only when that was 0.</summary>
    public int BoundPort => (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0;

    public RtspServer(Options options)
    {
        _options = options;
        // Video uses the 90 kHz RTP clock. Audio ticks at the configured sample rate, which is
        // also the rate sender reports use to extrapolate the audio timestamp.
        _video = new StreamClock(RandomSsrc(), 90000);
        _audio = new StreamClock(RandomSsrc(), options.Config.AudioSampleRate);
    }

    /// <summary>
    /// Random per stream, odd, and unrelated between the two.
    /// </summary>
    private static uint RandomSsrc() => (uint)(RandomNumberGenerator.GetInt32(1, int.MaxValue) * 2 - 1);

    // MARK: lifecycle

    public void Start()
    {
        // While a listener exists, a second Start returns without doing anything, so only one
        // accept loop and one timer ever run.
        lock (_gate)
        {
            if (_listener is not null) return;
            if (_options.Port is < 0 or > 65535)
            {
                OnStateChange?.Invoke(new State.Failed(L10n.Get("Invalid port")));
                return;
            }
            var listener = new TcpListener(_options.Bind ?? IPAddress.Any, _options.Port);
            try { listener.Start(); }
            catch (SocketException ex)
            {
                // Only an address already in use gets a localized message naming the port. Any
                // other socket error passes its own message through.
                OnStateChange?.Invoke(new State.Failed(ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? L10n.Get("Port %lld is already in use", (long)_options.Port)
                    : ex.Message));
                return;
            }
            _listener = listener;
            _cts = new CancellationTokenSource();

            var cfg = _options.Config;
            // The tick is the shorter of the report interval and a quarter of the session timeout,
            // but never under 0.5 s. For example, a 5 s interval with a 60 s timeout gives min(5,
            // 15) = 5 s, while a 1 s timeout gives 0.25 s, which is raised to 0.5 s.
            var period = TimeSpan.FromSeconds(Math.Max(0.5, Math.Min(cfg.SenderReportIntervalSeconds, cfg.SessionTimeoutSeconds / 4.0)));
            _housekeeping = new Timer(_ => Housekeeping(), null, period, period);
            var ct = _cts.Token;
            // Stop cancels this token and stops the listener, and either one ends the accept loop.
            _ = Task.Run(() => AcceptLoop(listener, ct));
        }
        // Raised after the lock is released, so a handler can call back into the server.
        OnStateChange?.Invoke(new State.Listening());
    }

    public void Stop()
    {
        List<Client> snapshot;
        lock (_gate)
        {
            _housekeeping?.Dispose();
            _housekeeping = null;
            _cts?.Cancel();
            _cts = null;
            _listener?.Stop();
            _listener = null;
            // The list is emptied while the lock is held, so neither fan-out nor housekeeping
            // reaches these clients while they are being closed.
            snapshot = _clients.ToList();
            _clients.Clear();
        }
        // Closing with notify off avoids one count report per client. A single (0, 0) report
        // follows instead.
        foreach (var client in snapshot) Close(client, notify: false);
        OnClientsChange?.Invoke(0, 0);
        OnStateChange?.Invoke(new State.Stopped());
    }

    public void Dispose() => Stop();

    // MARK: fan-out

    public void SendVideo(IReadOnlyList<byte[]> packets, bool isKeyframe, uint rtpTimestamp)
    {
        // Counts payload bytes only, taking away the 12-byte fixed RTP header from each packet. A
        // 1400-byte packet adds 1388, and a packet shorter than 12 bytes adds 0.
        var octets = packets.Sum(p => Math.Max(0, p.Length - 12));
        lock (_gate)
        {
            // The clock is updated even when no client is playing, so a later sender report still
            // has a reference point.
            _video.LastTimestamp = rtpTimestamp;
            _video.LastWall = UnixNow();
            _video.Seen = true;
            foreach (var client in _clients)
            {
                if (!client.Playing || client.VideoChannel is not { } ch) continue;
                // Drop until the new keyframe, so nobody decodes against the
                // reference frames from before the switch.
                if (client.NeedsKeyframe)
                {
                    if (!isKeyframe) continue;
                    client.NeedsKeyframe = false;
                }
                // PendingBytes counts bytes queued but not yet written by this client's writer
                // task. Past the limit, the whole frame is skipped and the client waits for a
                // keyframe.
                if (Interlocked.Read(ref client.PendingBytes) > _options.Config.MaxClientBacklogBytes)
                {
                    // This client cannot drain. Hand it the next keyframe rather
                    // than queueing more behind what it has not sent yet; every other
                    // client keeps receiving.
                    client.NeedsKeyframe = true;
                    continue;
                }
                foreach (var packet in packets) Write(client, RtpPacketizer.Interleaved(ch, packet));
                // These totals go into the sender reports. They are uint, so they wrap after 2^32.
                client.VideoPackets += (uint)packets.Count;
                client.VideoOctets += (uint)octets;
            }
        }
    }

    public void SendAudio(byte[] packet, uint rtpTimestamp)
    {
        var octets = (uint)Math.Max(0, packet.Length - 12);
        lock (_gate)
        {
            _audio.LastTimestamp = rtpTimestamp;
            _audio.LastWall = UnixNow();
            _audio.Seen = true;
            foreach (var client in _clients)
            {
                if (!client.Playing || client.AudioChannel is not { } ch) continue;
                // Audio has no keyframe gating, so a backlogged client simply loses the audio
                // packets sent while it is over the limit.
                if (Interlocked.Read(ref client.PendingBytes) > _options.Config.MaxClientBacklogBytes) continue;
                Write(client, RtpPacketizer.Interleaved(ch, packet));
                client.AudioPackets += 1;
                client.AudioOctets += octets;
            }
        }
    }

    /// <summary>
    /// Seconds since the Unix epoch with millisecond resolution. This is the wall clock the sender
    /// reports map to NTP.
    /// </summary>
    private static double UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    // MARK: accept / read / write

    private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            { break; }

            // Every RTP packet is already a complete unit; Nagle would only sit on it.
            tcp.NoDelay = true;
            // NoDelay is set before the stream is taken. The client counts toward the total at
            // once but only counts as playing after PLAY.
            var client = new Client { Tcp = tcp, Stream = tcp.GetStream() };
            lock (_gate) _clients.Add(client);
            _ = Task.Run(() => WriteLoop(client));
            _ = Task.Run(() => ReadLoop(client, ct));
            NotifyClients();
        }
    }

    private async Task ReadLoop(Client client, CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            for (; ; )
            {
                // A zero-byte read means the peer closed its side, which ends the loop the same
                // way an error does.
                var read = await client.Stream.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read == 0) break;
                // Any bytes at all count as activity, not only complete requests, so even a
                // partial request keeps the session alive.
                client.LastActivity = Environment.TickCount64;
                // One read can yield zero, one or several requests. The parser keeps any
                // incomplete tail for the next read.
                foreach (var request in client.Parser.Append(buffer.AsSpan(0, read)))
                    Handle(request, client);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException) { }
        // The Closed flag makes this harmless after Stop, Housekeeping or TEARDOWN has already
        // closed the client.
        Close(client, notify: true);
    }

    // MARK: writer

    private static async Task WriteLoop(Client client)
    {
        try
        {
            // The loop ends once Close completes the outbox and every queued item has been
            // written.
            await foreach (var data in client.Outbox.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                await client.Stream.WriteAsync(data).ConfigureAwait(false);
                // Decremented only after the write finishes, so a slow socket keeps PendingBytes
                // high and the fan-out methods hold back.
                Interlocked.Add(ref client.PendingBytes, -data.Length);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    private void Close(Client client, bool notify)
    {
        lock (_gate)
        {
            // The first caller wins. Later calls from the reader, the timer or Handle return here.
            if (client.Closed) return;
            client.Closed = true;
            client.Playing = false;
            _clients.Remove(client);
        }
        // Completing the outbox lets the writer finish what is already queued, then leave its
        // loop.
        client.Outbox.Writer.TryComplete(null);
        // Disposing the socket here instead could tear the TEARDOWN 200 out of the
        // writer's buffer before it has been sent. A short grace lets the writer
        // drain; the 200 ms is only ever paid once, at the end of a session.
        _ = Task.Delay(200).ContinueWith((Task _) => { client.Stream.Dispose(); client.Tcp.Dispose(); }, TaskScheduler.Default);
        // Stop passes false because it reports (0, 0) once for all clients.
        if (notify) NotifyClients();
    }

    private void NotifyClients()
    {
        int playing, total;
        // Both counts come from one locked pass, so they agree with each other.
        lock (_gate) { playing = _clients.Count(c => c.Playing); total = _clients.Count; }
        OnClientsChange?.Invoke(playing, total);
    }

    private void Write(Client client, byte[] data)
    {
        // Once a client is closed, nothing more is queued, so the writer's drain stays bounded.
        if (client.Closed) return;
        // The count goes up before the enqueue, so the writer's decrement can never run ahead of
        // it.
        Interlocked.Add(ref client.PendingBytes, data.Length);
        client.Outbox.Writer.TryWrite(data);
    }

    // MARK: housekeeping

    /// <summary>
    /// A player that lost its connection without saying TEARDOWN — cable pulled,
    /// Wi-Fi gone, machine asleep — holds its socket open indefinitely, and nothing
    /// else ever notices. RTSP keep-alives arrive on the same connection, so silence
    /// past SessionTimeoutSeconds means it is gone.
    /// </summary>
    private void Housekeeping()
    {
        var cfg = _options.Config;
        var now = Environment.TickCount64;
        List<Client> expired;
        lock (_gate)
        {
            // With a 60 s timeout, a client last heard from 61 000 ms ago gives 61 > 60 and is
            // closed. At exactly 60 s it is kept.
            expired = _clients.Where(c => (now - c.LastActivity) / 1000.0 > cfg.SessionTimeoutSeconds).ToList();
        }
        foreach (var client in expired) Close(client, notify: true);

        // A tick that lands up to 1 ms short of the interval still sends, so timer jitter does not
        // push a report back by a whole tick.
        if ((now - _lastReport) / 1000.0 >= cfg.SenderReportIntervalSeconds - 0.001)
        {
            _lastReport = now;
            SendSenderReports();
        }
    }

    /// <summary>
    /// RFC 3550 §6.4.1. Each report ties the stream's RTP timestamp to wall-clock NTP
    /// time, so players can keep audio and video in step.
    /// </summary>
    public void SendSenderReports()
    {
        var now = UnixNow();
        var (ntpHigh, ntpLow) = RtpPacketizer.Ntp(now);
        lock (_gate)
        {
            foreach (var client in _clients)
            {
                if (!client.Playing) continue;
                if (client.VideoChannel is { } vc && _video.Seen)
                {
                    // Extrapolates the last timestamp to now. Last 1000, 0.5 s later, at 90 kHz
                    // gives 1000 + 45000 = 46000. The uint sum wraps like an RTP timestamp.
                    var probe = _video.LastTimestamp + (uint)(long)(Math.Max(0, now - _video.LastWall) * _video.Rate);
                    // The report goes on the channel right after the client's RTP channel.
                    Write(client, RtpPacketizer.Interleaved((byte)(vc + 1), RtpPacketizer.SenderReport(
                        _video.Ssrc, ntpHigh, ntpLow, probe, client.VideoPackets, client.VideoOctets)));
                }
                if (client.AudioChannel is { } ac && _audio.Seen)
                {
                    var probe = _audio.LastTimestamp + (uint)(long)(Math.Max(0, now - _audio.LastWall) * _audio.Rate);
                    Write(client, RtpPacketizer.Interleaved((byte)(ac + 1), RtpPacketizer.SenderReport(
                        _audio.Ssrc, ntpHigh, ntpLow, probe, client.AudioPackets, client.AudioOctets)));
                }
            }
        }
    }

    // MARK: requests

    private void Reply(Client client, RtspRequest request, int status, string reason,
        IEnumerable<(string, string)>? headers = null, string? body = null)
    {
        var h = (headers ?? Array.Empty<(string, string)>()).ToList();
        var sid = client.SessionId;
        // Once SETUP has created a session, every reply carries it. The timeout is cut to whole
        // seconds, so 60.5 becomes 60.
        if (sid is not null) h.Add(("Session", $"{sid};timeout={(int)_options.Config.SessionTimeoutSeconds}"));
        Write(client, RtspServerResponse.Build(status, reason, request.CSeq, h, body));
    }

    /// <summary>
    /// Only when credentials are configured. Every method but OPTIONS passes through
    /// here: one place, no per-handler checks to forget.
    /// </summary>
    private bool Authorized(RtspRequest request, Client client)
    {
        if (_options.Username is null || _options.Password is null) return true;
        // Verification checks the nonce against those issued to this same connection.
        if (RtspServerAuth.Verify(request.Headers.GetValueOrDefault("authorization"),
            request.Method, _options.Username, _options.Password, Realm, client.Nonces)) return true;

        // Each failed attempt issues a new nonce and keeps the old ones, so a challenge already in
        // flight stays valid.
        var nonce = Guid.NewGuid().ToString("N");
        client.Nonces.Add(nonce);
        Reply(client, request, 401, "Unauthorized",
            RtspServerAuth.Challenges(Realm, nonce).Select(c => ("WWW-Authenticate", c)));
        return false;
    }

    private bool PathMatches(RtspRequest request)
    {
        var path = request.Path;
        // With Path "cam", both "cam" and "cam/track1" match, but "cam2" does not.
        return path == _options.Path || path.StartsWith(_options.Path + "/", StringComparison.Ordinal);
    }

    private void Handle(RtspRequest request, Client client)
    {
        bool notify = false;
        bool becamePlaying = false;
        bool tearDown = false;
        lock (_gate)
        {
            // The reader can still deliver requests already parsed after the client has been
            // closed. They are ignored here.
            if (client.Closed) return;

            // OPTIONS is answered before authentication, so unauthenticated players can still list
            // the methods.
            if (request.Method == "OPTIONS")
            {
                Reply(client, request, 200, "OK", new[] { ("Public", "OPTIONS, DESCRIBE, SETUP, PLAY, PAUSE, TEARDOWN, GET_PARAMETER") });
                return;
            }
            if (!Authorized(request, client)) return;

            switch (request.Method)
            {
                case "DESCRIBE":
                    if (!PathMatches(request)) { Reply(client, request, 404, "Not Found"); return; }
                    break;
                case "SETUP":
                    HandleSetup(request, client);
                    return;
                case "PLAY":
                    // && binds tighter than ||, so 454 covers a missing or mismatched session, and
                    // also a session that has set up no track at all.
                    if (!ValidSession(request, client) || client.VideoChannel is null && client.AudioChannel is null)
                    { Reply(client, request, 454, "Session Not Found"); return; }
                    // Only a transition into playing raises OnPlayStarted; a repeated
                    // PLAY merely refreshes the session.
                    becamePlaying = !client.Playing;
                    client.Playing = true;
                    // Whatever the client decoded before may be stale, and the last
                    // keyframe may be one we dropped. Start it off with a fresh one.
                    client.NeedsKeyframe = true;
                    Reply(client, request, 200, "OK", new[] { ("Range", "npt=0.000-") });
                    notify = true;
                    break;
                case "PAUSE":
                    if (!ValidSession(request, client)) { Reply(client, request, 454, "Session Not Found"); return; }
                    client.Playing = false;
                    Reply(client, request, 200, "OK");
                    notify = true;
                    break;
                case "TEARDOWN":
                    // TEARDOWN checks no session. The reply is queued under the lock, and Close
                    // runs only after the lock is released.
                    Reply(client, request, 200, "OK");
                    tearDown = true;
                    break;
                case "GET_PARAMETER":
                case "SET_PARAMETER":
                    // Keep-alive.
                    Reply(client, request, 200, "OK");
                    return;
                default:
                    Reply(client, request, 501, "Not Implemented");
                    return;
            }
        }

        // The SDP callback runs without _gate held, so fan-out is not blocked while it works. The
        // lock is taken again only to queue the reply.
        if (request.Method == "DESCRIBE")
        {
            var authority = Authority(request.Url);
            // The host is the part before the first colon, so "host:8554" becomes "host".
            var host = authority.Split(':')[0];
            var sdp = SdpProvider?.Invoke(host);
            lock (_gate)
            {
                // Reply drops the response if the client closed while the callback was running.
                if (sdp is null) { Reply(client, request, 503, "Service Unavailable"); return; }
                Reply(client, request, 200, "OK",
                    new[] { ("Content-Base", $"rtsp://{authority}/{_options.Path}/"), ("Content-Type", "application/sdp") },
                    sdp);
            }
            return;
        }

        // Callbacks and Close run outside the lock, after the reply has been queued.
        if (becamePlaying) OnPlayStarted?.Invoke();
        if (tearDown) Close(client, notify: true);
        else if (notify) NotifyClients();
    }

    private static bool ValidSession(RtspRequest request, Client client)
    {
        // Compares the session id parsed from the client's Session header with the id this
        // connection was given. A client with no session always fails.
        return client.SessionId is { } sid
            && request.Headers.TryGetValue("session", out var header)
            && RtspMessage.ParseSession(header).Item1 == sid;
    }

    private void HandleSetup(RtspRequest request, Client client)
    {
        if (!PathMatches(request)) { Reply(client, request, 404, "Not Found"); return; }

        // The track is picked by path suffix: track1 is video, track2 is audio, and any other
        // suffix gets 404.
        var isAudio = request.Path.EndsWith("track2", StringComparison.Ordinal);
        if (!isAudio && !request.Path.EndsWith("track1", StringComparison.Ordinal))
        { Reply(client, request, 404, "Not Found"); return; }

        // A missing Transport header, one that cannot be parsed, and a non-TCP transport all get
        // 461.
        if (!request.Headers.TryGetValue("transport", out var raw) || RtspTransportRequest.Parse(raw) is not { IsTcp: true } requested)
        {
            // Only TCP-interleaved transport is served.
            Reply(client, request, 461, "Unsupported Transport");
            return;
        }

        if (client.SessionId is null)
        {
            // Only the first SETUP on a connection counts against MaxClients. With MaxClients 2
            // and two other sessions, this one gets 453.
            var otherSessions = _clients.Count(c => c != client && c.SessionId is not null);
            if (otherSessions >= _options.Config.MaxClients)
            {
                Reply(client, request, 453, "Not Enough Bandwidth");
                return;
            }
            // The session id is eight uppercase hex digits taken from the same odd random
            // generator used for SSRCs.
            client.SessionId = RandomSsrc().ToString("X8");
        }

        // Channels the client asks for are kept as given. Otherwise video defaults to 0-1 and
        // audio to 2-3.
        var channel = requested.Interleaved?.Item1 ?? (byte)(isAudio ? 2 : 0);
        var rtcp = requested.Interleaved?.Item2 ?? (byte)(channel + 1);
        if (isAudio) client.AudioChannel = channel; else client.VideoChannel = channel;

        var ssrc = isAudio ? _audio.Ssrc : _video.Ssrc;
        Reply(client, request, 200, "OK",
            new[] { ("Transport", $"RTP/AVP/TCP;unicast;interleaved={channel}-{rtcp};ssrc={ssrc:X8}") });
    }

    private static string Authority(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 0) return "";
        var rest = url[(scheme + 3)..];
        var slash = rest.IndexOf('/');
        return slash < 0 ? rest : rest[..slash];
    }

    // MARK: plumbing

    private sealed class Client
    {
        public required TcpClient Tcp;
        public required NetworkStream Stream;
        /// <summary>
        /// Unbounded, so a fan-out write never blocks. Growth is held in check by the PendingBytes
        /// limit instead. Only the writer task reads from it.
        /// </summary>
        public readonly Channel<byte[]> Outbox = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        public readonly RtspRequestParser Parser = new();
        public string? SessionId;
        public byte? VideoChannel, AudioChannel;
        /// <summary>
        /// NeedsKeyframe starts true, so a new client's video begins at a keyframe.
        /// </summary>
        public bool Playing, NeedsKeyframe = true, Closed;
        public uint VideoPackets, VideoOctets, AudioPackets, AudioOctets;
        /// <summary>
        /// The fan-out methods add to it and the writer task takes away from it, so it is only read
        /// and changed through Interlocked.
        /// </summary>
        public long PendingBytes;
        /// <summary>
        /// Starting from creation time means a connection that never sends anything is also expired
        /// by Housekeeping.
        /// </summary>
        public long LastActivity = Environment.TickCount64;
        /// <summary>
        /// The nonces issued in this connection's 401 challenges.
        /// </summary>
        public readonly HashSet<string> Nonces = new();
    }

    private sealed class StreamClock
    {
        public readonly uint Ssrc;
        public readonly double Rate;
        public uint LastTimestamp;
        public double LastWall;
        /// <summary>
        /// Stays false until the first packet, and sender reports for the stream are skipped until
        /// then.
        /// </summary>
        public bool Seen;
        public StreamClock(uint ssrc, double rate) { Ssrc = ssrc; Rate = rate; }
    }
}
