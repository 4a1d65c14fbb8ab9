/*
 * Wraps an FFmpeg video encoder that takes packed BGRA frames and hands encoded packets to a
 * callback. Open walks a best-first list of encoder names and initialises a fresh instance for
 * each until one opens. Init derives the pixel format, colour tags, rate control and per-encoder
 * options from the parameters. Encode converts each frame either through the HLG row-pair
 * converter or through libswscale, then SendFrame forces increasing timestamps and Send drains
 * every ready packet; Flush ends the stream and Dispose frees the native objects.
 */
using System.Runtime.CompilerServices;
using FFmpeg.AutoGen;
using PelvaLia.Core.Recording;

namespace PelvaLia.Media.Encode;

// One frame in, zero-or-more packets out. It owns no transport and no muxer: the
// caller decides where packets go. The encoder is chosen and configured here rather
// than left for FFmpeg to guess.
public sealed unsafe class FfmpegVideoEncoder : IDisposable
{
    private AVCodecContext* _ctx;
    private SwsContext* _sws;
    private AVFrame* _frame;
    private AVPacket* _pkt;
    private readonly VideoEncoderParams _p;
    private HlgFrameConverter? _hlg;
    /// <summary>
    /// Starts at the minimum so the first frame keeps its own pts, and every later frame must
    /// exceed the previous one.
    /// </summary>
    private long _lastPts = long.MinValue;

    public string CodecName { get; private set; } = "";

    private FfmpegVideoEncoder(VideoEncoderParams p) { _p = p; }

    public bool IsHardware { get; private set; }
    public AVCodecContext* Context => _ctx;
    public AVRational TimeBase => _ctx->time_base;
    public int Width => _p.Width;
    public int Height => _p.Height;

    // Candidate encoder names, best first.
    public static IReadOnlyList<string> Candidates(VideoCodec codec) => codec switch
    {
        VideoCodec.H264   => new[] { "h264_nvenc", "h264_qsv", "h264_amf", "h264_mf", "libx264" },
        VideoCodec.Hevc   => new[] { "hevc_nvenc", "hevc_qsv", "hevc_amf", "hevc_mf", "libx265" },
        _                 => new[] { "prores_ks" }
    };

    // 0.35-1.0 quality → the CQ range the hardware encoders share (NVENC cq, QSV global
    // quality, AMF qvbr level). Linear: lower is better quality.
    public static int QualityToCq(double q)
    {
        // Maps 0.35 to 0 and 1.0 to 1. For q = 0.75, t ≈ 0.615 and the result is round(33 − 9.23)
        // = 24, so the range runs from 33 at the lowest quality down to 18 at the highest.
        var t = (RecordingQualityRange.Clamp(q) - 0.35) / 0.65; // 0..1
        return (int)Math.Round(33 - t * 15);
    }

    public static FfmpegVideoEncoder Open(VideoEncoderParams p, string? onlyCodecName = null)
    {
        if (!FfmpegRuntime.EnsureLoaded())
            throw new FfmpegException("FFmpeg libraries are not available: " + FfmpegRuntime.Error);

        Exception? last = null;
        // Each name gets its own instance, so a failed attempt's partly built native state is
        // freed before the next try; onlyCodecName limits the search to that one encoder.
        foreach (var name in onlyCodecName is null ? Candidates(p.Codec) : new[] { onlyCodecName })
        {
            var e = new FfmpegVideoEncoder(p);
            try { e.Init(name); return e; }
            catch (Exception ex) { last = ex; e.Dispose(); }
        }
        // Only the last failure's message survives in this error.
        throw new FfmpegException($"No {p.Codec} encoder could be opened at {p.Width}x{p.Height}: {last?.Message}");
    }

    // Per-(codec, resolution) verification: opens a throwaway encoder; null when none opens.
    public static EncoderCapability? Probe(VideoCodec codec, int width, int height)
    {
        try
        {
            using var enc = Open(new VideoEncoderParams(codec, width, height, 30,
                new RateControlPlan.ConstantQuality(0.75), 60, false, true,
                false, false, 3, 90_000, false));
            // 10-bit support is inferred from the opened encoder's name containing hevc or 265,
            // not from an actual encode.
            return new EncoderCapability(
                codec, width, height,
                Available: true,
                SupportsConstantQuality: true,
                Supports10Bit: enc.CodecName.Contains("hevc") || enc.CodecName.Contains("265"),
                SupportsDynamicBitrate: true);
        }
        catch (FfmpegException) { return null; }
    }

    private void Init(string name)
    {
        var codec = ffmpeg.avcodec_find_encoder_by_name(name);
        if (codec == null) throw new FfmpegException("Encoder not present: " + name);
        _ctx = ffmpeg.avcodec_alloc_context3(codec);

        // Set before the pixel format choice below, which reads it.
        IsHardware = name.Contains("nvenc") || name.Contains("qsv") || name.Contains("amf") || name.EndsWith("_mf");
        var isProRes = name == "prores_ks";

        (_ctx->width, _ctx->height) = (_p.Width, _p.Height);
        _ctx->time_base = new AVRational { num = 1, den = _p.Timescale };
        _ctx->framerate = new AVRational { num = _p.FrameRate, den = 1 };
        // A positive KeyframeIntervalFrames is used as given; otherwise two seconds of frames, so
        // 30 fps gives 60. The Max keeps the value at least 1 when FrameRate is 0.
        _ctx->gop_size = Math.Max(1, _p.KeyframeIntervalFrames > 0 ? _p.KeyframeIntervalFrames : _p.FrameRate * 2);
        _ctx->max_b_frames = 0; // P-only: avoids B-frame latency and reorder cost

        // Hardware encoders take NV12 rather than planar yuv420p.
        _ctx->pix_fmt = isProRes ? AVPixelFormat.AV_PIX_FMT_YUV422P10LE
                       : _p.Hdr ? AVPixelFormat.AV_PIX_FMT_P010LE
                       : IsHardware ? AVPixelFormat.AV_PIX_FMT_NV12
                       : AVPixelFormat.AV_PIX_FMT_YUV420P;
        // ProRes profile 4 (4444) needs 4:4:4; every other profile is 4:2:2.
        if (isProRes && _p.ProResProfile == 4)
            _ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV444P10LE;

        if (_p.GlobalHeader) _ctx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER; // for MKV (H.264/AAC)

        // HDR output is tagged BT.2020 with the HLG transfer; everything else BT.709.
        _hlg = _p.Hdr && _ctx->pix_fmt == AVPixelFormat.AV_PIX_FMT_P010LE
             ? new HlgFrameConverter(0.75) : null;
        // The HLG converter is built only for P010 output, so ProRes with Hdr gets BT.2020/HLG
        // tags only when frames arrive already converted.
        if (_hlg is not null || (_p.Hdr && _p.HdrFramesConverted))
        {
            _ctx->color_primaries = AVColorPrimaries.AVCOL_PRI_BT2020;
            _ctx->color_trc = AVColorTransferCharacteristic.AVCOL_TRC_ARIB_STD_B67;
            _ctx->colorspace = AVColorSpace.AVCOL_SPC_BT2020_NCL;
        }
        else
        {
            _ctx->color_primaries = AVColorPrimaries.AVCOL_PRI_BT709;
            _ctx->color_trc = AVColorTransferCharacteristic.AVCOL_TRC_BT709;
            _ctx->colorspace = AVColorSpace.AVCOL_SPC_BT709;
        }
        // Limited range on every path, matching the full-to-limited conversion set up in Encode.
        _ctx->color_range = AVColorRange.AVCOL_RANGE_MPEG;

        // av_dict_set grows this dictionary from null; the finally frees whatever avcodec_open2
        // left unconsumed, and it also runs when opening throws.
        AVDictionary* opts = null;
        try
        {
            ApplyRateControl(name, ref opts);
            if (name.StartsWith("h264", StringComparison.Ordinal) && _p.H264High)
                ffmpeg.av_dict_set(&opts, "profile", "high", 0);
            if (_p.Hdr && name.StartsWith("hevc", StringComparison.Ordinal))
                ffmpeg.av_dict_set(&opts, "profile", "main10", 0);
            if (isProRes)
                ffmpeg.av_dict_set(&opts, "profile", _p.ProResProfile.ToString(), 0);
            if (name.Contains("nvenc"))
            {
                ffmpeg.av_dict_set(&opts, "preset", "p4", 0);
                ffmpeg.av_dict_set(&opts, "tune", _p.LowLatency ? "ll" : "hq", 0);
                ffmpeg.av_dict_set(&opts, "forced-idr", "1", 0);
                if (_p.LowLatency) ffmpeg.av_dict_set(&opts, "zerolatency", "1", 0);
            }
            else if (name == "libx264" || name == "libx265")
            {
                ffmpeg.av_dict_set(&opts, "preset", _p.LowLatency ? "veryfast" : "fast", 0);
                if (_p.LowLatency) ffmpeg.av_dict_set(&opts, "tune", "zerolatency", 0);
            }
            else if (name.EndsWith("_mf"))
            {
                // Ask Media Foundation for a hardware encoder transform.
                ffmpeg.av_dict_set(&opts, "hw_encoding", "1", 0);
                if (_p.LowLatency) ffmpeg.av_dict_set(&opts, "scenario", "live_streaming", 0);
            }

            FfmpegRuntime.Check(ffmpeg.avcodec_open2(_ctx, codec, &opts), "open " + name);
        }
        finally { ffmpeg.av_dict_free(&opts); }
        // Recorded only after a successful open, so Probe sees the encoder actually in use.
        CodecName = name;

        _frame = ffmpeg.av_frame_alloc();
        _frame->format = (int)_ctx->pix_fmt;
        _frame->width = _p.Width;
        _frame->height = _p.Height;
        // Plane buffers are 32-byte aligned, so linesize can exceed the visible width; ConvertHlg
        // therefore steps by linesize, not by width.
        FfmpegRuntime.Check(ffmpeg.av_frame_get_buffer(_frame, 32), "frame buffer");
        _pkt = ffmpeg.av_packet_alloc();
    }

    private void ApplyRateControl(string name, ref AVDictionary* opts)
    {
        fixed (AVDictionary** o = &opts)
        {
            switch (_p.RateControl)
            {
                case RateControlPlan.ConstantQuality cq:
                    // One CQ value is shared by NVENC, QSV and AMF. Media Foundation instead gets
                    // the quality as a percentage (0.75 gives 75), and libx264 or libx265 get crf
                    // one below the CQ value, so 0.75 gives 23.
                    var qc = QualityToCq(cq.Quality);
                    // NVENC runs in VBR mode with the cq value as its target and bit_rate cleared
                    // to 0.
                    if (name.Contains("nvenc")) { ffmpeg.av_dict_set(o, "rc", "vbr", 0); ffmpeg.av_dict_set_int(o, "cq", qc, 0); _ctx->bit_rate = 0; }
                    else if (name.Contains("qsv")) { ffmpeg.av_dict_set_int(o, "global_quality", qc, 0); ffmpeg.av_dict_set_int(o, "look_ahead", 0, 0); }
                    else if (name.Contains("amf")) { ffmpeg.av_dict_set(o, "rc", "qvbr", 0); ffmpeg.av_dict_set_int(o, "qvbr_quality_level", qc, 0); }
                    else if (name.EndsWith("_mf")) { ffmpeg.av_dict_set(o, "rate_control", "quality", 0); ffmpeg.av_dict_set_int(o, "quality", (int)Math.Round(cq.Quality * 100), 0); }
                    else if (name.StartsWith("libx", StringComparison.Ordinal)) ffmpeg.av_dict_set_int(o, "crf", qc - 1, 0);
                    break;
                case RateControlPlan.AverageBitrate ab:
                    // The average bitrate goes on the context for every encoder. A max rate and a
                    // buffer equal to it, one second's worth, are added for low latency and always
                    // for NVENC and AMF.
                    _ctx->bit_rate = ab.BitsPerSecond;
                    if (_p.LowLatency || name.Contains("nvenc") || name.Contains("amf"))
                    {
                        _ctx->rc_max_rate = ab.BitsPerSecond;
                        _ctx->rc_buffer_size = ab.BitsPerSecond;
                    }
                    // Low latency selects CBR on these hardware families; otherwise each family
                    // gets its own variable-rate mode. QSV and the libx encoders get no mode
                    // string here.
                    if (name.Contains("nvenc")) ffmpeg.av_dict_set(o, "rc", _p.LowLatency ? "cbr" : "vbr", 0);
                    else if (name.Contains("amf")) ffmpeg.av_dict_set(o, "rc", _p.LowLatency ? "cbr" : "vbr_peak", 0);
                    else if (name.EndsWith("_mf")) ffmpeg.av_dict_set(o, "rate_control", _p.LowLatency ? "cbr" : "pc_vbr", 0);
                    break;
            }
        }
    }

    /// <summary>
    /// The packet is valid only during the call, because Send unrefs it right after; a handler that
    /// keeps data must reference or copy it.
    /// </summary>
    public delegate void PacketHandler(AVPacket* packet);

    // Packed BGRA → the encoder's frame, then sent to the encoder.
    public void Encode(ReadOnlySpan<byte> bgra, long pts, PacketHandler onPacket)
    {
        // HDR P010 path: the BGRA rows go straight through the HLG converter into the frame
        // planes, bypassing libswscale.
        if (_hlg is not null)
        {
            FfmpegRuntime.Check(ffmpeg.av_frame_make_writable(_frame), "frame writable");
            fixed (byte* src = bgra)
            {
                ConvertHlg((nint)src);
            }
            SendFrame(pts, onPacket);
            return;
        }

        // BT.709 coefficients (BT.2020 for converted HDR frames), full-range BGRA in,
        // limited-range YUV out.
        _sws = ffmpeg.sws_getCachedContext(_sws, _p.Width, _p.Height, AVPixelFormat.AV_PIX_FMT_BGRA,
            _p.Width, _p.Height, _ctx->pix_fmt, 4 /* BICUBIC */, null, null, null);
        // The size and formats are fixed per instance, so after the first frame the cached context
        // is reused. A null result means libswscale could not build a converter for them.
        if (_sws == null) throw new FfmpegException("Could not create the colour converter.");
        var coefficients = ffmpeg.sws_getCoefficients(_p.Hdr && _p.HdrFramesConverted
            ? (int)AVColorSpace.AVCOL_SPC_BT2020_NCL : (int)AVColorSpace.AVCOL_SPC_BT709);
        int_array4 table = default;
        for (uint i = 0; i < 4; i++) table[i] = coefficients[i];
        // A source range of 1 marks full-range BGRA and a destination range of 0 marks limited
        // range. Brightness 0 and contrast and saturation of 1<<16 (1.0 in libswscale's 16.16
        // fixed point) leave the picture otherwise unchanged. The same coefficient table is used
        // for input and output.
        ffmpeg.sws_setColorspaceDetails(_sws, ref table, 1, ref table, 0, 0, 1 << 16, 1 << 16);

        // av_frame_make_writable gives the frame its own buffer if the encoder still references
        // the old one, so writing doesn't disturb a frame in flight.
        FfmpegRuntime.Check(ffmpeg.av_frame_make_writable(_frame), "frame writable");
        fixed (byte* src = bgra)
        {
            byte*[] srcData = { src, null, null, null };
            // The source stride is exactly Width*4, so input rows must be tightly packed.
            int[] srcStride = { _p.Width * 4, 0, 0, 0 };
            ffmpeg.sws_scale(_sws, srcData, srcStride, 0, _p.Height, _frame->data.ToArray(), _frame->linesize.ToArray());
        }

        SendFrame(pts, onPacket);
    }

    // Both the BT.709 and HLG paths hand a converted frame here, so pts monotonicity
    // and the send/receive drain live in one place.
    private void SendFrame(long pts, PacketHandler onPacket)
    {
        // A repeated pts of 3000 after 3000 becomes 3001, keeping timestamps strictly increasing.
        if (pts <= _lastPts) pts = _lastPts + 1;
        _lastPts = pts;
        _frame->pts = pts;
        Send(_frame, onPacket);
    }

    private unsafe void ConvertHlg(nint src)
    {
        int w = _p.Width, h = _p.Height, srcStride = w * 4;
        var y = (nint)_frame->data[0];
        var uv = (nint)_frame->data[1];
        // P010 stores each sample in 16 bits, so the byte linesizes are halved to get ushort
        // counts.
        int yStride = _frame->linesize[0] / 2;          // ushorts per line
        int uvStride = _frame->linesize[1] / 2;

        var hlg = _hlg!;
        // One task per pair of rows, because 4:2:0 has one interleaved UV row for every two luma
        // rows. Each pair writes disjoint rows, so the pairs can run in parallel.
        Parallel.For(0, h / 2, pair =>
        {
            var s = (byte*)src + pair * 2 * srcStride;
            var yy = (ushort*)y + pair * 2 * yStride;
            // The UV span holds w ushorts, with U and V interleaved for w/2 chroma samples.
            hlg.ConvertRowPair(
                new ReadOnlySpan<byte>(s, srcStride),
                new ReadOnlySpan<byte>(s + srcStride, srcStride),
                new Span<ushort>(yy, w),
                new Span<ushort>(yy + yStride, w),
                new Span<ushort>((ushort*)uv + pair * uvStride, w),
                w);
        });
    }

    // Ends the stream: sends a null frame and drains whatever the encoder still holds.
    public void Flush(PacketHandler onPacket) => Send(null, onPacket);

    private void Send(AVFrame* frame, PacketHandler onPacket)
    {
        var rc = ffmpeg.avcodec_send_frame(_ctx, frame);
        // EOF from sending is tolerated, so a Flush after the stream has already ended doesn't
        // throw.
        if (rc < 0 && rc != ffmpeg.AVERROR_EOF) FfmpegRuntime.Check(rc, "send frame");
        while (true)
        {
            rc = ffmpeg.avcodec_receive_packet(_ctx, _pkt);
            // EAGAIN means the encoder wants more input, and EOF means a flush has fully drained;
            // either one ends this drain.
            if (rc == -ffmpeg.EAGAIN || rc == ffmpeg.AVERROR_EOF) break;
            FfmpegRuntime.Check(rc, "receive packet");
            onPacket(_pkt);
            // Unreffing after each callback lets the single packet be reused for the next receive.
            ffmpeg.av_packet_unref(_pkt);
        }
    }

    public void Dispose()
    {
        // The field is cleared so that a second Dispose doesn't free the context again.
        if (_sws != null) { ffmpeg.sws_freeContext(_sws); _sws = null; }
        // av_frame_free, av_packet_free and avcodec_free_context accept null and reset the fields
        // to null, so this also cleans up an instance whose Init failed part way.
        fixed (AVFrame** f = &_frame) ffmpeg.av_frame_free(f);
        fixed (AVPacket** p = &_pkt) ffmpeg.av_packet_free(p);
        fixed (AVCodecContext** c = &_ctx) ffmpeg.avcodec_free_context(c);
    }
}
