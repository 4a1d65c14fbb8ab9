/*
 * Repairs a recording by opening it with FFmpeg, creating one output stream for each input audio
 * or video stream, and copying packets across until reading fails. A map from input stream index
 * to output stream index drives both the stream setup and the packet loop. Every failure path
 * returns false, and the finally frees whichever format contexts were created.
 */
using FFmpeg.AutoGen;
using PelvaLia.Media.Encode;
using static FFmpeg.AutoGen.ffmpeg;

namespace PelvaLia.Media.Recording;

/// <summary>
/// Stream-copies every audio and video packet FFmpeg can still read from a damaged recording into
/// a new file (container from the output's extension), so an unfinished MP4 or MOV becomes playable.
/// </summary>
public sealed unsafe partial class FfmpegRemuxer
{
    public bool Remux(string input, string output)
    {
        if (!FfmpegRuntime.EnsureLoaded()) return false;
        AVFormatContext* inCtx = null, outCtx = null;
        var map = new List<int>();
        try
        {
            if (avformat_open_input(&inCtx, input, null, null) < 0) return false;
            if (avformat_find_stream_info(inCtx, null) < 0) return false;
            if (avformat_alloc_output_context2(&outCtx, null, null, output) < 0 || outCtx == null) return false;
            for (int i = 0; i < inCtx->nb_streams; i++)
            {
                var par = inCtx->streams[i]->codecpar;
                if (par->codec_type != AVMediaType.AVMEDIA_TYPE_VIDEO && par->codec_type != AVMediaType.AVMEDIA_TYPE_AUDIO)
                {
                    // Other stream types keep a −1 slot so that the list stays indexed by input
                    // stream number.
                    map.Add(-1);
                    continue;
                }
                var stream = avformat_new_stream(outCtx, null);
                if (avcodec_parameters_copy(stream->codecpar, par) < 0) return false;
                // A zero tag lets the output muxer choose its own codec tag instead of inheriting
                // the input container's tag.
                stream->codecpar->codec_tag = 0;
                stream->time_base = inCtx->streams[i]->time_base;
                map.Add(stream->index);
            }
            if (map.TrueForAll(m => m < 0)) return false;
            if ((outCtx->oformat->flags & AVFMT_NOFILE) == 0 && avio_open(&outCtx->pb, output, AVIO_FLAG_WRITE) < 0)
                return false;
            if (avformat_write_header(outCtx, null) < 0) return false;
            var pkt = av_packet_alloc();
            try
            {
                // Reading stops at the first error: past the damage there is nothing to keep.
                while (av_read_frame(inCtx, pkt) >= 0)
                {
                    int target = pkt->stream_index < map.Count ? map[pkt->stream_index] : -1;
                    if (target >= 0)
                    {
                        // Timestamps are rescaled into the output stream's time base as it stands
                        // after the header is written, since the muxer may have changed it.
                        av_packet_rescale_ts(pkt, inCtx->streams[pkt->stream_index]->time_base, outCtx->streams[target]->time_base);
                        pkt->stream_index = target;
                        // The input byte position has no meaning in the new file, so it is
                        // cleared.
                        pkt->pos = -1;
                        // A failed write ends the copy but still falls through to the trailer, so
                        // everything written so far is finalized.
                        if (av_interleaved_write_frame(outCtx, pkt) < 0) { av_packet_unref(pkt); break; }
                    }
                    av_packet_unref(pkt);
                }
            }
            finally { av_packet_free(&pkt); }
            // Success means the trailer was written; a copy cut short by a read error still counts
            // as success.
            return av_write_trailer(outCtx) >= 0;
        }
        finally
        {
            if (outCtx != null)
            {
                if (outCtx->pb != null && (outCtx->oformat->flags & AVFMT_NOFILE) == 0) avio_closep(&outCtx->pb);
                avformat_free_context(outCtx);
            }
            if (inCtx != null) avformat_close_input(&inCtx);
        }
    }
}
