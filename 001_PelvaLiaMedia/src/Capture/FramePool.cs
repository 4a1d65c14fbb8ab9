using System.Buffers;

namespace PelvaLia.Media.Capture;

/// <summary>
/// Shared pool for captured BGRA frame buffers. Rented arrays can be longer than asked for, so
/// readers use the frame's own size; the pool is the shared byte pool, so a buffer rented from
/// <see cref="ArrayPool{T}.Shared"/> can come back here too.
/// </summary>
public static class FramePool
{
    public static byte[] Rent(int length) => ArrayPool<byte>.Shared.Rent(length);

    public static void Return(byte[]? buffer)
    {
        if (buffer is not null) ArrayPool<byte>.Shared.Return(buffer);
    }
}
