/*
 * Publishes a live stream to an RTMP server and turns encoder output into the FLV messages it
 * carries. RtmpClient opens the transport, runs the handshake, then starts a read loop and a write
 * loop before sending connect; PublishAsync then sends releaseStream, FCPublish, createStream and
 * publish, and waits for an onStatus reply. Every outgoing message is chunked under one lock and
 * queued on an unbounded channel that only the write loop drains. The read loop answers control
 * messages, sends acknowledgements, and completes pending commands by transaction id.
 * RtmpMediaSink holds video back until SPS/PPS arrive, sends metadata and sequence headers, and
 * rebases audio and video timestamps on the first video DTS.
 */
using System.Buffers.Binary;
using System.Threading.Channels;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Streaming;

// What the server tells us over the wire (the useful one is NetStream.Publish.Start).
public sealed record RtmpStatus(string Code, string Level, string Description);

// =====================================================================
// RTMP client (client role only -- we never serve) and the encoder->FLV sink.
// =====================================================================
//
//   Amf0          - typed values
//   RtmpChunkWriter/Reader - chunking
//   FlvTags       - H.264 -> AVCC, AVCDecoderConfigurationRecord, AAC frames
//   RtmpClient (this) - handshake + connect/createStream/publish + ack
//   RtmpMediaSink (this) - IEncodedPacketSink: waits for SPS/PPS, makes seq
//       headers, rebases timestamps so audio and video share a clock
public sealed class RtmpClient : IAsyncDisposable
{
    /// <summary>
    /// PublishAsync treats only PublishStart as success; ConnectClosed and ConnectFailed are the
    /// codes the loops pass to Lost.
    /// </summary>
    public const string PublishStart = "NetStream.Publish.Start";
    public const string ConnectClosed = "NetConnection.Connect.Closed";
    public const string ConnectFailed = "NetConnection.Connect.Failed";

    // chunk stream IDs (the standard mapping)
    const int CsidControl = 2, CsidCommand = 3, CsidAudio = 4, CsidData = 5, CsidVideo = 6;

    private readonly IRtmpTransport _transport;
    private readonly RtmpClientOptions _opt;
    private readonly ILog _log;
    private readonly RtmpChunkWriter _chunks = new();
    /// <summary>
    /// Keys are transaction ids, held as doubles because AMF0 numbers are doubles; the read loop
    /// and command callers both touch this map, so every access takes its lock.
    /// </summary>
    private readonly Dictionary<double, TaskCompletionSource<List<object>>> _pending = new();
    /// <summary>
    /// Items are bytes that are already chunked, plus a flag so the write loop can count down
    /// queued video frames; being unbounded, Send never blocks and QueueBytes shows the backlog.
    /// </summary>
    private readonly Channel<(byte[] Bytes, bool IsVideo)> _out =
        Channel.CreateUnbounded<(byte[], bool)>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Chunk headers depend on the previous message per csid, so chunking and enqueuing must happen
    /// in the same order the bytes reach the wire.
    /// </summary>
    private readonly object _writeGate = new();
    private readonly CancellationTokenSource _cts = new();

    private Stream? _stream;
    private RtmpChunkReader? _reader;
    private Task? _readLoop, _writeLoop;
    private TaskCompletionSource<RtmpStatus>? _publishWaiter;
    private string? _key;
    private uint _streamId;
    /// <summary>
    /// NextTxn increments before returning, so the first generated id is 2 and id 1 stays reserved
    /// for connect.
    /// </summary>
    private long _txnCounter = 1;
    /// <summary>
    /// _queueBytes is bytes chunked but not yet written; _bytesAcked is the last wrapped 32-bit
    /// count from a server Acknowledgement.
    /// </summary>
    private long _bytesSent, _queueBytes, _bytesAcked;
    private long _lastAckSent;
    /// <summary>
    /// Used until the server sends its own window (type 5); the read loop sends an ack each time
    /// this many new bytes have been read.
    /// </summary>
    private uint _serverWindow = 2500000;
    private long _pendingVideo;
    /// <summary>
    /// 0 while open, 1 once closed; Lost sets it with Interlocked.Exchange so its body runs only
    /// once.
    /// </summary>
    private int _closed;

    public RtmpClient(IRtmpTransport transport, RtmpClientOptions? options = null, ILog? log = null)
    {
        _transport = transport;
        _opt = options ?? new RtmpClientOptions();
        _log = log ?? NullLog.Instance;
    }

    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long QueueBytes => Interlocked.Read(ref _queueBytes);
    public long BytesAcked => Interlocked.Read(ref _bytesAcked);
    /// <summary>
    /// The difference is taken in 32 bits because the server's ack is a wrapped 32-bit count, while
    /// BytesSent is not. The result is clamped at zero.
    /// </summary>
    public long UnackedBytes => Math.Max(0, unchecked((int)(BytesSent - BytesAcked)));
    public long PendingVideoFrames => Interlocked.Read(ref _pendingVideo);
    public bool IsConnected { get; private set; }
    public bool IsPublishing { get; private set; }
    public string? PublishCode { get; private set; }

    // Fires on every onStatus. Fires on the read task.
    public event Action<RtmpStatus>? StatusReceived;

    // Fires once when the connection dies abnormally.
    public event Action<string>? ConnectionLost;

    /// <summary>
    /// The handshake runs directly on the stream before any loop starts, so no loop sees handshake
    /// bytes; the connect command needs both loops running to send it and read its reply.
    /// </summary>
    public async Task ConnectAsync(RtmpUrl url, CancellationToken ct = default)
    {
        _stream = await _transport.OpenAsync(url, ct);
        await HandshakeAsync(_stream, ct);

        // Created only after the handshake, so the reader starts on a chunk boundary.
        _reader = new RtmpChunkReader(_stream);
        _readLoop = ReadLoopAsync();
        _writeLoop = WriteLoopAsync();
        IsConnected = true;

        // connect advertises what the server should accept, and its reply
        // carries the server's actual chunk/window size.
        var args = new List<object?>
        {
            new Amf0Object
            {
                { "app", url.App },
                { "type", "nonprivate" },
                { "flashVer", "FMLE/3.0" },
                { "fpad", false },
                { "capabilities", 15d },
                { "audioCodecs", 3135d },
                { "videoCodecs", 252d },
                { "videoFunction", 1d },
                { "objectEncoding", 0d },
            },
        };
        // tcUrl goes in a second AMF object, and only when the URL supplies one.
        if (!string.IsNullOrEmpty(url.TcUrl)) args.Add(new Amf0Object { { "tcUrl", url.TcUrl } });

        // connect always uses transaction 1; the reply list starts with "_result" or "_error".
        var reply = await CommandAsync(CsidCommand, 0, "connect", args.ToArray(), ct);
        if (reply[0] as string != "_result")
            throw new RtmpException(ConnectFailed, "The server rejected the connection.");

        // Most servers only act once the client has acknowledged the window.
        SendControl(5, BigEndian32((uint)_opt.AckWindowBytes));
    }

    private static async Task HandshakeAsync(Stream s, CancellationToken ct)
    {
        // C0/C1: version 3, epoch, 4 zero bytes, then random
        var begin = new byte[1537];
        // Bytes 1 to 8 stay zero (time and zero fields); random data fills bytes 9 to 1536.
        begin[0] = 3;
        System.Security.Cryptography.RandomNumberGenerator.Fill(begin.AsSpan(9));
        await s.WriteAsync(begin, ct);
        await s.FlushAsync(ct);

        // S0+S1 together is 1+1536 = 1537 bytes
        var s0s1 = new byte[1537];
        // ReadExactlyAsync throws if the stream ends before all 1537 bytes arrive.
        await s.ReadExactlyAsync(s0s1, ct);
        if (s0s1[0] != 3) throw new RtmpException(ConnectFailed, "The server does not speak RTMP (bad handshake version).");

        // C2 simply echoes S1
        await s.WriteAsync(s0s1.AsMemory(1, 1536), ct);
        await s.FlushAsync(ct);

        // S2 should echo our random
        var s2 = new byte[1536];
        // S2 is read only to consume it; its contents are not compared.
        await s.ReadExactlyAsync(s2, ct);
    }

    // Releases any stale stream from a previous session (some servers
    // need this), creates one, and starts publishing to it.
    public async Task<string> PublishAsync(string streamKey, CancellationToken ct = default)
    {
        // Linked so that either caller cancellation or client shutdown ends the waits; disposed
        // when the method exits.
        using var cmd = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        try
        {
            // One timeout covers the whole sequence, both the createStream reply and the publish
            // status.
            cmd.CancelAfter(_opt.CommandTimeout);

            // Kept so CloseAsync can send FCUnpublish with the same key.
            _key = streamKey;
            // Nothing waits on these two ids, so any reply to them finds no pending entry and
            // HandleCommand drops it.
            SendCommand(CsidCommand, 0, "releaseStream", NextTxn(), null, streamKey);
            SendCommand(CsidCommand, 0, "FCPublish", NextTxn(), null, streamKey);

            var created = await CommandAsync(CsidCommand, 0, "createStream", null, cmd.Token);
            // The reply is [name, txn, object, streamId]; Skip(2) takes the first number after the
            // txn, so ["_result", 4, null, 1] gives 1, and no number gives 0, which is rejected.
            double txn = created.Skip(2).OfType<double>().FirstOrDefault();
            if (created.Count == 0 || created[0] as string != "_result" || txn <= 0)
                throw new RtmpException("NetStream.CreateStream.Failed", "The server did not create a stream.");
            _streamId = (uint)txn;

            // Created before publish is sent so that a fast onStatus is not missed; asynchronous
            // continuations keep this method's remainder off the read loop.
            _publishWaiter = new TaskCompletionSource<RtmpStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            // publish goes on chunk stream 8 with transaction 0, on the stream id the server
            // returned.
            SendCommand(8, _streamId, "publish", 0, null, streamKey, "live");

            // Lost faults this waiter with an RtmpException, which propagates to the caller.
            var status = await _publishWaiter.Task.WaitAsync(cmd.Token);
            PublishCode = status.Code;
            // Any other publish code, such as a rejection, throws with the server's description,
            // or the code if that is empty.
            if (status.Code != PublishStart)
                throw new RtmpException(status.Code, string.IsNullOrEmpty(status.Description) ? status.Code : status.Description);

            // The read loop may have closed the connection between the
            // status arriving and us getting here.
            if (Volatile.Read(ref _closed) == 0) IsPublishing = true;
            return status.Code;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new RtmpException("NetStream.Publish.Timeout", "The server did not answer the publish request.");
        }
    }

    /// <summary>
    /// Not gated on IsPublishing; it uses whatever _streamId holds, which is 0 before createStream.
    /// </summary>
    public void SendMetaData(byte[] payload) =>
        Send(CsidData, new RtmpMessage(RtmpMessageTypes.DataAmf0, 0, _streamId, payload), isVideo: false);

    /// <summary>
    /// Returns false while not publishing, after close, or if enqueuing fails; the sink relies on
    /// this to retry sequence headers.
    /// </summary>
    public bool SendVideo(byte[] body, uint timestampMs) =>
        IsPublishing && Send(CsidVideo, new RtmpMessage(RtmpMessageTypes.Video, timestampMs, _streamId, body), isVideo: true);

    public bool SendAudio(byte[] body, uint timestampMs) =>
        IsPublishing && Send(CsidAudio, new RtmpMessage(RtmpMessageTypes.Audio, timestampMs, _streamId, body), isVideo: false);

    private double NextTxn() => Interlocked.Increment(ref _txnCounter);

    // ---- commands ----

    private async Task<List<object>> CommandAsync(int csid, uint streamId, string name, object? arg, CancellationToken ct)
    {
        // connect is fixed at id 1; others take the next counter value.
        double txn = name == "connect" ? 1 : NextTxn();
        var tcs = new TaskCompletionSource<List<object>>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending)
            _pending[txn] = tcs;
        try
        {
            // connect's argument array is spread into separate AMF values; every other command is
            // sent with a single null command object.
            if (name == "connect") SendCommand(csid, streamId, name, txn, arg as object?[] ?? new object?[] { arg });
            else SendCommand(csid, streamId, name, txn, new object?[] { null });
            return await tcs.Task.WaitAsync(ct);
        }
        finally
        {
            // Removed even on timeout, so a late reply finds no entry and is ignored.
            lock (_pending) _pending.Remove(txn);
        }
    }

    /// <summary>
    /// Payload is name, txn, then the arguments, encoded as AMF0 and sent with timestamp 0.
    /// </summary>
    private void SendCommand(int csid, uint streamId, string name, double txn, params object?[] args)
    {
        var values = new List<object?> { name, txn };
        values.AddRange(args);
        var payload = Amf0.Encode(values.ToArray());
        Send(csid, new RtmpMessage(RtmpMessageTypes.CommandAmf0, 0, streamId, payload), isVideo: false);
    }

    /// <summary>
    /// Protocol control messages use chunk stream 2 and message stream 0.
    /// </summary>
    private void SendControl(byte type, byte[] payload) =>
        Send(CsidControl, new RtmpMessage(type, 0, 0, payload), isVideo: false);

    private static byte[] BigEndian32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        return b;
    }

    // ---- writer loop ----

    // ChunkWriter carries per-csid state, so the same instance must
    // serialise in order; chunking happens inside the lock.
    private bool Send(int csid, RtmpMessage m, bool isVideo)
    {
        // Once closed nothing is chunked, so per-csid chunk state stops advancing.
        if (Volatile.Read(ref _closed) != 0) return false;
        lock (_writeGate)
        {
            var chunked = _chunks.Write(csid, m);
            // Counters rise before the enqueue so the write loop's decrement can never run first.
            Interlocked.Add(ref _queueBytes, chunked.Length);
            if (isVideo) Interlocked.Increment(ref _pendingVideo);
            // An unbounded channel rejects writes only after it is completed by Lost, AbortAsync
            // or CloseAsync; the counters are then rolled back.
            if (!_out.Writer.TryWrite((chunked, isVideo)))
            {
                Interlocked.Add(ref _queueBytes, -chunked.Length);
                if (isVideo) Interlocked.Decrement(ref _pendingVideo);
                return false;
            }
        }
        return true;
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            // The loop ends when the channel is completed and drained, and only then is the stream
            // flushed.
            await foreach (var (bytes, isVideo) in _out.Reader.ReadAllAsync(_cts.Token))
            {
                await _stream!.WriteAsync(bytes, _cts.Token);
                Interlocked.Add(ref _bytesSent, bytes.Length);
                Interlocked.Add(ref _queueBytes, -bytes.Length);
                if (isVideo) Interlocked.Decrement(ref _pendingVideo);
            }
            await _stream!.FlushAsync(_cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Lost(RtmpClient.ConnectFailed, ex.Message); }
    }

    // ---- reader loop ----

    private async Task ReadLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var m = await _reader!.ReadAsync(_cts.Token);
                // A null message means the server ended the stream.
                if (m is null) { Lost(RtmpClient.ConnectClosed, "The server closed the connection."); return; }

                Handle(m);

                long read = _reader.BytesRead;
                // Example: window 2,500,000, last ack at 0, reader at 2,500,100 sends an ack of
                // 2,500,100; the next goes out at 5,000,100 or later.
                if (read - Interlocked.Read(ref _lastAckSent) >= _serverWindow)
                {
                    Interlocked.Exchange(ref _lastAckSent, read);
                    // Only the low 32 bits are sent, since the ack field wraps.
                    SendControl(3, BigEndian32((uint)(read & 0xFFFFFFFF)));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Lost(RtmpClient.ConnectClosed, ex.Message); }
    }

    private void Handle(RtmpMessage m)
    {
        switch (m.Type)
        {
            case 5: // window acknowledgement size
                if (m.Payload.Length >= 4)
                    _serverWindow = Math.Max(1u, BinaryPrimitives.ReadUInt32BigEndian(m.Payload));
                break;
            case 6: // set peer bandwidth
                // Set peer bandwidth is answered with our own window size; its payload is not
                // read.
                SendControl(5, BigEndian32((uint)_opt.AckWindowBytes));
                break;
            case RtmpMessageTypes.Acknowledgement:
                if (m.Payload.Length >= 4)
                    Interlocked.Exchange(ref _bytesAcked, BinaryPrimitives.ReadUInt32BigEndian(m.Payload));
                break;
            // Payload is a 2-byte event type and a 4-byte timestamp; event 6 is a ping and event 7
            // the reply carrying the same timestamp.
            case RtmpMessageTypes.UserControl:
                // ping -> pong, same four bytes
                if (m.Payload.Length >= 6 && BinaryPrimitives.ReadUInt16BigEndian(m.Payload) == 6)
                {
                    var pong = new byte[6];
                    BinaryPrimitives.WriteUInt16BigEndian(pong, 7);
                    m.Payload.AsSpan(2, 4).CopyTo(pong.AsSpan(2));
                    SendControl(4, pong);
                }
                break;
            case RtmpMessageTypes.CommandAmf0:
                HandleCommand(Amf0.DecodeAll(m.Payload));
                break;
        }
    }

    private void HandleCommand(List<object> v)
    {
        if (v.Count < 2 || v[0] is not string name) return;
        // A missing or non-numeric txn becomes 0, which no pending entry uses.
        double txn = v[1] as double? ?? 0;

        // Both reply kinds complete the waiter with the whole list; callers check element 0 to
        // tell them apart.
        if (name is "_result" or "_error")
        {
            TaskCompletionSource<List<object>>? tcs;
            lock (_pending) _pending.TryGetValue(txn, out tcs);
            if (tcs is not null)
            {
                if (name == "_error") v[0] = "_error";
                tcs.TrySetResult(v);
            }
            return;
        }

        // onStatus carries [name, txn, null, info object], so the info object is at index 3.
        if (name == "onStatus" && v.Count >= 4 && v[3] is Amf0Object info)
        {
            var status = new RtmpStatus(
                info.GetString("code") ?? "",
                info.GetString("level") ?? "",
                info.GetString("description") ?? "");
            // Handlers run on the read loop, so a slow handler delays reading and acks.
            StatusReceived?.Invoke(status);

            // Any publish code or error-level status completes the waiter; TrySetResult keeps only
            // the first, and before PublishAsync there is no waiter.
            if (status.Code.StartsWith("NetStream.Publish.", StringComparison.Ordinal) || status.Level == "error")
                _publishWaiter?.TrySetResult(status);
        }
    }

    private void Lost(string code, string message)
    {
        // Later failures, such as the second loop dying, return here without repeating the
        // teardown.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _log.Warn("Streaming", $"RTMP connection lost: {code} {message}");
        IsConnected = false;
        IsPublishing = false;
        // Completing the writer makes Send return false from now on and lets the write loop drain
        // and exit.
        _out.Writer.TryComplete();

        // Fail anything still waiting rather than leaving callers hanging.
        List<TaskCompletionSource<List<object>>> waiting;
        // Snapshot taken under the lock; the waiters are faulted outside it.
        lock (_pending)
            waiting = _pending.Values.ToList();
        foreach (var tcs in waiting)
            tcs.TrySetException(new RtmpException(code, message));
        _publishWaiter?.TrySetException(new RtmpException(code, message));

        // Raised only here, so a deliberate close through AbortAsync never raises it.
        ConnectionLost?.Invoke(code);
    }

    // ---- shutdown ----

    private async Task AbortAsync()
    {
        Interlocked.Exchange(ref _closed, 1);
        IsConnected = false;
        IsPublishing = false;
        _out.Writer.TryComplete();
        // The token source may already be disposed if DisposeAsync ran before.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _stream?.Dispose();                                 // unblocks the reader
        // ContinueWith swallows loop faults so WhenAll only waits for both loops to finish.
        await Task.WhenAll(new[] { _readLoop, _writeLoop }.Where(t => t is not null).Select(t => t!.ContinueWith(_ => { })));
    }

    public async Task CloseAsync()
    {
        // Goodbye commands are sent only while publishing and still open.
        if (IsPublishing && Volatile.Read(ref _closed) == 0)
        {
            try
            {
                // Politeness only; many servers just drop the socket.
                SendCommand(CsidCommand, 0, "FCUnpublish", NextTxn(), null, _key);
                // deleteStream takes the stream id as an AMF number.
                SendCommand(CsidCommand, 0, "deleteStream", NextTxn(), null, (double)_streamId);
                // The writer is completed so the loop drains the two commands, with at most 500 ms
                // allowed before aborting.
                _out.Writer.TryComplete();
                if (_writeLoop is not null)
                    await Task.WhenAny(_writeLoop, Task.Delay(TimeSpan.FromMilliseconds(500)));
            }
            catch { }
        }
        // Runs in every case, whether or not the goodbye was attempted.
        await AbortAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        // Runs after CloseAsync, so the loops no longer use the token.
        _cts.Dispose();
    }
}

// =====================================================================
// IEncodedPacketSink that pushes encoder output onto an RTMP connection.
// =====================================================================
//
// Owns the parts that need codec configuration: waiting for SPS/PPS
// before the first frame, emitting the metadata and the two sequence
// headers, and rebasing timestamps onto the first video DTS so audio and
// video share one clock and both start near zero.
//
// Keep it fast, and let RtmpClient's queue be the thing that absorbs bursts.
public sealed class RtmpMediaSink : IEncodedPacketSink
{
    private readonly RtmpClient _client;
    private readonly StreamEncoderConfig _cfg;
    /// <summary>
    /// OnVideo and OnAudio share _base, the header flags and the client, so both run under this
    /// lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last SPS/PPS seen; a change sends a fresh sequence header.
    /// </summary>
    private byte[]? _sps, _pps;
    private bool _videoHeaderSent;
    private bool _audioHeaderSent;
    private bool _metaSent;
    /// <summary>
    /// First video DTS in seconds; audio is dropped until it is set.
    /// </summary>
    private double? _base;
    /// <summary>
    /// Last timestamp per track, used to keep each track from going backwards.
    /// </summary>
    private uint _lastVideo, _lastAudio;

    public RtmpMediaSink(RtmpClient client, StreamEncoderConfig config)
    {
        _client = client;
        _cfg = config;
    }

    public long VideoPackets { get; private set; }
    public long AudioPackets { get; private set; }

    public void OnVideo(EncodedVideo v)
    {
        lock (_gate)
        {
            var nals = FlvTags.SplitAnnexB(v.AnnexB);
            if (nals.Count == 0) return;

            // In H.264, NAL type 7 is SPS and 8 is PPS; the block runs only when both are present
            // and they differ from the stored pair or none is stored yet.
            if (nals.FirstOrDefault(n => FlvTags.NalType(n) == 7) is { } sps &&
                nals.FirstOrDefault(n => FlvTags.NalType(n) == 8) is { } pps &&
                (_sps is null || !sps.AsSpan().SequenceEqual(_sps) || !pps.AsSpan().SequenceEqual(_pps!)))
            {
                _sps = sps; _pps = pps;
                // Metadata is sent once per sink, on the first configuration.
                if (!_metaSent)
                {
                    _client.SendMetaData(FlvTags.MetaData(_cfg.Width, _cfg.Height, _cfg.Fps,
                        _cfg.VideoBitrate, _cfg.AudioBitrate, _cfg.SampleRate, _cfg.Channels));
                    _metaSent = true;
                }
                // Forces the header to be resent before the next frame after a configuration
                // change.
                _videoHeaderSent = false;
            }

            if (_sps is null) return;   // can't emit AVCC frames before the config record
            if (!_videoHeaderSent)
                _videoHeaderSent = _client.SendVideo(FlvTags.AvcSequenceHeader(_sps, _pps!), 0);
            // If the client is not publishing yet, the header is retried on the next packet and
            // this frame is dropped.
            if (!_videoHeaderSent) return;

            // Set by the first frame after the header, so the first video timestamp is 0.
            _base ??= v.DtsSeconds;
            uint ts = Millis(v.DtsSeconds);
            // Example: DTS values giving 40 then 39 ms send 40 both times.
            ts = Math.Max(ts, _lastVideo);          // monotonic even if a timer jitters
            _lastVideo = ts;

            // Composition offset is PTS minus DTS in ms, with negatives clamped to 0; PTS 1.040
            // and DTS 1.000 give 40.
            int comp = (int)Math.Max(0, Math.Round((v.PtsSeconds - v.DtsSeconds) * 1000));
            if (_client.SendVideo(FlvTags.AvcFrame(nals, v.Keyframe, comp), ts))
                VideoPackets++;
        }
    }

    public void OnAudio(EncodedAudio a)
    {
        lock (_gate)
        {
            // Audio before the first video frame, or earlier than the base, is dropped so audio
            // timestamps start at or after zero.
            if (_base is null || a.PtsSeconds < _base) return;

            if (!_audioHeaderSent)
            {
                _audioHeaderSent = _client.SendAudio(FlvTags.AacSequenceHeader(_cfg.SampleRate, _cfg.Channels), 0);
            }

            // Example: base 2.0 and PTS 2.021 give 21 ms, raised to the last audio timestamp if
            // lower.
            uint ts = Math.Max(Millis(a.PtsSeconds), _lastAudio);
            _lastAudio = ts;
            if (_client.SendAudio(FlvTags.AacFrame(a.RawAac, _cfg.SampleRate, _cfg.Channels), ts))
                AudioPackets++;
        }
    }

    /// <summary>
    /// Seconds past the base, times 1000, rounded and clamped at 0; base 10.0 and 10.25 give 250,
    /// and with no base the result is 0.
    /// </summary>
    private uint Millis(double seconds) => (uint)Math.Max(0, Math.Round((seconds - (_base ?? seconds)) * 1000));
}
