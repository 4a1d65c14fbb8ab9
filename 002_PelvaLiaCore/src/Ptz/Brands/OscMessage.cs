using System.Buffers.Binary;
using System.Text;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>An OSC message argument — the absorbed meters app speaks only ints and strings.</summary>
public abstract record OscArg
{
    public sealed record Int(int Value) : OscArg;

    public sealed record Str(string Value) : OscArg;
}

/// <summary>
/// our only OSC: the absorbed audio meter stream's messages, UDP, few per second.
/// </summary>
public sealed class OscMessage : IEquatable<OscMessage>
{
    public string Address { get; }
    public IReadOnlyList<OscArg> Args { get; }

    public OscMessage(string address, IReadOnlyList<OscArg>? args = null)
    {
        Address = address;
        Args = args ?? Array.Empty<OscArg>();
    }

    public static OscMessage OfInts(string address, params int[] ints)
        => new(address, ints.Select(i => (OscArg)new OscArg.Int(i)).ToList());

    /// <summary>The int args, in order — the meter payload shape.</summary>
    public IEnumerable<int> Ints => Args.OfType<OscArg.Int>().Select(a => a.Value);

    /// <summary>OSC's one rule: NUL-terminate, pad to a four-byte multiple.</summary>
    private static byte[] Padded(string s)
    {
        var raw = Encoding.UTF8.GetBytes(s);
        // Always at least one NUL: 5 bytes gives 8 (NUL plus 2 pad), 4 gives 8, 0 gives 4.
        var padded = new byte[(raw.Length + 4) & ~3]; // NUL + padding
        raw.CopyTo(padded, 0);
        return padded;
    }

    public byte[] Encoded()
    {
        // Any argument that isn't an Int is tagged "s".
        var tags = "," + string.Concat(Args.Select(a => a is OscArg.Int ? "i" : "s"));
        var parts = new List<byte[]> { Padded(Address), Padded(tags) };
        foreach (var arg in Args)
        {
            switch (arg)
            {
                case OscArg.Int i:
                {
                    var bytes = new byte[4];
                    // OSC integers are 32-bit big-endian.
                    BinaryPrimitives.WriteInt32BigEndian(bytes, i.Value);
                    parts.Add(bytes);
                    break;
                }
                case OscArg.Str s:
                    parts.Add(Padded(s.Value));
                    break;
            }
        }
        return parts.SelectMany(p => p).ToArray();
    }

    /// <summary>
    /// Decodes a datagram; <c>null</c> for anything malformed or outside the subset —
    /// callers drop those silently, as the app did.
    /// </summary>
    public static OscMessage? Decode(byte[] bytes)
    {
        var offset = 0;
        string? ReadPadded()
        {
            if (offset >= bytes.Length) return null;
            // The string ends at the first NUL. No NUL before the end of the buffer means
            // malformed.
            var end = Array.IndexOf(bytes, (byte)0, offset);
            if (end < 0) return null;
            // Invalid UTF-8 decodes with replacement characters rather than failing.
            var s = Encoding.UTF8.GetString(bytes, offset, end - offset);
            // Skips the NUL and its padding with the same rounding as Padded: a NUL at 5 moves the
            // offset to 8.
            offset = ((end + 4) & ~3);
            return s;
        }

        if (ReadPadded() is not { } addr || !addr.StartsWith('/')) return null;
        if (ReadPadded() is not { } tags || !tags.StartsWith(',')) return null;
        var args = new List<OscArg>();
        // Skips the leading comma, so ",ii" yields two int reads.
        foreach (var tag in tags.AsSpan(1))
        {
            switch (tag)
            {
                case 'i':
                    if (offset + 4 > bytes.Length) return null;
                    args.Add(new OscArg.Int(BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset, 4))));
                    offset += 4;
                    break;
                case 's':
                    if (ReadPadded() is not { } s) return null;
                    args.Add(new OscArg.Str(s));
                    break;
                default:
                    return null; // outside the subset
            }
        }
        // Bytes after the last argument are ignored.
        return new OscMessage(addr, args);
    }

    public bool Equals(OscMessage? other)
        => other is not null && Address == other.Address && Args.SequenceEqual(other.Args);

    public override bool Equals(object? obj) => Equals(obj as OscMessage);

    /// <summary>
    /// Only the address and count are hashed. Equal messages share both, so this stays consistent
    /// with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Address, Args.Count);
}
