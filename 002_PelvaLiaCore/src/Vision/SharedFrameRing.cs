using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace PelvaLia.Core.Vision;

// Byte layout of the shared-memory frame ring, shared by the writer and the
// reader so the two cannot drift apart.
public static class SharedFrameRing
{
    public const uint Magic = 0x43564E53; // "SNVC" little-endian
    /// <summary>
    /// ReadHeader rejects any other version, so bump this whenever the layout changes.
    /// </summary>
    public const uint Version = 1;
    public const int HeaderBytes = 64;
    /// <summary>
    /// Slot bytes 0-7 hold the slot sequence and bytes 8-15 the timestamp, and the pixels start at
    /// byte 16.
    /// </summary>
    public const int SlotHeaderBytes = 16; // sequence, timestamp
    public const string DefaultName = "Local\\PelvaLiaVirtualCamera";

    // Header offsets.
    public const int OffMagic = 0;
    public const int OffVersion = 4;
    public const int OffWidth = 8;
    public const int OffHeight = 12;
    public const int OffStride = 16;
    public const int OffSlotCount = 20;
    public const int OffSlotBytes = 24;
    /// <summary>
    /// These longs sit at multiples of 8 and must end inside HeaderBytes.
    /// </summary>
    public const int OffWriteSequence = 32; // long
    public const int OffHeartbeat = 40;     // long, timestamp of the last write

    /// <summary>
    /// For example, 1920x1080 gives 16 + 8,294,400 = 8,294,416 bytes.
    /// </summary>
    public static int SlotBytes(int width, int height) => SlotHeaderBytes + width * height * 4;

    /// <summary>
    /// Multiplied as long because a few large slots overflow int. Three 1080p slots need 64 +
    /// 24,883,248 bytes.
    /// </summary>
    public static long TotalBytes(int width, int height, int slotCount)
        => HeaderBytes + (long)slotCount * SlotBytes(width, height);

    // Initialize a fresh ring.  Slot sequences start at 0 (never published).
    public static void Initialize(Span<byte> region, int width, int height, int slotCount)
    {
        // With at least two slots the next write goes to a different slot than the latest
        // published one.
        if (slotCount < 2) throw new ArgumentOutOfRangeException(nameof(slotCount));
        // Zeroes the write sequence and heartbeat, so readers see nothing published.
        region.Slice(0, HeaderBytes).Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(region[OffVersion..], Version);
        BinaryPrimitives.WriteUInt32LittleEndian(region[OffWidth..], (uint)width);
        BinaryPrimitives.WriteUInt32LittleEndian(region[OffHeight..], (uint)height);
        BinaryPrimitives.WriteUInt32LittleEndian(region[OffStride..], (uint)(width * 4));
        BinaryPrimitives.WriteUInt32LittleEndian(region[OffSlotCount..], (uint)slotCount);
        BinaryPrimitives.WriteUInt32LittleEndian(region[OffSlotBytes..], (uint)SlotBytes(width, height));
        // Magic is written after every other field, so ReadHeader keeps rejecting the region until
        // the rest is in place.
        BinaryPrimitives.WriteUInt32LittleEndian(region[OffMagic..], Magic);
    }

    // Writer: publish one frame.  Takes the next sequence number, marks the
    // slot with its odd (in-progress) value while writing, then releases it
    // with the even value before advancing OffWriteSequence.
    public static void Write(Span<byte> region, ReadOnlySpan<byte> bgra, long timestampTicks)
    {
        var h = ReadHeader(region) ?? throw new InvalidOperationException("Ring not initialized.");
        if (bgra.Length < (long)h.Width * h.Height * 4) throw new ArgumentException("Frame too small.");

        // The first frame ever gets sequence 1.
        var seq = Volatile.Read(ref Long(region, OffWriteSequence)) + 1;
        // With 3 slots, sequences 1, 2, 3, 4 land in slots 1, 2, 0, 1.
        var slot = HeaderBytes + (int)(seq % h.SlotCount) * h.SlotBytes;
        ref var slotSeq = ref Long(region, slot);
        // For sequence 5 the slot holds 9 while writing and 10 once released.
        Volatile.Write(ref slotSeq, 2 * seq - 1);   // odd: writing
        BinaryPrimitives.WriteInt64LittleEndian(region[(slot + 8)..], timestampTicks);
        bgra[..(h.Width * h.Height * 4)].CopyTo(region[(slot + SlotHeaderBytes)..]);
        Volatile.Write(ref slotSeq, 2 * seq);       // even: released
        // The write sequence advances only after the slot is released, so the slot it names
        // already carries its even value.
        Volatile.Write(ref Long(region, OffWriteSequence), seq);
        Volatile.Write(ref Long(region, OffHeartbeat), timestampTicks);
    }

    // Reader: validate the header against the region size.  Null when the
    // ring is missing, foreign or malformed, so every caller goes through
    // this before trusting any field.
    public static Header? ReadHeader(ReadOnlySpan<byte> region)
    {
        // Magic and version are checked before any size field is used.
        if (region.Length < HeaderBytes ||
            BinaryPrimitives.ReadUInt32LittleEndian(region[OffMagic..]) != Magic ||
            BinaryPrimitives.ReadUInt32LittleEndian(region[OffVersion..]) != Version)
            return null;
        var h = new Header(
            (int)BinaryPrimitives.ReadUInt32LittleEndian(region[OffWidth..]),
            (int)BinaryPrimitives.ReadUInt32LittleEndian(region[OffHeight..]),
            (int)BinaryPrimitives.ReadUInt32LittleEndian(region[OffStride..]),
            (int)BinaryPrimitives.ReadUInt32LittleEndian(region[OffSlotCount..]),
            (int)BinaryPrimitives.ReadUInt32LittleEndian(region[OffSlotBytes..]));
        // Checked against the region length so every later slot slice stays inside region.
        if (h.Width <= 0 || h.Height <= 0 || h.SlotCount < 2 ||
            region.Length < TotalBytes(h.Width, h.Height, h.SlotCount))
            return null;
        return h;
    }

    public static long Sequence(ReadOnlySpan<byte> region)
    {
        // An invalid ring reads as 0, the same value as nothing published yet.
        if (ReadHeader(region) is not { } _)
            return 0;
        // The writable span exists only so Long can take a ref. Nothing is written through it.
        return Volatile.Read(ref Long(System.Runtime.InteropServices.MemoryMarshal.CreateSpan(
            ref System.Runtime.InteropServices.MemoryMarshal.GetReference(region), region.Length), OffWriteSequence));
    }

    public static bool TryRead(ReadOnlySpan<byte> region, long afterSequence, Span<byte> bgra,
                               out long sequence, out long timestampTicks)
    {
        sequence = 0;
        timestampTicks = 0;
        if (ReadHeader(region) is not { } h || bgra.Length < (long)h.Width * h.Height * 4)
            return false;
        var buffer = System.Runtime.InteropServices.MemoryMarshal.CreateSpan(
            ref System.Runtime.InteropServices.MemoryMarshal.GetReference(region), region.Length);
        var current = Volatile.Read(ref Long(buffer, OffWriteSequence));
        // Only the newest frame is returned and intermediate ones are skipped. Passing the last
        // sequence seen avoids returning the same frame twice.
        if (current <= afterSequence || current <= 0)
            return false;
        var slot = HeaderBytes + (int)(current % h.SlotCount) * h.SlotBytes;
        // An odd value means the frame is mid-write. A different even value means the slot already
        // holds an older or newer frame.
        if (Volatile.Read(ref Long(buffer, slot)) != 2 * current)
            return false;
        timestampTicks = BinaryPrimitives.ReadInt64LittleEndian(region[(slot + 8)..]);
        region.Slice(slot + SlotHeaderBytes, h.Width * h.Height * 4).CopyTo(bgra);
        // A second check after the copy catches a writer that wrapped onto this slot during the
        // copy.
        if (Volatile.Read(ref Long(buffer, slot)) != 2 * current)
            return false; // torn: writer overwrote while we copied
        sequence = current;
        return true;
    }

    // Span-based volatile access: Unsafe.As re-reads the same memory as long.
    private static ref long Long(Span<byte> region, int offset)
        => ref Unsafe.As<byte, long>(ref region[offset]);

    public readonly record struct Header(int Width, int Height, int Stride, int SlotCount, int SlotBytes);
}
