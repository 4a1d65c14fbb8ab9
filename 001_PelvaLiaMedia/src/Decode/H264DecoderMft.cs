/*
 * Wraps a Media Foundation H.264 or HEVC decoder transform that turns Annex B access units into
 * BGRA frames. The constructor takes a runtime reference, creates the transform through COM, sets
 * a compressed input type, picks an NV12 output type and starts streaming; Dispose ends the stream
 * and gives the reference back. Each Decode call feeds one sample and then pulls output until the
 * decoder wants more input, converting every NV12 frame to BGRA for the callback. Width, height
 * and stride come from the chosen output type and are renegotiated on a stream change.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using PelvaLia.Core.Vision;
using PelvaLia.Media.Capture;
using Vortice.MediaFoundation;

namespace PelvaLia.Media.Decode;

internal sealed class H264DecoderMft : IDisposable
{
    // DXVA-capable decoder for H.264, Media Foundation's CLSID_CMSH264DecoderMFT.
    private static readonly Guid ClsidH264Decoder = new("62CE7E72-4C71-4D20-B15D-452831A87D9D");
    // Microsoft's HEVC decoder, registered via MSHEVCDecoder.DLL on Windows 10 1709 and later.
    private static readonly Guid ClsidHevcDecoder = new("420A51A3-D605-430C-B4FC-45274FA6C562");
    private static readonly Guid SubtypeHevc = new("43564548-0000-0010-8000-00AA00389B71");

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(in Guid clsid, nint outer, uint context,
        in Guid iid, out nint result);
    // IID_IMFTransform
    private static readonly Guid IidTransform = new("BF94C121-5B05-4E6F-8000-BA598961414D");

    private const int NeedMoreInput = unchecked((int)0xC00D6D72);  // MF_E_TRANSFORM_NEED_MORE_INPUT
    private const int StreamChange = unchecked((int)0xC00D6D61);   // MF_E_TRANSFORM_STREAM_CHANGE
    private const int ProvidesSamples = unchecked(0x300);    // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES

    // ask the decoder for low-latency output (MF_LOW_LATENCY).
    private static readonly Guid MfLowLatency = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");

    private readonly IMFTransform _mft;
    /// <summary>
    /// Output frame size and Y-plane row pitch in bytes, set by ChooseOutputType and set again
    /// after a stream change.
    /// </summary>
    private int _width, _height, _stride;
    private bool _started;

    public H264DecoderMft(int width, int height) : this(width, height, false) { }

    public H264DecoderMft(int width, int height, bool hevc)
    {
        MfRuntime.Acquire();
        var clsid = hevc ? ClsidHevcDecoder : ClsidH264Decoder;
        var hr = CoCreateInstance(in clsid,
            nint.Zero, 1 /* CLSCTX_INPROC_SERVER */, in IidTransform, out var raw);
        // A failed creation releases the runtime reference before throwing, which keeps Acquire
        // and Release balanced.
        if (hr < 0 || raw == nint.Zero)
        {
            MfRuntime.Release();
            throw new InvalidOperationException(
                $"The {(hevc ? "HEVC" : "H.264")} decoder is not available (0x{hr:X8}).");
        }
        _mft = new IMFTransform(raw);
        // Low latency is best-effort: a decoder that rejects the attribute still decodes.
        try { using (var a = _mft.Attributes) a.Set(MfLowLatency, 1u); } catch { }
        using var input = MediaFactory.MFCreateMediaType();
        input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        input.Set(MediaTypeAttributeKeys.Subtype, hevc ? SubtypeHevc : VideoFormatGuids.H264);
        input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)Vortice.MediaFoundation.VideoInterlaceMode.Progressive);
        // Frame size packs the width into the high 32 bits and the height into the low 32, so
        // 1920x1080 gives (1920 << 32) | 1080; an unknown size is left unset.
        if (width > 0 && height > 0)
            input.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)(uint)width << 32) | (uint)height);
        _mft.SetInputType(0, input, 0);

        // The output type is picked after the input type is set, from the types the decoder offers
        // for that input.
        ChooseOutputType();

        _mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, nuint.Zero);
        _mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, nuint.Zero);
        _started = true;
    }

    private void ChooseOutputType()
    {
        // Enumeration ends when GetOutputAvailableType throws past the last type, and reaching
        // that point without an NV12 type becomes an InvalidOperationException.
        for (var i = 0; ; i++)
        {
            IMFMediaType type;
            try { type = _mft.GetOutputAvailableType(0, i); }
            catch { throw new InvalidOperationException("The H.264 decoder offers no NV12 output."); }
            using (type)
            {
                if (type.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12) continue;
                _mft.SetOutputType(0, type, 0);
                var size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                _width = (int)(size >> 32);
                _height = (int)(size & 0xFFFFFFFF);
                _stride = _width; // NV12: bytes per row of the Y plane
                try
                {
                    // A positive DefaultStride replaces the width, for example rows padded to 2048
                    // bytes for a 1920-wide frame; a missing attribute raises SharpGenException
                    // and the width stays.
                    var s = (int)type.GetUInt32(MediaTypeAttributeKeys.DefaultStride);
                    if (s > 0) _stride = s;
                }
                catch (SharpGen.Runtime.SharpGenException) { }
                return;
            }
        }
    }

    public void Decode(ReadOnlySpan<byte> annexB, long sampleTime, Action<byte[], int, int> frameOut)
    {
        // The span is copied into a Media Foundation buffer through a temporary array, and
        // CurrentLength marks how many bytes are valid.
        using var buffer = MediaFactory.MFCreateMemoryBuffer(annexB.Length);
        buffer.Lock(out var ptr, out _, out _);
        try { Marshal.Copy(annexB.ToArray(), 0, ptr, annexB.Length); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = annexB.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = sampleTime;
        _mft.ProcessInput(0, sample, 0);

        // Output is drained right after each input, so frameOut runs zero or more times before
        // Decode returns.
        Drain(frameOut);
    }

    private void Drain(Action<byte[], int, int> frameOut)
    {
        while (true)
        {
            var info = _mft.GetOutputStreamInfo(0);
            IMFSample ours = null;
            // When the decoder does not allocate samples itself, one is supplied with room for a
            // full NV12 frame: stride 1920 and height 1080 give at least 1920 * 1080 * 3 / 2 =
            // 3,110,400 bytes.
            if ((info.Flags & ProvidesSamples) == 0)
            {
                ours = MediaFactory.MFCreateSample();
                using var mediaBuffer = MediaFactory.MFCreateMemoryBuffer(
                    Math.Max(info.Size, _stride * _height * 3 / 2));
                ours.AddBuffer(mediaBuffer);
            }
            var output = new OutputDataBuffer { StreamID = 0, Sample = ours };
            var hr = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out var status);
            try
            {
                // Needing more input is the normal end of the drain; a stream change renegotiates
                // the output type, updating width, height and stride, and then asks again.
                if (hr.Code == NeedMoreInput) break;
                if (hr.Code == StreamChange) { ChooseOutputType(); continue; }
                if (hr.Failure) throw new InvalidOperationException($"H.264 decode failed (0x{hr.Code:X8}).");
                if (output.Sample is { } produced) Emit(produced, frameOut);
            }
            finally
            {
                // Runs on every pass, including break and continue: a decoder-allocated sample is
                // released here, as are the supplied sample and any events.
                if (output.Sample is { } produced && !ReferenceEquals(produced, ours))
                    produced.Dispose();
                ours?.Dispose();
                output.Events?.Dispose();
            }
        }
    }

    private void Emit(IMFSample sample, Action<byte[], int, int> frameOut)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out var ptr, out _, out var cur);
        try
        {
            var nv12 = new byte[cur];
            Marshal.Copy(ptr, nv12, 0, cur);
            // The decoder's surfaces may be taller than the frame: derive the Y plane's
            // row count from the buffer length to find where the chroma plane starts.
            var plane = Nv12.PlaneRows(cur, _stride, _height);
            // The rented array may be longer than width * height * 4 and is passed to frameOut
            // without being returned to the pool.
            var bgra = ArrayPool<byte>.Shared.Rent(_width * _height * 4);
            Nv12.ToBgra(nv12, _stride, _stride * plane, _width, _height, bgra, YuvMatrix.Bt709);
            frameOut(bgra, _width, _height);
        }
        finally { buffer.Unlock(); }
    }

    public void Dispose()
    {
        // End of stream and flush are best-effort, so the transform and the runtime reference are
        // released even if they fail.
        if (_started)
        {
            try
            {
                _mft.ProcessMessage(TMessageType.MessageNotifyEndOfStream, nuint.Zero);
                _mft.ProcessMessage(TMessageType.MessageCommandFlush, nuint.Zero);
            }
            catch { }
        }
        _mft.Dispose();
        MfRuntime.Release();
    }
}
