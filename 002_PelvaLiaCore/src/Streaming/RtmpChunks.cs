using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;

namespace PelvaLia.Core.Streaming;

/// <summary>The RTMP message type ids the client sends or reads.</summary>
public static class RtmpMessageTypes
{
    public const byte SetChunkSize = 1;
    public const byte Abort = 2;
    public const byte Acknowledgement = 3;
    public const byte UserControl = 4;
    public const byte WindowAckSize = 5;
    public const byte SetPeerBandwidth = 6;
    public const byte Audio = 8;
    public const byte Video = 9;
    public const byte DataAmf0 = 18;
    public const byte CommandAmf0 = 20;
}

/// <summary>One whole RTMP message, before chunking or after reassembly.</summary>
public sealed record RtmpMessage(byte Type, uint Timestamp, uint StreamId, byte[] Payload);

/// <summary>A failure the server reported, or a connection that broke, with its NetStream/NetConnection code.</summary>
public sealed class RtmpException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>Client tuning: the acknowledgement window it announces and how long a command may wait.</summary>
public sealed class RtmpClientOptions
{
    public int AckWindowBytes { get; init; } = 2_500_000;
    public TimeSpan CommandTimeout { get; init; } = TimeSpan.FromSeconds(10);
}

/// <summary>Opens the byte stream an RTMP client talks over; tests hand in an in-memory one.</summary>
public interface IRtmpTransport
{
    Task<Stream> OpenAsync(RtmpUrl url, CancellationToken ct);
}

/// <summary>The real transport: a TCP socket, wrapped in TLS for rtmps.</summary>
public sealed class TcpRtmpTransport : IRtmpTransport
{
    public async Task<Stream> OpenAsync(RtmpUrl url, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(url.Host, url.Port, ct);
            Stream s = tcp.GetStream();
            if (!url.Tls) return s;
            var tls = new SslStream(s, leaveInnerStreamOpen: false);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = url.Host }, ct);
            return tls;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }
}

/// <summary>
/// Splits messages into chunks of the default 128 bytes. The header is compressed against the
/// previous message on the same chunk stream: type 0 for the first or when the stream id changes
/// or time runs backwards, type 1 (timestamp delta) otherwise.
/// </summary>
public sealed class RtmpChunkWriter
{
    public const int ChunkSize = 128;
    private readonly Dictionary<int, (uint StreamId, uint Timestamp)> _last = new();

    public byte[] Write(int csid, RtmpMessage m)
    {
        bool full = !_last.TryGetValue(csid, out var prev) || prev.StreamId != m.StreamId || m.Timestamp < prev.Timestamp;
        uint time = full ? m.Timestamp : m.Timestamp - prev.Timestamp;
        _last[csid] = (m.StreamId, m.Timestamp);
        bool extended = time >= 0xFFFFFF;

        using var o = new MemoryStream(m.Payload.Length + 32);
        BasicHeader(o, full ? 0 : 1, csid);
        Span<byte> b = stackalloc byte[4];
        Write24(o, extended ? 0xFFFFFF : time);
        Write24(o, (uint)m.Payload.Length);
        o.WriteByte(m.Type);
        if (full)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(b, m.StreamId);
            o.Write(b);
        }
        if (extended) { BinaryPrimitives.WriteUInt32BigEndian(b, time); o.Write(b); }

        for (int pos = 0; ; )
        {
            int n = Math.Min(ChunkSize, m.Payload.Length - pos);
            o.Write(m.Payload, pos, n);
            pos += n;
            if (pos >= m.Payload.Length) break;
            BasicHeader(o, 3, csid);
            if (extended) { BinaryPrimitives.WriteUInt32BigEndian(b, time); o.Write(b); }
        }
        return o.ToArray();
    }

    private static void BasicHeader(Stream o, int fmt, int csid)
    {
        if (csid < 64) o.WriteByte((byte)((fmt << 6) | csid));
        else if (csid < 320) { o.WriteByte((byte)(fmt << 6)); o.WriteByte((byte)(csid - 64)); }
        else { o.WriteByte((byte)((fmt << 6) | 1)); o.WriteByte((byte)((csid - 64) & 0xFF)); o.WriteByte((byte)((csid - 64) >> 8)); }
    }

    private static void Write24(Stream o, uint v)
    {
        o.WriteByte((byte)(v >> 16)); o.WriteByte((byte)(v >> 8)); o.WriteByte((byte)v);
    }
}

/// <summary>
/// Reassembles the server's chunks into messages, following its Set Chunk Size and Abort
/// messages itself. Returns null at the end of the stream.
/// </summary>
public sealed class RtmpChunkReader(Stream stream)
{
    private sealed class ChunkStream
    {
        public uint Timestamp, Delta, Length, StreamId;
        public byte Type;
        public bool Extended;
        public MemoryStream? Body;
    }

    private readonly Dictionary<int, ChunkStream> _streams = new();
    private readonly byte[] _one = new byte[1];
    private int _chunkSize = 128;
    private long _bytesRead;

    /// <summary>Every byte taken from the stream so far, for acknowledgements.</summary>
    public long BytesRead => Interlocked.Read(ref _bytesRead);

    public async Task<RtmpMessage?> ReadAsync(CancellationToken ct)
    {
        while (true)
        {
            if (await ReadOrEndAsync(_one, ct) is false) return null;
            int fmt = _one[0] >> 6, csid = _one[0] & 0x3F;
            if (csid == 0) csid = 64 + (await ReadBytesAsync(1, ct))[0];
            else if (csid == 1) { var x = await ReadBytesAsync(2, ct); csid = 64 + x[0] + (x[1] << 8); }

            if (!_streams.TryGetValue(csid, out var cs)) _streams[csid] = cs = new ChunkStream();
            bool starting = cs.Body is null;
            if (fmt < 3)
            {
                var h = await ReadBytesAsync(fmt == 0 ? 11 : fmt == 1 ? 7 : 3, ct);
                uint time = (uint)(h[0] << 16 | h[1] << 8 | h[2]);
                cs.Extended = time == 0xFFFFFF;
                if (fmt <= 1)
                {
                    cs.Length = (uint)(h[3] << 16 | h[4] << 8 | h[5]);
                    cs.Type = h[6];
                }
                if (fmt == 0) cs.StreamId = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(7));
                if (cs.Extended) time = BinaryPrimitives.ReadUInt32BigEndian(await ReadBytesAsync(4, ct));
                if (fmt == 0) { cs.Timestamp = time; cs.Delta = 0; }
                else { cs.Delta = time; cs.Timestamp += time; }
                starting = true;
                cs.Body = null;
            }
            else
            {
                if (cs.Extended) await ReadBytesAsync(4, ct);
                // A type-3 chunk that starts a new message repeats the previous delta.
                if (starting) cs.Timestamp += cs.Delta;
            }

            cs.Body ??= new MemoryStream((int)cs.Length);
            int n = (int)Math.Min(_chunkSize, cs.Length - cs.Body.Length);
            if (n > 0) cs.Body.Write(await ReadBytesAsync(n, ct));
            if (cs.Body.Length < cs.Length) continue;

            var m = new RtmpMessage(cs.Type, cs.Timestamp, cs.StreamId, cs.Body.ToArray());
            cs.Body = null;
            if (m.Type == RtmpMessageTypes.SetChunkSize && m.Payload.Length >= 4)
            {
                _chunkSize = (int)Math.Clamp(BinaryPrimitives.ReadUInt32BigEndian(m.Payload) & 0x7FFFFFFF, 1, 0xFFFFFF);
                continue;
            }
            if (m.Type == RtmpMessageTypes.Abort && m.Payload.Length >= 4)
            {
                if (_streams.TryGetValue((int)BinaryPrimitives.ReadUInt32BigEndian(m.Payload), out var aborted)) aborted.Body = null;
                continue;
            }
            return m;
        }
    }

    private async Task<bool> ReadOrEndAsync(byte[] buffer, CancellationToken ct)
    {
        int got = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
        Interlocked.Add(ref _bytesRead, got);
        if (got == 0) return false;
        if (got < buffer.Length) throw new EndOfStreamException();
        return true;
    }

    private async Task<byte[]> ReadBytesAsync(int count, CancellationToken ct)
    {
        var b = new byte[count];
        await stream.ReadExactlyAsync(b, ct);
        Interlocked.Add(ref _bytesRead, count);
        return b;
    }
}
