/*
 * Mirrors NDI 6's native types and entry points for the rest of the media layer. Each struct uses
 * sequential layout, so its fields must stay in the SDK's order and width. Every DllImport names
 * Lib, which the resolver registered in this partial class's static constructor maps to the
 * architecture-specific file from CandidatePaths. NdiRuntime wraps NDIlib_initialize and
 * NDIlib_destroy in a reference count, and NdiFinder pairs find_create_v2 with find_destroy around
 * that count.
 */
using System.Runtime.InteropServices;

namespace PelvaLia.Media.Ndi;

/// <summary>
/// NDI 6's C entry points and the structs they marshal, in the SDK's field order.
/// </summary>
internal static partial class NdiNative
{
    // ---- Frame structs --------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct VideoFrameV2
    {
        /// <summary>
        /// Sequential layout makes field order the native layout, so inserting, reordering or
        /// widening any field here corrupts every video frame passed to or from NDI.
        /// </summary>
        public int Xres, Yres;
        public int FourCC;
        public int FrameRateN, FrameRateD;
        public float PictureAspectRatio;
        public int FrameFormatType;
        /// <summary>
        /// SynthesizeTimecode, which is long.MaxValue, is the value meant for this field when NDI
        /// should stamp the frame itself.
        /// </summary>
        public long Timecode;
        /// <summary>
        /// The pixels are in native memory, and row r begins LineStrideInBytes bytes after row r-1,
        /// so the stride, not Xres, steps from row to row.
        /// </summary>
        public byte* PData;
        public int LineStrideInBytes;
        public byte* PMetadata;
        public long Timestamp;
    }

    /// <summary>
    /// Audio frames follow the same fixed-order rule as video frames.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AudioFrameV2
    {
        public int SampleRate;
        public int NoChannels;
        public int NoSamples;
        public long Timecode;
        public float* PData;        // planar float32, one block of NoChannels * NoSamples
        /// <summary>
        /// Channel c starts ChannelStrideInBytes bytes after channel c-1 within the planar block
        /// that PData points to.
        /// </summary>
        public int ChannelStrideInBytes;
        public byte* PMetadata;
        public long Timestamp;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct MetadataFrame
    {
        /// <summary>
        /// Length counts the bytes behind PData.
        /// </summary>
        public int Length;
        public long Timecode;
        public byte* PData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Source
    {
        /// <summary>
        /// Both are native UTF-8 strings; NdiRuntime.Utf8 reads them and gives null for a null
        /// pointer.
        /// </summary>
        public byte* PNdiName;
        public byte* PUrlAddress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FindCreate
    {
        /// <summary>
        /// One byte, not a marshalled bool, so the struct matches the native one; NdiFinder passes
        /// 1 with null groups and extra IPs.
        /// </summary>
        public byte ShowLocalSources;
        public unsafe byte* PGroups;
        public unsafe byte* PExtraIps;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SendCreate
    {
        public byte* PNdiName;
        public byte* PGroups;
        /// <summary>
        /// One-byte flags, using the same layout rule as ShowLocalSources.
        /// </summary>
        public byte ClockVideo;
        public byte ClockAudio;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct RecvCreateV3
    {
        /// <summary>
        /// Embedded by value, so the name pointers it holds must stay valid for the duration of the
        /// create call.
        /// </summary>
        public Source SourceToConnectTo;
        public int ColorFormat;
        public int Bandwidth;
        public byte AllowVideoFields;
        public byte* PNdiRecvName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RecvPerformance
    {
        /// <summary>
        /// Counters are 64-bit here, while the queue depths in RecvQueue are 32-bit.
        /// </summary>
        public long VideoFrames, AudioFrames, MetadataFrames;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RecvQueue
    {
        /// <summary>
        /// Frames currently waiting in the receiver, one count per kind.
        /// </summary>
        public int VideoFrames, AudioFrames, MetadataFrames;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Tally
    {
        /// <summary>
        /// One-byte flags, set through NDIlib_recv_set_tally.
        /// </summary>
        public byte OnProgram, OnPreview;
    }

    // ---- Constants ------------------------------------------------------------

    public const int FourCcUyvy = 0x59565955; // "UYVY" as NDI computes it
    public const int FourCcBgra = 0x41524742; // "BGRA"
    public const int FourCcBgrx = 0x58524742; // "BGRX"

    /// <summary>
    /// Values for RecvCreateV3.ColorFormat.
    /// </summary>
    public const int ColorBgrxBgra = 0;
    public const int ColorUyvyBgra = 1;

    /// <summary>
    /// Values for RecvCreateV3.Bandwidth.
    /// </summary>
    public const int BandwidthLowest = 0;
    public const int BandwidthHighest = 100;

    /// <summary>
    /// Values that NDIlib_recv_capture_v2 returns to say what was captured.
    /// </summary>
    public const int FrameNone = 0;
    public const int FrameVideo = 1;
    public const int FrameAudio = 2;
    public const int FrameMetadata = 3;
    public const int FrameError = 4;
    public const int FrameStatusChange = 100;

    /// <summary>Asks NDI to synthesise the timecode.</summary>
    public const long SynthesizeTimecode = 9223372036854775807;

    /// <summary>
    /// Value for VideoFrameV2.FrameFormatType.
    /// </summary>
    public const int FrameFormatProgressive = 1;

    // ---- Lifetime -------------------------------------------------------------

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_initialize();

    /// <summary>
    /// Called only from NdiRuntime.Release when the last reference goes, never directly.
    /// </summary>
    [DllImport(Lib)]
    public static extern void NDIlib_destroy();

    // ---- Finder ---------------------------------------------------------------

    [DllImport(Lib)]
    public static extern unsafe IntPtr NDIlib_find_create_v2(FindCreate* settings);

    /// <summary>
    /// Releases a handle from NDIlib_find_create_v2; NdiFinder.Stop then also releases its runtime
    /// reference.
    /// </summary>
    [DllImport(Lib)]
    public static extern void NDIlib_find_destroy(IntPtr inst);

    /// <summary>
    /// Returns an array of Source whose length is written through noSources.
    /// </summary>
    [DllImport(Lib)]
    public static extern unsafe Source* NDIlib_find_get_current_sources(IntPtr inst, uint* noSources);

    // ---- Receiver -------------------------------------------------------------

    [DllImport(Lib)]
    public static extern unsafe IntPtr NDIlib_recv_create_v3(RecvCreateV3* settings);

    [DllImport(Lib)]
    public static extern void NDIlib_recv_destroy(IntPtr inst);

    /// <summary>
    /// The int result is meant to be matched against the Frame constants above.
    /// </summary>
    [DllImport(Lib)]
    public static extern unsafe int NDIlib_recv_capture_v2(
        IntPtr inst, VideoFrameV2* video, AudioFrameV2* audio, MetadataFrame* metadata, uint timeoutMs);

    [DllImport(Lib)]
    public static extern unsafe void NDIlib_recv_free_video_v2(IntPtr inst, VideoFrameV2* frame);

    [DllImport(Lib)]
    public static extern unsafe void NDIlib_recv_free_audio_v2(IntPtr inst, AudioFrameV2* frame);

    [DllImport(Lib)]
    public static extern unsafe void NDIlib_recv_free_metadata(IntPtr inst, MetadataFrame* frame);

    [DllImport(Lib)]
    public static extern int NDIlib_recv_get_no_connections(IntPtr inst);

    [DllImport(Lib)]
    public static extern unsafe void NDIlib_recv_get_performance(IntPtr inst, RecvPerformance* total, RecvPerformance* dropped);

    [DllImport(Lib)]
    public static extern unsafe void NDIlib_recv_get_queue(IntPtr inst, RecvQueue* queue);

    /// <summary>
    /// U1 marshals the native return as a single byte rather than the default four-byte BOOL; every
    /// PTZ call below uses the same attribute.
    /// </summary>
    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern unsafe bool NDIlib_recv_set_tally(IntPtr inst, Tally* tally);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_is_supported(IntPtr inst);

    // ---- PTZ ------------------------------------------------------------------

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_pan_tilt_speed(IntPtr inst, float pan, float tilt);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_zoom_speed(IntPtr inst, float zoom);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_focus_speed(IntPtr inst, float focus);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_auto_focus(IntPtr inst);

    /// <summary>Stores the current position in a preset slot on the device.</summary>
    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_store_preset(IntPtr inst, int preset);

    /// <summary>
    /// Moves to a stored preset at the given speed.
    /// </summary>
    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_recall_preset(IntPtr inst, int preset, float speed);

    /// <summary>Automatic exposure.</summary>
    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_exposure_auto(IntPtr inst);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_white_balance_auto(IntPtr inst);

    /// <summary>Measures the white balance once.</summary>
    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool NDIlib_recv_ptz_white_balance_oneshot(IntPtr inst);

    // ---- Sender ---------------------------------------------------------------

    [DllImport(Lib)]
    public static extern unsafe IntPtr NDIlib_send_create(SendCreate* settings);

    [DllImport(Lib)]
    public static extern void NDIlib_send_destroy(IntPtr inst);

    [DllImport(Lib)]
    public static extern unsafe void NDIlib_send_send_video_v2(IntPtr inst, VideoFrameV2* frame);

    [DllImport(Lib)]
    public static extern unsafe void NDIlib_send_send_audio_v2(IntPtr inst, AudioFrameV2* frame);

    /// <summary>
    /// Waits up to timeoutMs for receivers before returning the connection count.
    /// </summary>
    [DllImport(Lib)]
    public static extern int NDIlib_send_get_no_connections(IntPtr inst, uint timeoutMs);

    /// <summary>
    /// The source this sender is published as.
    /// </summary>
    [DllImport(Lib)]
    public static extern unsafe Source* NDIlib_send_get_source_name(IntPtr inst);
}
