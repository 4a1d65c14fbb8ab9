using System.Buffers.Binary;
using System.IO;

namespace PelvaLia.Core.Net;

/// <summary>
/// Raised when a frame's advertised length is implausible, so the connection can be dropped
/// cleanly rather than the process trying to allocate it.
/// </summary>
public sealed class FrameLengthException : IOException
{
    public uint Length { get; }
    public uint Limit { get; }

    public FrameLengthException(uint length, uint limit) : base($"Frame of {length} bytes refused (limit {limit})")
    {
        Length = length;
        Limit = limit;
    }
}

/// <summary>
/// Length-prefixed framing: a four-byte big-endian length, then exactly that many payload bytes.
/// <para>
/// Pure apart from the stream it is handed, so it is directly testable against an in-memory
/// stream.
/// </para>
/// </summary>
public static class LengthPrefixedFramer
{
    /// <summary>Encode <paramref name="payload"/> as one frame.</summary>
    public static byte[] Frame(ReadOnlySpan<byte> payload)
    {
        var frame = new byte[4 + payload.Length];
        // The length is unsigned 32-bit big-endian, the same form ReadFrameAsync decodes. A
        // 300-byte payload gets the header 00 00 01 2C.
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
        payload.CopyTo(frame.AsSpan(4));
        return frame;
    }

    /// <summary>Write <paramref name="payload"/> to <paramref name="stream"/> as one frame.</summary>
    public static async Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        var frame = Frame(payload.Span);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        // Flushed so that a buffered stream sends the frame now rather than holding it until more
        // data arrives.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Read one frame from <paramref name="stream"/>. Returns <c>null</c> at a clean end of stream
    /// (the peer closed between frames).
    /// </summary>
    /// <param name="maxLength">
    /// Refuse frames larger than this, so a hostile or corrupt length cannot make the reader
    /// allocate without bound. Asked once per frame, so the limit may change between frames.
    /// </param>
    /// <exception cref="FrameLengthException">The declared length is zero or above <paramref name="maxLength"/>.</exception>
    /// <exception cref="EndOfStreamException">The stream ended in the middle of a frame.</exception>
    public static async Task<byte[]?> ReadFrameAsync(Stream stream, Func<uint> maxLength, CancellationToken ct = default)
    {
        var header = new byte[4];
        if (!await ReadExactlyOrEofAsync(stream, header, ct).ConfigureAwait(false))
            return null; // clean EOF

        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        // Read at the call, so a raised limit applies to exactly the frames that follow.
        var limit = maxLength();
        // A zero length is refused along with an oversized one, so every frame returned has at
        // least one byte.
        if (length == 0 || length > limit)
            throw new FrameLengthException(length, limit);

        // The buffer is allocated only after the limit check, so its size is bounded by maxLength.
        var payload = new byte[(int)length];
        if (!await ReadExactlyOrEofAsync(stream, payload, ct).ConfigureAwait(false))
            throw new EndOfStreamException("Link closed in the middle of a frame");

        return payload;
    }

    /// <summary>
    /// The fixed-limit overload wraps the constant in a delegate, so both overloads share one code
    /// path.
    /// </summary>
    public static Task<byte[]?> ReadFrameAsync(Stream stream, uint maxLength, CancellationToken ct = default)
        => ReadFrameAsync(stream, () => maxLength, ct);

    private static async Task<bool> ReadExactlyOrEofAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        // ReadAsync may return fewer bytes than requested, so this loops until the buffer is full.
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
                return false; // EOF — either before the first byte (clean) or mid-frame (caller decides)
            read += n;
        }
        return true;
    }
}
