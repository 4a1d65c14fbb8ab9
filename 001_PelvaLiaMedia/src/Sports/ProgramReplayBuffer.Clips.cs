using FFmpeg.AutoGen;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;
using PelvaLia.Media.Encode;
using static FFmpeg.AutoGen.ffmpeg;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Clip writing for the replay buffer: the stored H.264 packets of one feed are stream-copied
/// into an MP4 from the keyframe at or before the span's start to its end. When crowd audio is
/// configured the clip is written from a snapshot taken under the lock, with the crowd mix
/// encoded to AAC beside the copied video.
/// </summary>
public sealed partial class ProgramReplayBuffer
{
    /// <summary>A written clip: where its video starts on the buffer's timeline, in seconds.</summary>
    private sealed record ReplayClipMux(double VideoStart);

    /// <summary>
    /// Writes the feed's packets for the span as a video-only clip. Null when crowd audio belongs
    /// in the clip (the snapshot path writes it), or when the span holds no keyframe to start from.
    /// </summary>
    private ReplayClipMux? MuxSingle(Guid feedId, IReadOnlyList<ReplayRingEntry<Packet>> entries,
        Func<Packet, byte[]> data, Func<Packet, double> time, ReplaySpan span, string path, CancellationToken ct)
    {
        if (_core.Config.CrowdAudioKeys.Count > 0) return null;
        if (StreamFor(feedId, entries, span) is not { } stream) return null;
        WriteMp4(stream, null, 0, span, path, ct);
        return new ReplayClipMux(stream.VideoStart);
    }

    /// <summary>Copies out every feed's packets for the span, and the crowd mix.</summary>
    private Snapshot? Snapshot(ReplaySpan span)
    {
        var streams = new List<SnapshotStream>();
        List<Guid> ids;
        lock (_gate) ids = _feeds.Keys.ToList();
        foreach (var id in ids)
            if (StreamFor(id, _core.Frames(id, double.NegativeInfinity, double.PositiveInfinity), span) is { } stream)
                streams.Add(stream);
        if (streams.Count == 0) return null;
        return new Snapshot(streams, _core.CrowdAudio(span.Start, span.End), (int)CrowdAudioChannel.SampleRate);
    }

    /// <summary>Writes the clip with its crowd audio; returns where its video starts.</summary>
    private double? Transcode(SnapshotStream video, float[] audioMono, int audioSampleRate, string path, CancellationToken ct)
    {
        WriteMp4(video, audioMono, audioSampleRate, new ReplaySpan(video.VideoStart, double.PositiveInfinity), path, ct);
        return video.VideoStart;
    }

    /// <summary>
    /// The packets from the last keyframe at or before the span's start (or the first keyframe
    /// inside the span) up to its end; null without a keyframe or without the feed's parameters.
    /// </summary>
    private unsafe SnapshotStream? StreamFor(Guid feedId, IReadOnlyList<ReplayRingEntry<Packet>> entries, ReplaySpan span)
    {
        int first = -1;
        for (int i = 0; i < entries.Count; i++)
        {
            if (!entries[i].IsKeyframe) continue;
            if (entries[i].Time <= span.Start) first = i;
            else if (first < 0 && entries[i].Time < span.End) { first = i; break; }
            else break;
        }
        if (first < 0) return null;
        var packets = entries.Skip(first).TakeWhile(e => e.Time <= span.End).Select(e => e.Payload).ToList();
        if (packets.Count == 0) return null;
        Feed? feed;
        lock (_gate) _feeds.TryGetValue(feedId, out feed);
        if (feed is null) return null;
        lock (feed.Gate)
        {
            if (feed.Params == null) return null;
            var extradata = new byte[feed.Params->extradata_size];
            for (int i = 0; i < extradata.Length; i++) extradata[i] = feed.Params->extradata[i];
            return new SnapshotStream(feedId, packets, entries[first].Time, feed.Width, feed.Height, extradata);
        }
    }

    /// <summary>Muxes the H.264 packets (and, when given, the mono audio encoded to AAC, placed
    /// from the span's start) into an MP4.</summary>
    private static unsafe void WriteMp4(SnapshotStream video, float[]? audio, int audioRate, ReplaySpan span, string path,
        CancellationToken ct)
    {
        if (!FfmpegRuntime.EnsureLoaded())
            throw new FfmpegException("FFmpeg libraries are not available: " + FfmpegRuntime.Error);
        AVFormatContext* fmt = null;
        FfmpegAudioEncoder? encoder = null;
        AVPacket* pkt = null;
        try
        {
            FfmpegRuntime.Check(avformat_alloc_output_context2(&fmt, null, "mp4", path), "replay clip");
            var vs = avformat_new_stream(fmt, null);
            vs->codecpar->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            vs->codecpar->codec_id = AVCodecID.AV_CODEC_ID_H264;
            vs->codecpar->width = video.Width;
            vs->codecpar->height = video.Height;
            if (video.Extradata.Length > 0)
            {
                vs->codecpar->extradata = (byte*)av_mallocz((ulong)(video.Extradata.Length + AV_INPUT_BUFFER_PADDING_SIZE));
                for (int i = 0; i < video.Extradata.Length; i++) vs->codecpar->extradata[i] = video.Extradata[i];
                vs->codecpar->extradata_size = video.Extradata.Length;
            }
            var videoBase = new AVRational { num = 1, den = 90_000 };
            vs->time_base = videoBase;
            AVStream* audioStream = null;
            if (audio is { Length: > 0 } && audioRate > 0)
            {
                encoder = new FfmpegAudioEncoder(new AudioEncoderParams(SeparateAudioFormat.Aac, audioRate, 1, 128_000, GlobalHeader: true));
                audioStream = avformat_new_stream(fmt, null);
                FfmpegRuntime.Check(avcodec_parameters_from_context(audioStream->codecpar, encoder.Context), "replay audio");
                audioStream->time_base = new AVRational { num = 1, den = audioRate };
            }
            FfmpegRuntime.Check(avio_open(&fmt->pb, path, AVIO_FLAG_WRITE), "replay clip file");
            FfmpegRuntime.Check(avformat_write_header(fmt, null), "replay clip header");

            pkt = av_packet_alloc();
            long basePts = video.Packets[0].Pts;
            foreach (var p in video.Packets)
            {
                ct.ThrowIfCancellationRequested();
                FfmpegRuntime.Check(av_new_packet(pkt, p.Data.Length), "replay packet");
                for (int i = 0; i < p.Data.Length; i++) pkt->data[i] = p.Data[i];
                pkt->pts = pkt->dts = p.Pts - basePts;
                // Each stored keyframe opens with its parameter sets; the first packet always is one.
                if (ReferenceEquals(p, video.Packets[0])) pkt->flags |= AV_PKT_FLAG_KEY;
                av_packet_rescale_ts(pkt, videoBase, fmt->streams[vs->index]->time_base);
                pkt->stream_index = vs->index;
                FfmpegRuntime.Check(av_interleaved_write_frame(fmt, pkt), "replay write");
            }
            if (encoder is not null && audioStream != null)
            {
                var audioBase = new AVRational { num = 1, den = audioRate };
                var index = audioStream->index;
                var target = fmt->streams[index]->time_base;
                var muxer = fmt;
                FfmpegVideoEncoder.PacketHandler write = packet =>
                {
                    av_packet_rescale_ts(packet, audioBase, target);
                    packet->stream_index = index;
                    FfmpegRuntime.Check(av_interleaved_write_frame(muxer, packet), "replay audio write");
                };
                // The crowd mix starts at the span's start, which is at or after the video's first keyframe.
                long offset = (long)Math.Round(Math.Max(0, span.Start - video.VideoStart) * audioRate);
                encoder.Write(audio, offset, write);
                encoder.Flush(write);
            }
            FfmpegRuntime.Check(av_write_trailer(fmt), "replay clip trailer");
        }
        finally
        {
            if (pkt != null) av_packet_free(&pkt);
            encoder?.Dispose();
            if (fmt != null)
            {
                if (fmt->pb != null) avio_closep(&fmt->pb);
                avformat_free_context(fmt);
            }
        }
    }
}

/// <summary>One replay feed's packets for a clip, with what the muxer needs to describe the stream.</summary>
internal sealed record SnapshotStream(Guid Id, IReadOnlyList<ProgramReplayBuffer.Packet> Packets, double VideoStart,
    int Width, int Height, byte[] Extradata);

/// <summary>Every replay feed's packets for a span, and the crowd mix (mono) over that span.</summary>
internal sealed record Snapshot(IReadOnlyList<SnapshotStream> Streams, float[] AudioMono, int AudioSampleRate);
