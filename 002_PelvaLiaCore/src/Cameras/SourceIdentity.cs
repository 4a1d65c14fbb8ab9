namespace PelvaLia.Core.Cameras;

using System.Security.Cryptography;
using System.Text;

/// <summary>A source's identity: local cameras take the first 128 bits of
/// sha256(device id), read big-endian; displays and windows get tagged ids.</summary>
public static class SourceIdentity
{
    public const ulong FnvOffset = 14695981039346656037UL;
    public const ulong FnvPrime = 1099511628211UL;

    /// <summary>
    /// bigEndian keeps the hash bytes in string order, so the formatted id begins with the first
    /// hash byte.
    /// </summary>
    public static Guid FromBytes(ReadOnlySpan<byte> sixteen) => new(sixteen, bigEndian: true);

    /// <summary>
    /// Upper case is required because the identity checks compare against upper-case prefixes.
    /// </summary>
    public static string Format(Guid id) => id.ToString("D").ToUpperInvariant();

    public static Guid LocalCameraId(string deviceId) =>
        FromBytes(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId)).AsSpan(0, 16));

    /// <summary>An NDI source's id, hashed from its full name the same way, so a source keeps its id across runs.</summary>
    public static Guid NdiSourceId(string ndiName) =>
        FromBytes(SHA256.HashData(Encoding.UTF8.GetBytes(ndiName)).AsSpan(0, 16));

    /// Displays are ID-STABLE: the same display key always yields the same id.
    public static Guid DisplayId(string displayKey) =>
        Guid.Parse($"5c000000-0000-0000-0000-{Math.Abs(Encoding.UTF8.GetBytes("display-" + displayKey).Aggregate(0L, (s, b) => s + b)):x12}");

    /// Windows are SESSION-SCOPED: HWND/CGWindowID and pids are reused across launches, so a
    /// title-only id could silently bind a clip to a different window after a restart. The
    /// stable application identity is folded in; duplicate (app,title) pairs in one session
    /// get an ordinal.
    public static Guid WindowId(string appKey, string title, int duplicateIndex = 0)
    {
        // Index 0 adds no suffix, so the first of a duplicate pair keeps the plain id.
        var s = $"window-{appKey}-{title}" + (duplicateIndex > 0 ? $"-#{duplicateIndex}" : "");
        var h = FnvOffset;
        // 64-bit FNV-1a. The multiply relies on unchecked ulong wraparound.
        foreach (var b in Encoding.UTF8.GetBytes(s)) h = (h ^ b) * FnvPrime;
        // Only the low 48 bits fit the 12 hex digits of the last group. Prefix 5c000001 marks
        // windows and 5c000000 marks displays.
        return Guid.Parse($"5c000001-0000-0000-0000-{(h & 0xFFFFFFFFFFFF):x12}");
    }

    public static bool IsWindowIdentity(Guid id) => Format(id).StartsWith("5C000001", StringComparison.Ordinal);
    public static bool IsDisplayIdentity(Guid id) => Format(id).StartsWith("5C000000", StringComparison.Ordinal);
}

/// <summary>A camera the app has seen before but that is not currently present.</summary>
public sealed record StaleCameraSource(Guid Id, string Name, StaleSourceKind Kind, string Reason, Guid? PhoneDeviceId = null);
