/*
 * Wraps one NDI sender handle for sending video and optional audio. Start takes a reference on the
 * shared NDI runtime, copies the source name into native memory and creates the sender. SendFrame,
 * SendBgra and SendAudio pass frames to the SDK, and Stop destroys the handle, frees the name and
 * releases the runtime reference. Each read or use of the handle happens under _gate, so a Stop
 * can never run partway through a send.
 */
using System.Runtime.InteropServices;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Media.Ndi;

/// <summary>Sends program (or any video) to the NDI network via NDI SDK.</summary>
public sealed class NdiSender : INdiProgramSender, IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// A zero handle means not started or already stopped, and each member checks this under _gate
    /// before touching the SDK.
    /// </summary>
    private nint _send;
    /// <summary>
    /// A native UTF-8 copy of the source name, kept until Stop or a failed create frees it.
    /// </summary>
    private nint _namePtr;
    private bool _sendAudio;

    public bool IsInitialized => _send != nint.Zero;

    public int ConnectionCount { get { lock (_gate) return _send == nint.Zero ? 0 : NdiNative.NDIlib_send_get_no_connections(_send, 0); } }

    public string? FullSourceName
    {
        get { lock (_gate) { if (_send == nint.Zero) return null; unsafe { var p = NdiNative.NDIlib_send_get_source_name(_send); return p == null ? null : NdiRuntime.Utf8((*p).PNdiName); } } }
    }

    public unsafe bool Start(string name, bool sendAudio = false)
    {
        lock (_gate)
        {
            // A repeated Start returns true and keeps the first name and sendAudio setting.
            if (_send != nint.Zero) return true;
            // Each successful acquire is balanced by exactly one NdiRuntime.Release, either in the
            // failure branch below or in Stop.
            if (!NdiRuntime.Acquire()) return false;
            _namePtr = Marshal.StringToCoTaskMemUTF8(name);
            var c = new NdiNative.SendCreate { PNdiName = (byte*)_namePtr, PGroups = null, ClockVideo = 1, ClockAudio = 0 };
            _send = NdiNative.NDIlib_send_create(&c);
            // Undoes the name copy and the runtime reference, so a later Start can retry from
            // scratch.
            if (_send == nint.Zero) { Marshal.FreeCoTaskMem(_namePtr); _namePtr = nint.Zero; NdiRuntime.Release(); return false; }
            _sendAudio = sendAudio;
            return true;
        }
    }

    /// <summary>Picks the rational frame rate sent on NDI video frames. A zero or negative
    /// numerator or denominator falls back to 29.97 fps.</summary>
    public static (int N, int D) NormalizeRate(int n, int d) =>
        (n > 0 && d > 0) ? (n, d) : (30000, 1001);

    public void SendFrame(IVideoFrame frame, int frameRateN, int frameRateD)
    {
        var f = frame.ReadCpuCopy();
        // A frame with no CPU copy is dropped without sending anything.
        if (f is not { } cpu) return;
        SendBgra(cpu.Data.Span, cpu.Width, cpu.Height, cpu.Stride, frameRateN, frameRateD);
    }

    /// <summary>Sends one BGRA frame to NDI. <paramref name="frameRateN"/>/<paramref name="frameRateD"/>
    /// are the frame's rational rate (e.g. 30000/1001), normalized before being passed
    /// to the NDIlib frame struct.</summary>
    public unsafe void SendBgra(ReadOnlySpan<byte> data, int width, int height, int stride,
        int frameRateN, int frameRateD)
    {
        // Done before taking the lock; for example, 0/1 becomes 30000/1001.
        var (rn, rd) = NormalizeRate(frameRateN, frameRateD);
        lock (_gate)
        {
            if (_send == nint.Zero) return;
            fixed (byte* p = data)
            {
                var vf = new NdiNative.VideoFrameV2
                {
                    Xres = width, Yres = height, FourCC = 0x41524742, // 'BGRA'
                    FrameRateN = rn, FrameRateD = rd,
                    PictureAspectRatio = (float)width / height,
                    FrameFormatType = 1, Timecode = long.MaxValue,
                    PData = p, LineStrideInBytes = stride,
                };
                NdiNative.NDIlib_send_send_video_v2(_send, &vf);
            }
        }
    }

    /// <summary>Float planar program audio → NDI (per-channel planar). Layout: {ch0..chN}.</summary>
    public unsafe void SendAudio(float[][] planar, int sampleRate)
    {
        // Audio is dropped unless Start was called with sendAudio true, and empty input is also
        // dropped.
        if (!_sendAudio || planar.Length == 0 || planar[0].Length == 0) return;
        int n = planar[0].Length, ch = planar.Length;
        var packed = new float[n * ch];
        // Channels are laid out back to back in n-float blocks. With 2 channels of 480 samples,
        // the buffer holds 960 floats, channel 1 starts at index 480, and the stride is 1920
        // bytes. A shorter channel leaves zeros at the end of its block.
        for (int p = 0; p < ch; p++) Array.Copy(planar[p], 0, packed, p * n, Math.Min(n, planar[p].Length));
        lock (_gate)
        {
            if (_send == nint.Zero) return;
            fixed (float* p = packed)
            {
                var a = new NdiNative.AudioFrameV2 { SampleRate = sampleRate, NoChannels = ch, NoSamples = n, Timecode = long.MaxValue, PData = p, ChannelStrideInBytes = n * 4 };
                NdiNative.NDIlib_send_send_audio_v2(_send, &a);
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_send == nint.Zero) return;
            // The handle is zeroed inside the lock, so sends that run afterwards return early.
            NdiNative.NDIlib_send_destroy(_send); _send = nint.Zero;
            if (_namePtr != nint.Zero) { Marshal.FreeCoTaskMem(_namePtr); _namePtr = nint.Zero; }
            NdiRuntime.Release();
        }
    }

    public void Dispose() => Stop();
}
