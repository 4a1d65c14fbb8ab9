/*
 * Reassembles CMAN frames from bytes that may arrive in arbitrary chunks. Append adds whatever
 * bytes arrived, and NextFrame removes and parses one complete frame at a time, so callers call
 * NextFrame repeatedly until it returns null. Bytes of a partial frame stay buffered until a later
 * Append completes them.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Cumulative frame decoder: magic + big-endian UInt32 length + JSON payload.</summary>
public sealed class MevoFrameDecoder
{
    private readonly List<byte> _buffer = new();

    public void Append(ReadOnlySpan<byte> data) => _buffer.AddRange(data);

    /// <summary>Next complete frame, or <see langword="null"/> when incomplete. Throws only on protocol errors.</summary>
    public JsonObject? NextFrame()
    {
        // The first eight bytes are the header: four magic bytes, then the payload length.
        if (_buffer.Count < 8) return null;
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_buffer);
        // A bad magic throws without consuming anything, so later calls hit the same error on the
        // same bytes.
        if (!span.Slice(0, 4).SequenceEqual(MevoProtocol.Magic))
            throw MevoException.Protocol("invalid CMAN magic");
        var length = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(4));
        // The length is checked before waiting for the payload, so an oversized header fails at
        // once instead of buffering up to its size.
        if (length > MevoProtocol.MaxFrameLength)
            throw MevoException.Protocol("CMAN frame too large");
        if (_buffer.Count < 8 + (int)length) return null;
        // The payload is copied out first, because RemoveRange shifts the list storage that the
        // span points into.
        var payload = span.Slice(8, (int)length).ToArray();
        // The frame is consumed before parsing, so a JSON error still moves the stream on to the
        // next frame.
        _buffer.RemoveRange(0, 8 + (int)length);
        JsonNode? node;
        try { node = JsonNode.Parse(payload); }
        catch (JsonException) { throw MevoException.Protocol("frame is not valid JSON"); }
        return node as JsonObject ?? throw MevoException.Protocol("frame is not a JSON object");
    }
}
