using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using PelvaLia.Core.Recording;
using PelvaLia.Media.Capture;

namespace PelvaLia.Media.Recording;

/// <summary>Whether a Media Foundation hardware encoder exists for a codec, cached per
/// process: the probe enumerates MFTs, which could otherwise land inside a live-ISO
/// encoder call.</summary>
public static class MfEncoders
{
    private static readonly Dictionary<VideoCodec, bool> Cache = new();

    /// <summary>Can a hardware encoder for this codec be loaded? ProRes never — it is not
    /// a Media Foundation concept.</summary>
    public static bool Exists(VideoCodec codec)
    {
        if (codec == VideoCodec.ProRes) return false;
        // The lock is held across the probe, so concurrent first callers enumerate only once.
        lock (Cache)
        {
            if (Cache.TryGetValue(codec, out var hit)) return hit;
            var value = Probe(codec);
            // A false result is cached too, including a failed enumeration, so it is never retried
            // in this process.
            Cache[codec] = value;
            return value;
        }
    }

    private static bool Probe(VideoCodec codec)
    {
        MfRuntime.Acquire();
        try
        {
            // Every codec except Hevc is probed as H.264.
            var output = new RegisterTypeInfo
            {
                GuidMajorType = MediaTypeGuids.Video,
                GuidSubtype = codec == VideoCodec.Hevc ? VideoFormatGuids.Hevc : VideoFormatGuids.H264,
            };
            // MFT_ENUM_FLAG_SYNCMFT | ASYNCMFT | HARDWARE | SORTANDFILTER
            uint flags = 0x1 | 0x2 | 0x4 | 0x40;
            MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder,
                flags,
                null, output, out var activates, out var count);
            try
            {
                return count > 0;
            }
            finally
            {
                // Each enumerated activate is released and then the array is freed. With a count
                // of 0 only the array free runs, and only if the pointer is non-null.
                for (int i = 0; i < (int)count; i++)
                    Marshal.Release(Marshal.ReadIntPtr(activates, i * IntPtr.Size));
                if (activates != IntPtr.Zero) Marshal.FreeCoTaskMem(activates);
            }
        }
        catch (Exception)
        {
            return false;   // can't enumerate → treat as absent
        }
        finally
        {
            MfRuntime.Release();
        }
    }
}
