/*
 * Turns RTMP command bodies into .NET values and back. Decoding moves one shared `pos` cursor
 * through a span. `DecodeAll` calls `Read` until the span ends. `Read` dispatches on each marker
 * byte, calling itself for strict-array elements and `ReadProperties` for objects and ECMA arrays,
 * which in turn calls `Read` for each value. Order and duplicate keys are kept because
 * `Amf0Object` is a list, not a dictionary.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
namespace PelvaLia.Core.Streaming;
/// <summary>An AMF0 object preserving property order and whether it came
/// from an AMF0 object marker or an ECMA array.</summary>
public sealed class Amf0Object : List<KeyValuePair<string, object?>>
{
    /// <summary>
    /// Returns the same object so calls can chain. A repeated key is added again, not replaced.
    /// </summary>
    public Amf0Object Add(string key, object? value)
    {
        Add(new KeyValuePair<string, object?>(key, value));
        return this;
    }
    /// <summary>
    /// A missing key gives the default pair, whose Value is null, so a missing key reads the same
    /// as a stored null.
    /// </summary>
    public object? Get(string key) => this.FirstOrDefault(kv => kv.Key == key).Value;
    public string? GetString(string key) => Get(key) as string;
    public bool IsEcmaArray { get; init; }
}
/// <summary>AMF0 "undefined" marker, distinct from null.</summary>
public sealed class Amf0Undefined
{
    /// <summary>
    /// Shared single instance, so callers can test for undefined by reference.
    /// </summary>
    public static readonly Amf0Undefined Instance = new();
}
/// <summary>
/// AMF0 encoder and decoder for the handful of types RTMP command messages use:
/// numbers, booleans, strings, null, objects, and strict arrays. ECMA arrays
/// decode into objects.
/// </summary>
public static partial class Amf0
{
    const byte Number = 0x00, Boolean = 0x01, String = 0x02, Object = 0x03,
        Null = 0x05, Undefined = 0x06, EcmaArray = 0x08, ObjectEnd = 0x09,
        StrictArray = 0x0A, LongString = 0x0C;
    public static byte[] Encode(params object?[] values)
    {
        var w = new MemoryStream();
        foreach (var v in values) Write(w, v);
        return w.ToArray();
    }
    /// <summary>
    /// Writes the high byte first, so 0x1234 becomes 0x12 then 0x34.
    /// </summary>
    static void WriteUInt16(Stream s, ushort v)
    {
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }
    /// <summary>Best-effort decode of an entire message body. Stops quietly on
    /// malformed data — peer bytes, not a programming error.</summary>
    public static List<object?> DecodeAll(ReadOnlySpan<byte> data)
    {
        var result = new List<object?>();
        var pos = 0;
        // A bad value ends decoding, but earlier values stay. A string followed by a number cut to
        // five bytes returns just the string, because `Slice` throws when reading past the end.
        try
        {
            while (pos < data.Length) result.Add(Read(data, ref pos));
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or FormatException
            or InsufficientExecutionStackException) { }
        return result;
    }
    public static object? Read(ReadOnlySpan<byte> d, ref int pos)
    {
        // Deeply nested input throws here instead of overflowing the stack, and `DecodeAll`
        // catches that.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        var type = d[pos++];
        switch (type)
        {
            case Number:
                var n = BinaryPrimitives.ReadDoubleBigEndian(d.Slice(pos, 8));
                pos += 8;
                return n;
            case Boolean:
                return d[pos++] != 0;
            case String:
            {
                var len = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos, 2));
                pos += 2;
                // `len` counts bytes, not characters.
                var s = Encoding.UTF8.GetString(d.Slice(pos, len));
                pos += len;
                return s;
            }
            case LongString:
            {
                // A length above int.MaxValue turns negative after the cast, so `Slice` throws.
                var len = (int)BinaryPrimitives.ReadUInt32BigEndian(d.Slice(pos, 4));
                pos += 4;
                var s = Encoding.UTF8.GetString(d.Slice(pos, len));
                pos += len;
                return s;
            }
            case Null:
                return null;
            case Undefined:
                return Amf0Undefined.Instance;
            case Object:
                return ReadProperties(d, ref pos, ecma: false);
            case EcmaArray:
                // The count is skipped, not trusted; the end marker alone closes the array.
                pos += 4; // associative count; properties follow until the object end
                return ReadProperties(d, ref pos, ecma: true);
            case StrictArray:
            {
                var count = (int)BinaryPrimitives.ReadUInt32BigEndian(d.Slice(pos, 4));
                pos += 4;
                var list = new List<object?>();
                for (var i = 0; i < count; i++) list.Add(Read(d, ref pos));
                return list;
            }
            default:
                throw new FormatException($"Unsupported AMF0 type {type}");
        }
    }
    static Amf0Object ReadProperties(ReadOnlySpan<byte> d, ref int pos, bool ecma)
    {
        var obj = new Amf0Object { IsEcmaArray = ecma };
        while (true)
        {
            var keyLen = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos, 2));
            pos += 2;
            // The end needs both an empty key and the 0x09 marker. An empty key followed by any
            // other marker is read as a property named "".
            if (keyLen == 0 && d[pos] == ObjectEnd)
            {
                pos++;
                return obj;
            }
            var key = Encoding.UTF8.GetString(d.Slice(pos, keyLen));
            pos += keyLen;
            obj.Add(key, Read(d, ref pos));
        }
    }
}
