/*
 * Serialises .NET values into AMF0 bytes on a stream. Each value is written as a type marker
 * followed by that type's payload, recursing into object properties and list items. Multi-byte
 * lengths and numbers are written big-endian.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Text;

namespace PelvaLia.Core.Streaming;

/// <summary>The encoding half of <see cref="Amf0"/>.</summary>
public static partial class Amf0
{
    /// <summary>
    /// Writes one value: any number as an AMF0 number, bool, string (long string past 65535
    /// bytes), null, <see cref="Amf0Undefined"/>, <see cref="Amf0Object"/> (as an ECMA array when
    /// it says so), and any other list as a strict array.
    /// </summary>
    static void Write(Stream s, object? v)
    {
        // An eight-byte scratch buffer shared by the number case and the four-byte counts, which
        // write only its first four bytes.
        Span<byte> b = stackalloc byte[8];
        switch (v)
        {
            case null:
                s.WriteByte(Null);
                break;
            case Amf0Undefined:
                s.WriteByte(Undefined);
                break;
            case bool flag:
                s.WriteByte(Boolean);
                s.WriteByte(flag ? (byte)1 : (byte)0);
                break;
            case string text:
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                // The limit is on UTF-8 bytes, not characters. A 65535-byte string still uses the
                // short form with a 16-bit length, while 65536 bytes switches to the long form
                // with a 32-bit length.
                if (bytes.Length <= ushort.MaxValue)
                {
                    s.WriteByte(String);
                    WriteUInt16(s, (ushort)bytes.Length);
                }
                else
                {
                    s.WriteByte(LongString);
                    BinaryPrimitives.WriteUInt32BigEndian(b, (uint)bytes.Length);
                    s.Write(b[..4]);
                }
                s.Write(bytes);
                break;
            }
            // Every numeric type becomes an eight-byte double, so an int 3 is written the same as
            // 3.0.
            case double or float or int or long or uint or short or ushort or byte or decimal:
                s.WriteByte(Number);
                BinaryPrimitives.WriteDoubleBigEndian(b, Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture));
                s.Write(b);
                break;
            case Amf0Object obj:
                if (obj.IsEcmaArray)
                {
                    s.WriteByte(EcmaArray);
                    BinaryPrimitives.WriteUInt32BigEndian(b, (uint)obj.Count);
                    s.Write(b[..4]);
                }
                else s.WriteByte(Object);
                // Each property is written as a key with a 16-bit length and no type marker,
                // followed by the value written by this same method. An empty key and ObjectEnd
                // close both plain objects and ECMA arrays.
                foreach (var (key, value) in obj)
                {
                    var k = Encoding.UTF8.GetBytes(key);
                    WriteUInt16(s, (ushort)k.Length);
                    s.Write(k);
                    Write(s, value);
                }
                WriteUInt16(s, 0);
                s.WriteByte(ObjectEnd);
                break;
            case IList list:
                s.WriteByte(StrictArray);
                BinaryPrimitives.WriteUInt32BigEndian(b, (uint)list.Count);
                s.Write(b[..4]);
                foreach (var item in list) Write(s, item);
                break;
            default:
                // v cannot be null here, because the first case matches null.
                throw new ArgumentException($"AMF0 cannot encode a {v.GetType().Name}.");
        }
    }
}
