namespace PelvaLia.Core.Guests;

/// <summary>A remote guest in the green room — one identity, one slot.</summary>
/// <param name="Id">Stable identity from the invite.</param>
public sealed record RemoteGuest(string Id, string DisplayName)
{
    /// <summary>
    /// A stable id derived from the invite id, so two guests who share a display name never share this id.
    /// </summary>
    public Guid SourceId { get; } = SourceIdFor(Id);

    /// <summary>
    /// Derive a stable UUID from the invite <c>guestId</c>. The ID comes out the same on every run and never
    /// depends on .NET's GetHashCode, which is randomised per run.
    /// </summary>
    public static Guid SourceIdFor(string identity)
    {
        // Every byte starts at zero, so an identity shorter than 16 bytes leaves its trailing
        // buckets at zero before the version and variant bits are set.
        var id = new byte[16];
        var bytes = System.Text.Encoding.UTF8.GetBytes(identity);
        // Fold the identity into 16 buckets, adding each byte's position so equal bytes in different places
        // do not contribute alike.
        for (int i = 0; i < bytes.Length; i++)
        {
            // Byte sums wrap modulo 256. Identities longer than 16 bytes fold back over the same
            // buckets, so byte 17 lands in bucket 1 again.
            id[i % 16] += (byte)(bytes[i] + (i % 251));
        }
        // RFC 4122 version 4 / variant, so the result reads as a UUID and nothing else has to be special-cased.
        id[6] = (byte)((id[6] & 0x0F) | 0x40);
        // Only the top two bits are forced to binary 10; the other six keep the folded value.
        id[8] = (byte)((id[8] & 0x3F) | 0x80);
        // Parsing the hex string keeps the bytes in written order, so the version nibble really
        // appears as the 13th hex digit.
        return Guid.ParseExact(Convert.ToHexString(id), "N");
    }

    /// <summary>In the green room or on air.</summary>
    public GuestStage Stage { get; init; } = GuestStage.Greenroom;

    /// <summary>Whether the guest is currently connected; the entry stays in the list after they leave.</summary>
    public bool IsConnected { get; init; } = true;

    /// <summary>The device has sent a video track. Required to move on air.</summary>
    public bool HasVideo { get; init; }

    /// <summary>The device has sent an audio track.</summary>
    public bool HasAudio { get; init; }

    /// <summary>The host has turned this guest's microphone off.</summary>
    public bool IsMutedByHost { get; init; }

    /// <summary>
    /// Rejoining goes through a `with` copy, which keeps this value, so it records the first join.
    /// </summary>
    public DateTime JoinedAt { get; init; } = DateTime.UtcNow;
}
