/*
 * Adds and removes the 8-byte VISCA-over-IP header, and ViscaSequence hands out the sequence
 * numbers that header carries.
 */
using System.Buffers.Binary;

namespace PelvaLia.Core.Ptz;

public static class ViscaFraming
{
    public const byte PayloadInquiry = 0x10;
    public const byte PayloadCommand = 0x00;
    public const byte PayloadReply = 0x11;
    public const int HeaderLength = 8;

    public static byte[] Wrap(byte payloadType, uint sequence, ReadOnlySpan<byte> payload)
    {
        var framed = new byte[HeaderLength + payload.Length];
        framed[0] = 0x01;
        framed[1] = payloadType;
        framed[2] = 0x00;
        framed[3] = (byte)payload.Length;
        // The sequence fills bytes 4..7 in big-endian order, and byte 3 holds the payload length.
        BinaryPrimitives.WriteUInt32BigEndian(framed.AsSpan(4), sequence);
        payload.CopyTo(framed.AsSpan(HeaderLength));
        return framed;
    }

    /// <summary>
    /// Anything not starting with a reply header is returned as is, so bare captures pass through.
    /// </summary>
    public static byte[] StripReplyHeader(byte[] bytes) =>
        bytes.Length >= HeaderLength && bytes[0] == 0x01 && bytes[1] == PayloadReply
            ? bytes[HeaderLength..]
            : bytes;
}

public sealed class ViscaSequence
{
    private int _value;
    /// <summary>
    /// Atomic increment: the first call returns 1, and after Reset(n) the next call returns n + 1.
    /// </summary>
    public uint Next() => (uint)Interlocked.Increment(ref _value);
    public void Reset(uint to) => Interlocked.Exchange(ref _value, (int)to);
}
