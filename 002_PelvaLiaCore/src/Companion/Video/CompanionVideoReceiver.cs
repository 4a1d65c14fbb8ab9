using System.Net;
using System.Net.Sockets;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Net;

namespace PelvaLia.Core.Companion.Video;

/// <summary>One inbound access unit, in the decoder's byte format.</summary>
public sealed record CompanionVideoAccessUnit(
    Guid DeviceId,
    byte[] AnnexB,
    int NalType,
    long? CaptureDeviceNanoseconds,
    double? CaptureHostTime,
    double? CaptureDeviceTime)
{
    /// <summary>An IDR - decodable with nothing before it.</summary>
    public bool IsKeyFrame => NalType == 5;
}

/// <summary>The camera's parameter sets, re-wrapped for the decoder.</summary>
public sealed record CompanionVideoParameterSets(Guid DeviceId, byte[] Sps, byte[] Pps)
{
    /// <summary>The sequence parameter set as an Annex B start code plus NAL.</summary>
    public byte[] AnnexBSps
    {
        get
        {
            // The 4-byte Annex B start code 00 00 00 01 goes before the NAL. Each read builds a
            // new array.
            var bytes = new List<byte> { 0, 0, 0, 1 };
            bytes.AddRange(Sps);
            return bytes.ToArray();
        }
    }

    /// <summary>The picture parameter set, wrapped the same way.</summary>
    public byte[] AnnexBPps
    {
        get
        {
            var bytes = new List<byte> { 0, 0, 0, 1 };
            bytes.AddRange(Pps);
            return bytes.ToArray();
        }
    }
}

/// <summary>
/// The viewing side of the video link: a plain TCP listener, plus a TLS one when `tls` is set, each link starting
/// with a stream id - `SSCA` + the camera's device id - before anything else. The id has to be accepted by the
/// authorization callback before any video is passed on. Any number of links at a time, one stream each.
/// </summary>
public sealed class CompanionVideoReceiver : IAsyncDisposable
{
    private readonly CompanionVideoReceiverOptions _options;
    private readonly ICompanionVideoSink _sink;
    private readonly Func<Guid, EndPoint, bool> _authorize;
    private readonly TlsServer? _tls;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    private TcpServer? _plain;
    private TcpServer? _secure;

    /// <summary>The bytes every stream-id packet starts with.</summary>
    public static ReadOnlySpan<byte> Magic => "SSCA"u8;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, Handler> _handlers = new();

    public CompanionVideoReceiver(
        CompanionVideoReceiverOptions options,
        ICompanionVideoSink sink,
        Func<Guid, EndPoint, bool> admit,
        TlsServer? tls = null,
        TimeProvider? time = null,
        Action<string>? log = null)
    {
        _options = options;
        _sink = sink;
        _authorize = admit;
        _tls = tls;
        _time = time ?? TimeProvider.System;
        _log = log;
    }

    /// <summary>The port the plain video listener is on.</summary>
    public int PlainPort => _plain?.Port ?? _options.Port;

    /// <summary>The port a camera dials with its encrypted video link (when one is listening).</summary>
    public int TlsPort => _secure?.Port ?? _options.Port + 2;

    /// <summary>Whether the listener is up.</summary>
    public bool IsRunning => _plain?.IsListening == true;

    /// <summary>
    /// Seconds before the next listener-bind retry: <paramref name="attempt"/> of 1, 2, 4, ... up to
    /// <paramref name="ceiling"/>.
    /// </summary>
    public static double ListenerRetryDelay(int attempt, double ceiling)
    {
        // The delay starts at ceiling/16 and doubles each attempt. With a ceiling of 16 that gives
        // 1, 2, 4, 8, 16, 16, ... The ceiling floor is 0.1 s, and the exponent is clamped to
        // 0..30.
        ceiling = Math.Max(ceiling, 0.1);
        var exponent = Math.Min(Math.Max(attempt - 1, 0), 30);
        return Math.Min(ceiling / 16.0 * Math.Pow(2, exponent), ceiling);
    }

    /// <summary>
    /// The second retry argument is ignored; only the attempt number sets the delay.
    /// </summary>
    private Func<int, bool, TimeSpan?> Retry() =>
        (attempt, _) => TimeSpan.FromSeconds(ListenerRetryDelay(attempt, _options.RetryCeilingSeconds()));

    /// <summary>
    /// Bind the listener. Returns once it is listening (bind failures retry with backoff in the background).
    /// </summary>
    public async Task StartAsync()
    {
        _plain = new TcpServer(_options.Port, (link) => HandleAsync(link), new TcpServerOptions { RetryDelay = Retry() }, _log);
        await _plain.StartAsync().ConfigureAwait(false);

        if (_tls is not null)
        {
            _secure = new TcpServer(
                _options.Port + 2,
                (link) => HandleAsync(link),
                new TcpServerOptions
                {
                    RetryDelay = Retry(),
                    Tls = _tls,
                    TlsHandshakeTimeout = _options.TlsHandshakeTimeout,
                },
                _log);
            await _secure.StartAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Stop listening and drop every link.</summary>
    public async Task StopAsync()
    {
        // Listeners stop first, so no new link can register after the snapshot below is taken.
        if (_plain is not null)
        {
            await _plain.StopAsync().ConfigureAwait(false);
        }
        if (_secure is not null)
        {
            await _secure.StopAsync().ConfigureAwait(false);
        }
        List<Handler> dropped;
        lock (_gate)
        {
            dropped = _handlers.Values.ToList();
            _handlers.Clear();
        }
        foreach (var handler in dropped)
        {
            handler.Stop();
        }
    }

    /// <summary>
    /// Drop every link carrying this camera's stream; the sink hears the end of each.
    /// </summary>
    public void StopReceiving(Guid deviceId)
    {
        List<Handler> dropped;
        lock (_gate)
        {
            // Handlers are removed before they are stopped. Each one's ReportEnd then finds no
            // other link for the camera and reports its end.
            dropped = _handlers.Where((p) => p.Value.DeviceId == deviceId).Select((p) => p.Value).ToList();
            foreach (var handler in dropped)
            {
                _handlers.Remove(handler.Id);
            }
        }
        foreach (var handler in dropped)
        {
            handler.Stop();
        }
    }

    /// <summary>How many links are open - identified or not.</summary>
    public int LinkCount
    {
        get { lock (_gate) { return _handlers.Count; } }
    }

    private async Task HandleAsync(AcceptedLink link)
    {
        // A plaintext link is refused while unencrypted companions are not allowed.
        if (!CompanionTransportPolicy.AllowsVideoLink(link.Encrypted, _options.AllowUnencrypted()))
        {
            _log?.Invoke("Refused a plaintext video link (Allow unencrypted companions is off)");
            // A refused link never joins _handlers, so the sink hears nothing of it.
            link.Stream.Dispose();
            return;
        }
        var handler = new Handler(this, link);
        List<Handler> capped;
        lock (_gate)
        {
            // Unidentified links are capped at 16, counting the one being added. The oldest are
            // evicted first. With 16 already waiting, 16 - 16 + 1 = 1 is dropped, leaving 16 after
            // the add.
            var unidentified = _handlers.Values.Where((h) => h.DeviceId is null).OrderBy((h) => h.Opened).ToList();
            capped = unidentified.Count >= 16
                ? unidentified.Take(unidentified.Count - 16 + 1).ToList()
                : new List<Handler>();
            foreach (var evicted in capped)
            {
                _handlers.Remove(evicted.Id);
            }
            _handlers[handler.Id] = handler;
        }
        // Stop runs outside the lock. It disposes the stream, and the handler's end path then
        // takes _gate in ReportEnd.
        foreach (var evicted in capped)
        {
            evicted.Stop();
        }

        await handler.RunAsync().ConfigureAwait(false);
    }

    private void EvictStale(Guid deviceId, Guid keeping)
    {
        List<Handler> evicted;
        lock (_gate)
        {
            evicted = _handlers.Values.Where((h) => h.Id != keeping && h.DeviceId == deviceId).ToList();
            foreach (var handler in evicted)
            {
                _handlers.Remove(handler.Id);
            }
        }
        foreach (var handler in evicted)
        {
            handler.Stop();
        }
    }

    private void ReportEnd(Handler handler)
    {
        bool superseded;
        Guid? deviceId;
        lock (_gate)
        {
            // This may be a no-op when eviction, StopReceiving or StopAsync already removed the
            // handler.
            _handlers.Remove(handler.Id);
            deviceId = handler.DeviceId;
            // If another link for this camera is still registered, this end was a replacement, so
            // the sink is not told the link ended.
            superseded = deviceId is not null && _handlers.Values.Any((h) => h.DeviceId == deviceId);
        }
        if (deviceId is { } id && !superseded)
        {
            _sink.VideoLinkEnded(id);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>One accepted video link, from its stream-id packet until close.</summary>
    private sealed class Handler
    {
        private readonly CompanionVideoReceiver _owner;
        private readonly AcceptedLink _link;
        private readonly CancellationTokenSource _cts = new();
        private CompanionVideoStream? _stream;

        public Handler(CompanionVideoReceiver owner, AcceptedLink link)
        {
            _owner = owner;
            _link = link;
            Id = Guid.NewGuid();
            Opened = MonotonicClock.Seconds(_owner._time);
        }

        public Guid Id { get; }

        public Guid? DeviceId { get; private set; }

        public double Opened { get; }

        public void Stop()
        {
            // Stop may run more than once (by eviction, then from the finally block), so failures
            // are swallowed.
            try { _cts.Cancel(); } catch { }
            try { _link.Stream.Dispose(); } catch { }
        }

        public async Task RunAsync()
        {
            var handshake = false;
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    // Before the stream id, only a 20-byte frame is accepted: the 4 magic bytes
                    // plus the 16-byte device id. After that, frames may be up to 12441600 bytes.
                    var limit = (uint)(handshake ? 12441600 : 20);
                    byte[]? packet;
                    try
                    {
                        packet = await LengthPrefixedFramer.ReadFrameAsync(_link.Stream, limit, _cts.Token).ConfigureAwait(false);
                    }
                    catch (FrameLengthException length)
                    {
                        _owner._log?.Invoke($"Video link sent a {length.Length}-byte packet (limit {limit}) - closed");
                        return;
                    }
                    // A null frame ends the link without an error.
                    if (packet is null)
                    {
                        return;
                    }
                    if (!handshake)
                    {
                        // The stream id must be exactly 20 bytes. This also guarantees that
                        // Authenticate can slice the magic and id without a bounds check.
                        if (packet.Length != 20)
                        {
                            return;
                        }
                        if (!Authenticate(packet))
                        {
                            return;
                        }
                        handshake = true;
                        continue;
                    }
                    // _stream is non-null here because Authenticate sets it before returning true.
                    _stream!.Packet(packet);
                }
            }
            catch (Exception) // also cancellation - the link has ended
            {
                // dropped
            }
            finally
            {
                Stop();
                _owner.ReportEnd(this);
            }
        }

        private bool Authenticate(byte[] packet)
        {
            if (!packet.AsSpan(0, CompanionVideoReceiver.Magic.Length).SequenceEqual(CompanionVideoReceiver.Magic))
            {
                return false;
            }
            // The device id travels in big-endian byte order, so the Guid is read with bigEndian:
            // true.
            var id = new Guid(packet.AsSpan(CompanionVideoReceiver.Magic.Length, 16), bigEndian: true);
            if (!_owner._authorize(id, _link.Remote))
            {
                // Only the first 8 characters of the id are logged.
                _owner._log?.Invoke($"Refused a video stream for {id.ToString()[..8]} from {_link.Remote} - it does not match that camera's control link");
                return false;
            }
            DeviceId = id;
            _stream = new CompanionVideoStream(
                id,
                () => MonotonicClock.Seconds(_owner._time),
                (sets) => _owner._sink.ParameterSetsChanged(sets),
                (unit) => _owner._sink.AccessUnit(unit));
            // One picture per camera: a new link supersedes any old link for the same camera.
            _owner.EvictStale(id, Id);
            // Established is reported after eviction, so the sink sees no end for the replaced
            // link.
            _owner._sink.VideoLinkEstablished(id, _link.Encrypted);
            return true;
        }
    }
}
