using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using PelvaLia.Core.Settings;

namespace PelvaLia.Media.Encode;

/// <summary>
/// Separate-track audio encoder (AAC / Apple Lossless / raw 24-bit PCM) for the multi-track
/// recording mode. Resamples the capture's float stream to the codec's preferred format and
/// frames it to the codec's frame size; the caller muxes the packets into its own container.
/// </summary>
public sealed unsafe class FfmpegAudioEncoder : IDisposable
{
    private AVCodecContext* _ctx;
    private SwrContext* _swr;
    private AVFrame* _frame;
    private AVFrame* _in;
    private AVPacket* _pkt;
    private readonly AudioEncoderParams _p;
    private readonly List<float> _fifo = [];
    private long _nextPts;
    private bool _ptsSet;
    private int _frameSize;

    public AudioEncoderParams Params => _p;
    public AVCodecContext* Context => _ctx;
    public int FrameSize => _frameSize;

    public static bool Supports(SeparateAudioFormat f)
    {
        if (!FfmpegRuntime.EnsureLoaded()) return false;
        return ffmpeg.avcodec_find_encoder_by_name(CodecName(f)) != null;
    }

    public static string CodecName(SeparateAudioFormat f) => f switch
    {
        SeparateAudioFormat.AppleLossless => "alac",
        SeparateAudioFormat.LinearPcm => "pcm_s24le",
        _ => "aac",
    };

    /// <summary>Encode interleaved float frames; the first call's buffer pts is the start time.</summary>
    public void Write(ReadOnlySpan<float> interleaved, long startSample, FfmpegVideoEncoder.PacketHandler onPacket)
    {
        // Only the first call sets the timestamp origin; later startSample values are ignored and
        // pts just advances by the frames encoded.
        if (!_ptsSet) { _nextPts = startSample; _ptsSet = true; }

        foreach (var s in interleaved) _fifo.Add(s);

        // The fifo holds interleaved floats, so one codec frame is frame size times channels, e.g.
        // 1024 × 2 = 2048 floats.
        int chunkSamples = _frameSize * _p.Channels;
        int perFrame = _frameSize;
        while (_fifo.Count >= chunkSamples)
        {
            // Anything short of a full frame stays in the fifo until the next Write or Flush.
            EncodeChunk([.. _fifo.GetRange(0, chunkSamples)], perFrame, onPacket);
            _fifo.RemoveRange(0, chunkSamples);
        }
    }

    /// <summary>Flush the resampler + encoder. Call once at the end.</summary>
    public void Flush(FfmpegVideoEncoder.PacketHandler onPacket)
    {
        // Integer division drops a trailing incomplete set of channel samples; the last frame may
        // be shorter than the frame size.
        int frames = _fifo.Count / _p.Channels;
        if (frames > 0)
        {
            EncodeChunk([.. _fifo], frames, onPacket);
            _fifo.Clear();
        }
        // A null frame puts the encoder into draining mode, so no Write may follow.
        Send(null, onPacket);
    }

    private void EncodeChunk(float[] samples, int frames, FfmpegVideoEncoder.PacketHandler onPacket)
    {
        // The encoder may still reference the previous frame's buffers, so they must be made
        // writable before being overwritten.
        FfmpegRuntime.Check(ffmpeg.av_frame_make_writable(_frame), "audio writable");
        _frame->nb_samples = frames;

        // Convert the interleaved float samples to the codec's planar format via the resampler.
        fixed (float* src = samples)
        {
            byte* srcPtr = (byte*)src;

            // avcodec/swresample planar layout: for interleaved formats data[0] holds the frame.
            // For planar codec formats (fltp), convert into the frame's planes.
            var outPlanes = stackalloc byte*[8];
            // All eight plane pointers are passed so planar formats get one plane per channel.
            for (uint i = 0; i < 8; i++) outPlanes[i] = _frame->data[i];

            var converted = ffmpeg.swr_convert(_swr, outPlanes, frames, &srcPtr, frames);
            FfmpegRuntime.Check(converted, "resample");
            // The frame carries only what the resampler actually produced.
            _frame->nb_samples = converted;
        }

        _frame->pts = _nextPts;
        _nextPts += frames;
        Send(_frame, onPacket);
    }

    private void Send(AVFrame* frame, FfmpegVideoEncoder.PacketHandler onPacket)
    {
        var rc = ffmpeg.avcodec_send_frame(_ctx, frame);
        // EOF on send is tolerated so a repeated drain does not throw.
        if (rc < 0 && rc != ffmpeg.AVERROR_EOF)
            FfmpegRuntime.Check(rc, "send audio");

        while (true)
        {
            rc = ffmpeg.avcodec_receive_packet(_ctx, _pkt);
            // EAGAIN means the encoder needs more input; EOF means draining is done.
            if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN) || rc == ffmpeg.AVERROR_EOF) break;
            FfmpegRuntime.Check(rc, "receive audio");
            onPacket(_pkt);
            // The packet is unreferenced right after the handler returns, so the handler must copy
            // any data it keeps.
            ffmpeg.av_packet_unref(_pkt);
        }
    }

    public void Dispose()
    {
        // These free calls null the fields, so a repeated Dispose passes null pointers.
        fixed (SwrContext** s = &_swr) ffmpeg.swr_free(s);
        fixed (AVFrame** f = &_frame) ffmpeg.av_frame_free(f);
        fixed (AVPacket** p = &_pkt) ffmpeg.av_packet_free(p);
        fixed (AVCodecContext** c = &_ctx) ffmpeg.avcodec_free_context(c);
    }
}
