using FFmpeg.AutoGen;
using PelvaLia.Core.Recording;
using PelvaLia.Media.Encode;
using static FFmpeg.AutoGen.ffmpeg;

namespace PelvaLia.Media.Recording;

public sealed unsafe partial class FfmpegFileWriter
{
    /// <summary>
    /// Creates the muxer for the spec's path, opens the video encoder (when the spec has a picture)
    /// and the audio encoder (when it has audio), and writes the header. MP4 and MOV files are
    /// fragmented every FragmentSeconds, so a file cut off by a crash keeps what was written.
    /// </summary>
    void Open()
    {
        var muxer = MuxerFor(_spec.Path);
        AVFormatContext* fmt = null;
        FfmpegRuntime.Check(avformat_alloc_output_context2(&fmt, null, muxer, _spec.Path), "output " + muxer);
        _fmt = fmt;
        bool globalHeader = (_fmt->oformat->flags & AVFMT_GLOBALHEADER) != 0;
        if (_spec.Role != WriterRole.SeparateAudio && _spec.Width > 0 && _spec.Height > 0 && _spec.Plan is { } plan)
        {
            _video = FfmpegVideoEncoder.Open(new VideoEncoderParams(plan.Codec, _spec.Width, _spec.Height,
                Math.Max(1, _spec.FrameRate), plan.RateControl, plan.KeyframeIntervalFrames, _spec.Hdr,
                plan.H264HighProfile, globalHeader));
            var stream = avformat_new_stream(_fmt, null);
            FfmpegRuntime.Check(avcodec_parameters_from_context(stream->codecpar, _video.Context), "video parameters");
            stream->time_base = _video.TimeBase;
            _videoStream = stream->index;
        }
        if (_spec.Audio is { } audio)
        {
            _audio = new FfmpegAudioEncoder(new AudioEncoderParams(audio.Format, audio.SampleRate, audio.Channels,
                audio.BitRate, globalHeader));
            var stream = avformat_new_stream(_fmt, null);
            FfmpegRuntime.Check(avcodec_parameters_from_context(stream->codecpar, _audio.Context), "audio parameters");
            stream->time_base = new AVRational { num = 1, den = audio.SampleRate };
            _audioStream = stream->index;
        }
        if ((_fmt->oformat->flags & AVFMT_NOFILE) == 0)
            FfmpegRuntime.Check(avio_open(&_fmt->pb, _spec.Path, AVIO_FLAG_WRITE), "open " + System.IO.Path.GetFileName(_spec.Path));
        AVDictionary* options = null;
        try
        {
            if (_spec.FragmentSeconds > 0 && muxer is "mp4" or "mov")
            {
                av_dict_set(&options, "movflags", "frag_keyframe+empty_moov+default_base_moof", 0);
                av_dict_set_int(&options, "frag_duration", (long)(_spec.FragmentSeconds * 1_000_000), 0);
            }
            FfmpegRuntime.Check(avformat_write_header(_fmt, &options), "write header");
        }
        finally { av_dict_free(&options); }
        _status = WriterStatus.Healthy;
    }

    /// <summary>Rescales an encoder packet from its time base to the stream's and muxes it.</summary>
    void WritePacket(AVPacket* pkt, int stream, AVRational from)
    {
        av_packet_rescale_ts(pkt, from, _fmt->streams[stream]->time_base);
        pkt->stream_index = stream;
        FfmpegRuntime.Check(av_interleaved_write_frame(_fmt, pkt), "write packet");
    }

    /// <summary>Releases the encoders and the muxer; safe to repeat.</summary>
    void Cleanup()
    {
        _video?.Dispose();
        _video = null;
        _audio?.Dispose();
        _audio = null;
        if (_fmt != null)
        {
            if (_fmt->pb != null && (_fmt->oformat->flags & AVFMT_NOFILE) == 0) avio_closep(&_fmt->pb);
            avformat_free_context(_fmt);
            _fmt = null;
        }
    }
}
