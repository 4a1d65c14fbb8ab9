using System.Text.Json.Serialization;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Models;

/// <summary>Raw names and letter helpers for <see cref="CameraGroup"/>.</summary>
public static class CameraGroupExtensions
{
    public static string Raw(this CameraGroup g) => SwiftEnumRaw.Raw(g);

    public static bool IsAssigned(this CameraGroup g) => g != CameraGroup.Unassigned;

    public static string Letter(this CameraGroup g) => CameraGroups.Letter(g.Raw());

    /// <summary>
    /// Unknown raw names decode to Unassigned rather than throwing.
    /// </summary>
    public static CameraGroup FromRaw(string raw) =>
        SwiftEnumRaw.TryParse(raw, out CameraGroup g) ? g : CameraGroup.Unassigned;

    public static CameraGroup FromLetter(this string letter) => FromRaw(CameraGroups.FromLetter(letter));

    /// <summary>Display order, also the iteration order over the axes.</summary>
    public static readonly CameraGroup[] Assigned =
        [CameraGroup.GroupA, CameraGroup.GroupB, CameraGroup.GroupC, CameraGroup.GroupD];

    public static int Priority(this CameraGroup g) => CameraGroups.Priority(g.Raw());
}

/// <summary>Source identities — creation, formatting, parsing and byte form.</summary>
public static class CameraIdentity
{
    /// <summary>A stable source identity from an NDI source name.</summary>
    public static Guid ForNdiName(string ndiName) => SourceIdentity.NdiSourceId(ndiName);

    public static string Format(Guid id) => SourceIdentity.Format(id);

    /// <summary>
    /// This accepts any form Guid.TryParse takes, not only the output of Format.
    /// </summary>
    public static bool TryParse(string text, out Guid id) => Guid.TryParse(text, out id);

    /// <summary>The 16 bytes of the identity in big-endian order.</summary>
    public static byte[] ToSwiftBytes(Guid id)
    {
        var bytes = new byte[16];
        // Big-endian order matches the textual form, so "00112233-…" starts with bytes 00 11 22
        // 33. A 16-byte buffer always suffices, so the result is ignored.
        id.TryWriteBytes(bytes, bigEndian: true, out _);
        return bytes;
    }
}

/// <summary>Lenient shape decoding: unrecognised names decode to <see cref="CameraShapeKind.Rectangle"/>
/// rather than failing, so a newer file's added shape does not take the whole file down.</summary>
public sealed class LenientShapeKindConverter : SwiftLenientEnumConverter<CameraShapeKind>
{
    protected override CameraShapeKind Fallback => CameraShapeKind.Rectangle;
}

/// <summary>A selection shape. <see cref="Points"/> is clamped to
/// <see cref="MinPoints"/>..<see cref="MaxPoints"/>.</summary>
public sealed class CameraShape
{
    public const int MinPoints = 4;
    public const int MaxPoints = 24;

    [JsonConverter(typeof(LenientShapeKindConverter))]
    public CameraShapeKind Kind { get; set; }

    /// <summary>
    /// The default of 5 bypasses the setter, so it must stay within 4..24. Through the setter, 30
    /// becomes 24 and 2 becomes 4.
    /// </summary>
    private int _points = 5;
    public int Points
    {
        get => _points;
        set => _points = Math.Clamp(value, MinPoints, MaxPoints);
    }

    /// <summary>Whether the shape keeps its proportions.</summary>
    [JsonIgnore]
    public bool KeepsProportions => Kind is CameraShapeKind.Circle or CameraShapeKind.Square or CameraShapeKind.Triangle
        or CameraShapeKind.Hexagon or CameraShapeKind.Custom;

    /// <summary>
    /// Only Kind and Points count, since KeepsProportions is derived from Kind.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is CameraShape other && other.Kind == Kind && other.Points == Points;

    public override int GetHashCode() => HashCode.Combine(Kind, Points);
}
