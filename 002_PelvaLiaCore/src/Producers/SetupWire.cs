using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Producers;

/// <summary>
/// The pieces of the guest-preset handoff that are decisions rather than I/O: the lineup
/// signature, compression, splitting and secret removal.
///
/// The identity is a signature of the ordered scene / overlay / source list, so it is unchanged for
/// a re-display and distinct after a configuration change.
/// </summary>
public static class SetupWire
{
    /// <summary>
    /// Settings keys containing any of these are always withheld.
    /// </summary>
    public static readonly string[] SecretMarkers = ["passcode", "password", "secret", "token", "bookmark", "streamkey", "apikey", "license"];

    // 64-bit FNV-1a. Nothing here needs to resist an adversary — the identity only has to be stable
    // across app launches (String.GetHashCode is randomised per process) and to differ when the
    // lineup changes.
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    /// <summary>
    /// Each string ends with 0xFF, a byte that never occurs in UTF-8, so no text can imitate a
    /// field boundary.
    /// </summary>
    private static void Hash(string text, ref ulong value)
    {
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            value = (value ^ b) * FnvPrime;
        }
        // a separator, so ["ab","c"] and ["a","bc"] differ
        value = (value ^ 0xFF) * FnvPrime;
    }

    /// <param name="scenes">(id, name, connected-source-count)</param>
    /// <param name="cameras">(sourceId, name, kind)</param>
    public static string Signature(
        IEnumerable<(string id, string name, int sources)> scenes,
        IEnumerable<(string id, string name)> overlays,
        IEnumerable<(string sourceId, string name, string kind)> cameras)
    {
        var value = FnvOffset;
        var scenesList = scenes.ToList();
        // The section letter and count go in first, so moving an entry from one list to the next
        // still changes the signature.
        Hash("s" + scenesList.Count, ref value);
        foreach (var s in scenesList) { Hash(s.id, ref value); Hash(s.name, ref value); Hash(s.sources.ToString(CultureInfo.InvariantCulture), ref value); }
        var overlaysList = overlays.ToList();
        Hash("o" + overlaysList.Count, ref value);
        foreach (var o in overlaysList) { Hash(o.id, ref value); Hash(o.name, ref value); }
        var camerasList = cameras.ToList();
        Hash("c" + camerasList.Count, ref value);
        foreach (var c in camerasList) { Hash(c.sourceId, ref value); Hash(c.name, ref value); Hash(c.kind, ref value); }
        // Unpadded hex, so the length can be under 16 characters.
        return value.ToString("x");
    }

    /// <summary>
    /// Deflate compression, shared by every copy path.
    /// </summary>
    public static byte[] Compress(ReadOnlySpan<byte> data)
    {
        using var stream = new MemoryStream();
        // Disposing the deflate stream before ToArray writes its final block. leaveOpen keeps the
        // memory stream usable.
        using (var deflate = new DeflateStream(stream, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(data);
        }
        return stream.ToArray();
    }

    public static byte[]? Decompress(byte[] data)
    {
        try
        {
            using var input = new MemoryStream(data);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }
        catch (InvalidDataException) { return null; }
    }

    public static List<byte[]> Split(byte[] data, int partBytes)
    {
        var parts = new List<byte[]>();
        if (partBytes <= 0 || data.Length == 0) return parts;
        for (var index = 0; index < data.Length; index += partBytes)
        {
            // Every part is full size except possibly the last. For example, 10 bytes at 4 per
            // part give 4, 4 and 2.
            parts.Add(data[index..Math.Min(data.Length, index + partBytes)]);
        }
        return parts;
    }

    /// <summary>
    /// The settings remote producers receive, with every key that names a secret removed.
    /// </summary>
    public static JsonObject WithoutSecrets(ReadOnlySpan<byte> settingsJson)
    {
        var node = Jn.Parse(settingsJson) ?? new JsonObject();
        // Keys are copied to a list first because removing from the object while enumerating it
        // would throw.
        foreach (var key in node.Select(p => p.Key).ToList())
        {
            if (SecretMarkers.Any(m => key.Contains(m, StringComparison.OrdinalIgnoreCase)))
            {
                node.Remove(key);
            }
        }
        return node;
    }
}

/// <summary>
/// Reassembles one preset manifest. Parts are accepted only for the current <c>Id</c> and an
/// index within the announced part count.
/// </summary>
public sealed class SetupAssembler
{
    private readonly Dictionary<int, byte[]> _received = [];
    public string Id { get; private set; } = "";
    public string Signature { get; private set; } = "";
    private int _parts;

    public double Progress => _parts > 0 ? (double)_received.Count / _parts : 1;
    public bool IsReceiving => _parts > 0;

    public void Begin(string id, int parts, string signature)
    {
        Id = id;
        Signature = signature;
        _parts = Math.Max(0, parts);
        _received.Clear();
    }

    /// <summary>The compressed manifest, once every part has arrived and <paramref name="index"/> belongs to this manifest.</summary>
    public byte[]? Add(string id, int index, byte[] data)
    {
        // Parts are ignored if they have another id, arrive before Begin or after completion, or
        // have an index out of range.
        if (id != Id || _parts <= 0 || index < 0 || index >= _parts) return null;
        // A repeated index overwrites the earlier part and is not counted twice.
        _received[index] = data;
        if (_received.Count != _parts) return null;
        // Parts are joined in index order regardless of the order they arrived in.
        var joined = Enumerable.Range(0, _parts).SelectMany(i => _received[i]).ToArray();
        // Clearing the count makes later parts rejected until the next Begin.
        _parts = 0;
        _received.Clear();
        return joined;
    }
}

/// <summary>
/// The per-producer sequence gate. Only a sequence that moves forward is accepted, which also
/// rejects replays and a producer restart (counter back to zero).
/// </summary>
public sealed class ProducerSequence
{
    public double Last { get; private set; }

    /// <summary>Rejects an absent sequence as well as one that does not move forward.</summary>
    public bool Accept(double? seq)
    {
        // Last starts at 0, so the first accepted sequence must be greater than zero.
        if (seq is not { } value || value <= Last)
        {
            return false;
        }
        Last = value;
        return true;
    }

    public void Reset() => Last = 0;
}
