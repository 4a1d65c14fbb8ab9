using PelvaLia.Core.Vision;
using PelvaLia.Media.Encode;
using PelvaLia.Media.VirtualCamera;

namespace PelvaLia.Media.Tests;

/// <summary>The virtual camera output (job 19): frames are fitted to the camera's size and published
/// in the shared ring the camera reads.</summary>
public class VirtualCameraTests
{
    [Fact]
    public void Published_frames_reach_a_reader_of_the_ring_until_the_writer_is_disposed()
    {
        var path = Path.Combine(Path.GetTempPath(), "pelvalia-ring-" + Guid.NewGuid().ToString("N"), "ring.bin");
        var frame = Enumerable.Range(0, 4 * 2 * 4).Select(i => (byte)i).ToArray();
        var writer = new RingFileWriter(4, 2, 3, path);
        writer.Write(frame, 1234);
        writer.Write(frame.Select(b => (byte)(255 - b)).ToArray(), 5678);

        byte[] region;
        using (var reader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            region = new byte[reader.Length];
            reader.ReadExactly(region);
        }
        var pixels = new byte[frame.Length];
        Assert.True(SharedFrameRing.TryRead(region, 0, pixels, out var sequence, out var ticks));
        Assert.Equal((2L, 5678L), (sequence, ticks));
        Assert.Equal(255 - 5, pixels[5]);
        Assert.False(SharedFrameRing.TryRead(region, sequence, pixels, out _, out _));

        writer.Dispose();
        writer.Write(frame, 9999);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Downscale_averages_each_covered_block_and_refuses_empty_sizes()
    {
        // 4×2 BGRA to 2×1: each output pixel is the truncated mean of a 2×2 block.
        byte[] src =
        [
            0, 0, 0, 0,   10, 20, 30, 255,   100, 0, 0, 0,   100, 0, 0, 0,
            1, 0, 0, 0,   10, 20, 30, 255,   100, 0, 0, 0,   101, 1, 1, 1,
        ];
        Assert.Equal([5, 10, 15, 127, 100, 0, 0, 0], ScaledMediaFrame.Downscale(src, 4, 2, 2, 1));
        // Upscaling repeats the source pixel rather than reading nothing.
        Assert.Equal([10, 20, 30, 255, 10, 20, 30, 255], ScaledMediaFrame.Downscale(src.AsSpan(4, 4), 1, 1, 2, 1));
        Assert.All(ScaledMediaFrame.Downscale(ReadOnlySpan<byte>.Empty, 0, 1080, 2, 2), b => Assert.Equal(0, b));
    }
}
