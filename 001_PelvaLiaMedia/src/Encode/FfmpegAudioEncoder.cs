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

    /// <summary>Opens the format's encoder with a resampler from interleaved float at the same rate.</summary>
    public FfmpegAudioEncoder(AudioEncoderParams p)
    {
        _p = p;
        if (!FfmpegRuntime.EnsureLoaded())
            throw new FfmpegException("FFmpeg libraries are not available: " + FfmpegRuntime.Error);
        var codec = ffmpeg.avcodec_find_encoder_by_name(CodecName(p.Format));
        if (codec == null) throw new FfmpegException("Audio encoder not present: " + CodecName(p.Format));
        try
        {
            _ctx = ffmpeg.avcodec_alloc_context3(codec);
            // The codec's first supported sample format, or planar float when it lists none.
            _ctx->sample_fmt = codec->sample_fmts != null ? codec->sample_fmts[0] : AVSampleFormat.AV_SAMPLE_FMT_FLTP;
            _ctx->sample_rate = p.SampleRate;
            ffmpeg.av_channel_layout_default(&_ctx->ch_layout, p.Channels);
            _ctx->bit_rate = p.BitRate;
            _ctx->time_base = new AVRational { num = 1, den = p.SampleRate };
            if (p.GlobalHeader) _ctx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            FfmpegRuntime.Check(ffmpeg.avcodec_open2(_ctx, codec, null), "open audio encoder");
            // PCM codecs take any frame size; they get 1024-sample frames like AAC.
            _frameSize = _ctx->frame_size > 0 ? _ctx->frame_size : 1024;

            _frame = ffmpeg.av_frame_alloc();
            _frame->format = (int)_ctx->sample_fmt;
            _frame->sample_rate = p.SampleRate;
            _frame->nb_samples = _frameSize;
            FfmpegRuntime.Check(ffmpeg.av_channel_layout_copy(&_frame->ch_layout, &_ctx->ch_layout), "audio layout");
            FfmpegRuntime.Check(ffmpeg.av_frame_get_buffer(_frame, 0), "audio frame buffer");
            _pkt = ffmpeg.av_packet_alloc();

            AVChannelLayout input;
            ffmpeg.av_channel_layout_default(&input, p.Channels);
            SwrContext* swr = null;
            FfmpegRuntime.Check(ffmpeg.swr_alloc_set_opts2(&swr, &_ctx->ch_layout, _ctx->sample_fmt, p.SampleRate,
                &input, AVSampleFormat.AV_SAMPLE_FMT_FLT, p.SampleRate, 0, null), "audio resampler");
            _swr = swr;
            FfmpegRuntime.Check(ffmpeg.swr_init(_swr), "audio resampler init");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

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
        SeparateAudioFormat.Wav => "pcm_s24le",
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
