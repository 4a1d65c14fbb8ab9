/*
 * Publishes an encoded stream over SRT. The constructor builds an MPEG-TS output with one H.264
 * stream and one AAC stream, connects, writes the header, and then starts a worker that drains the
 * work queue and writes each item as a packet. Timestamps in seconds become stream ticks through
 * per-stream timing that holds the time base the muxer settled on. After the first write failure,
 * later items are drained without being written. DisposeAsync ends the queue, waits for the
 * worker, then closes.
 */
using System.Collections.Concurrent;
using FFmpeg.AutoGen;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Streaming;
using PelvaLia.Media.Encode;
using static FFmpeg.AutoGen.ffmpeg;

namespace PelvaLia.Media.Rtmp;

/// <summary>
/// The muxing half of the SRT publisher: an MPEG-TS mux over FFmpeg's srt:// output carrying the
/// encoder's H.264 and raw AAC. Packets are written on one worker thread; the first write error
/// marks the connection lost.
/// </summary>
public sealed unsafe partial class FfmpegSrtPublisher
{
    private StreamTiming _videoTiming, _audioTiming;
    private int _videoIndex, _audioIndex;
    private bool _headerWritten;
    /// <summary>
    /// Set to 1 by the first DisposeAsync, so later calls return at once.
    /// </summary>
    private int _disposed;

    /// <summary>Opens the connection and writes the stream header; throws when the destination
    /// cannot be reached.</summary>
    public FfmpegSrtPublisher(string url, StreamEncoderConfig encoder, ILog? log = null)
    {
        _log = log ?? NullLog.Instance;
        if (!FfmpegRuntime.EnsureLoaded())
            throw new InvalidOperationException("FFmpeg libraries are not available: " + FfmpegRuntime.Error);
        if (!HasOutputProtocol("srt"))
            throw new InvalidOperationException("This FFmpeg build has no SRT output.");
        AVFormatContext* ctx = null;
        // Check throws on a negative result, so a failed allocation ends the constructor before
        // any stream exists.
        FfmpegRuntime.Check(avformat_alloc_output_context2(&ctx, null, "mpegts", url), "SRT output");
        _ctx = ctx;
        try
        {
            var video = avformat_new_stream(_ctx, null);
            video->codecpar->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            video->codecpar->codec_id = AVCodecID.AV_CODEC_ID_H264;
            video->codecpar->width = encoder.Width;
            video->codecpar->height = encoder.Height;
            // 90 kHz is the requested video clock; the value actually used is read back after the
            // header.
            video->time_base = new AVRational { num = 1, den = 90_000 };
            _videoIndex = video->index;

            var audio = avformat_new_stream(_ctx, null);
            audio->codecpar->codec_type = AVMediaType.AVMEDIA_TYPE_AUDIO;
            audio->codecpar->codec_id = AVCodecID.AV_CODEC_ID_AAC;
            audio->codecpar->sample_rate = encoder.SampleRate;
            av_channel_layout_default(&audio->codecpar->ch_layout, encoder.Channels);
            // AAC-LC AudioSpecificConfig, so the muxer can frame the raw access units as ADTS.
            var config = PelvaLia.Core.Streaming.FlvTags.AudioSpecificConfig(encoder.SampleRate, encoder.Channels);
            // av_mallocz zeroes the allocation, including the padding FFmpeg expects after
            // extradata.
            audio->codecpar->extradata = (byte*)av_mallocz((ulong)(config.Length + AV_INPUT_BUFFER_PADDING_SIZE));
            for (int i = 0; i < config.Length; i++) audio->codecpar->extradata[i] = config[i];
            audio->codecpar->extradata_size = config.Length;
            audio->time_base = new AVRational { num = 1, den = encoder.SampleRate };
            _audioIndex = audio->index;

            // On any failure from here on, the catch frees the context. Close writes no trailer
            // unless the header has been written.
            FfmpegRuntime.Check(avio_open(&_ctx->pb, url, AVIO_FLAG_WRITE), "SRT connect");
            FfmpegRuntime.Check(avformat_write_header(_ctx, null), "SRT header");
            _headerWritten = true;
            // The muxer may change the time bases while writing the header.
            _videoTiming.TimeBase = _ctx->streams[_videoIndex]->time_base;
            _audioTiming.TimeBase = _ctx->streams[_audioIndex]->time_base;
        }
        catch
        {
            Close();
            throw;
        }
        // The worker starts only after the header has been written, so Run always writes to a
        // fully set-up context.
        _thread = new Thread(Run) { IsBackground = true, Name = "SRT publisher" };
        _thread.Start();
        _log.Info("Streaming", "SRT connected.");
    }

    private void Run()
    {
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            // After a loss, items are still taken off the queue and discarded, so the queue keeps
            // emptying.
            if (Volatile.Read(ref _lost) != 0) continue;
            try
            {
                switch (work)
                {
                    case VideoWork v:
                        // The first item of either kind sets the shared base once: a video DTS or
                        // an audio PTS, whichever comes first.
                        _base ??= v.V.DtsSeconds;
                        Write(v.V.AnnexB, _videoIndex, ToStreamTicks(v.V.PtsSeconds, ref _videoTiming),
                            ToStreamTicks(v.V.DtsSeconds, ref _videoTiming), v.V.Keyframe);
                        break;
                    case AudioWork a:
                        _base ??= a.A.PtsSeconds;
                        var t = ToStreamTicks(a.A.PtsSeconds, ref _audioTiming);
                        // Audio packets carry one timestamp for both PTS and DTS and are all
                        // flagged as key.
                        Write(a.A.RawAac, _audioIndex, t, t, true);
                        break;
                }
            }
            catch (Exception e) when (e is FfmpegException or InvalidOperationException)
            {
                // The exchange lets exactly one failure log and raise ConnectionLost.
                if (Interlocked.Exchange(ref _lost, 1) == 0)
                {
                    _log.Warn("Streaming", "SRT connection lost: " + e.Message);
                    ConnectionLost?.Invoke(e.Message);
                }
            }
        }
    }

    private void Write(byte[] data, int stream, long pts, long dts, bool key)
    {
        var pkt = av_packet_alloc();
        try
        {
            FfmpegRuntime.Check(av_new_packet(pkt, data.Length), "SRT packet");
            // av_new_packet allocates the payload plus padding, and the bytes are copied in one at
            // a time.
            for (int i = 0; i < data.Length; i++) pkt->data[i] = data[i];
            pkt->stream_index = stream;
            pkt->pts = pts;
            // DTS is clamped so that it never exceeds PTS. For example, PTS 3000 with DTS 3003 is
            // written as 3000 for both.
            pkt->dts = Math.Min(dts, pts);
            if (key) pkt->flags |= AV_PKT_FLAG_KEY;
            FfmpegRuntime.Check(av_interleaved_write_frame(_ctx, pkt), "SRT send");
            // The byte count is updated atomically, and only after a successful send.
            Interlocked.Add(ref _bytes, data.Length);
        }
        finally { av_packet_free(&pkt); }
    }

    private void Close()
    {
        if (_ctx == null) return;
        // The trailer is written only when the header succeeded and the connection is not marked
        // lost.
        if (_headerWritten && Volatile.Read(ref _lost) == 0) av_write_trailer(_ctx);
        if (_ctx->pb != null) avio_closep(&_ctx->pb);
        avformat_free_context(_ctx);
    }

    /// <summary>Lets the queued packets go out, then writes the trailer and closes the connection.</summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return ValueTask.CompletedTask;
        // CompleteAdding lets Run finish the queued items and leave its loop. Close waits for the
        // join, so the context is never freed while a write is in progress.
        _queue.CompleteAdding();
        // The join and close run on the thread pool, so the caller awaits them instead of
        // blocking.
        return new ValueTask(Task.Run(() =>
        {
            _thread.Join();
            Close();
            _queue.Dispose();
        }));
    }
}
