/*
 * Queues raw video frames and audio buffers from caller threads and encodes them on one background
 * thread into H.264 and AAC packets for the sink. PushVideo and PushAudio only enqueue; Run takes
 * work in push order, and both kinds share one queue. A bitrate request is written to a shared
 * field and applied before the next video frame by reopening the video encoder. Dispose stops
 * intake and completes the queue; the encoders are then released once, either by Dispose or by the
 * thread when it ends.
 */
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Streaming;
using PelvaLia.Media.Encode;
using System.Collections.Concurrent;

namespace PelvaLia.Media.Rtmp;

public sealed class FfmpegStreamEncoder : IStreamEncoderSession
{
    private readonly StreamEncoderConfig _cfg;
    private readonly IEncodedPacketSink _sink;
    private readonly BlockingCollection<Work> _queue = new();
    private readonly Thread _thread;
    /// <summary>
    /// Upper bound on video frames pushed but not yet finished by the encoder thread, tracked by
    /// _videoQueued.
    /// </summary>
    private readonly int _maxVideoQueue;
    private FfmpegVideoEncoder _video;
    private FfmpegAudioEncoder _audio;
    private int _bitrate;
    /// <summary>
    /// Written by SetVideoBitrate on any thread and read only by the encoder thread; 0 means
    /// nothing was requested.
    /// </summary>
    private int _pendingBitrate;
    private int _videoQueued;
    /// <summary>
    /// Host time of the first audio buffer; audio packet times are offsets from it.
    /// </summary>
    private double? _audioBase;
    /// <summary>
    /// Count of per-channel samples written so far, passed as the next audio pts in sample units.
    /// </summary>
    private long _audioSamples;
    private volatile bool _stopped;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange so the encoders are disposed once.
    /// </summary>
    private int _encodersReleased;

    public FfmpegStreamEncoder(StreamEncoderConfig cfg, IEncodedPacketSink sink, int maxVideoQueue = 4)
    {
        _cfg = cfg;
        _sink = sink;
        // A depth of 0 or less becomes 1.
        _maxVideoQueue = Math.Max(1, maxVideoQueue);
        _bitrate = cfg.VideoBitrate;
        _video = OpenVideo(cfg.VideoBitrate);
        _audio = new FfmpegAudioEncoder(new AudioEncoderParams(
            SeparateAudioFormat.Aac, cfg.SampleRate, cfg.Channels, cfg.AudioBitrate, GlobalHeader: false));
        _thread = new Thread(Run) { IsBackground = true, Name = "Stream encoder" };
        _thread.Start();
    }
    public string VideoEncoderName { get => _video.CodecName; }

    private FfmpegVideoEncoder OpenVideo(int bitrate) =>
        // GOP follows the configured keyframe interval; bitrate is set by the controller.
        FfmpegVideoEncoder.Open(new VideoEncoderParams(
            VideoCodec.H264, _cfg.Width, _cfg.Height, _cfg.Fps,
            new RateControlPlan.AverageBitrate(bitrate), (int)Math.Round(_cfg.KeyframeIntervalSeconds * _cfg.Fps),
            false, true, false, true, 3, 90000, false), null);

    public bool PushVideo(IVideoFrameHandle frame, double hostTime)
    {
        // Frames whose size differs from the configured size are refused. The counter is raised
        // first and rolled back when over the limit: with a depth of 4, a fifth pending frame
        // makes it 5, so it drops back and the frame is refused.
        if (!_stopped && frame is IMediaFrame media && frame.Width == _cfg.Width && frame.Height == _cfg.Height)
            if (Interlocked.Increment(ref _videoQueued) <= _maxVideoQueue)
            {
                _queue.Add(new VideoWork(media.Retain(), hostTime));
                return true;
            }
            else { Interlocked.Decrement(ref _videoQueued); return false; }
        return false;
    }

    public void PushAudio(AudioBuffer buffer)
    {
        if (_stopped) return;
        // Only the first buffer sets the base.
        _audioBase ??= buffer.HostTime;
        // The samples are copied into the work item.
        _queue.Add(new AudioWork(buffer.Samples.ToArray(), buffer.Channels));
    }

    /// <summary>
    /// Only records the request, clamped to at least 1; the encoder thread applies it.
    /// </summary>
    public void SetVideoBitrate(int bitsPerSecond) =>
        Volatile.Write(ref _pendingBitrate, Math.Max(1, bitsPerSecond));

    private unsafe void Run()
    {
        try
        {
            // The loop ends once adding is completed and the queue is empty.
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                // The finally disposes the frame and frees its queue slot even when encoding
                // throws.
                if (work is VideoWork vid)
                    try
                    {
                        ApplyPendingBitrate();
                        // Host seconds become 90 kHz ticks: 2.5 s gives 225000.
                        long pts = (long)Math.Round(vid.HostTime * 90000);
                        _video.Encode(vid.Frame.ReadBgra().Span, pts, OnVideoPacket);
                    }
                    finally { vid.Frame.Dispose(); Interlocked.Decrement(ref _videoQueued); }
                else if (work is AudioWork aud)
                {
                    _audio.Write(aud.Samples, _audioSamples, OnAudioPacket);
                    // Counts frames, not floats: 2048 interleaved samples over 2 channels adds
                    // 1024.
                    _audioSamples += aud.Samples.Length / Math.Max(1, aud.Channels);
                }
            }
        }
        catch (Exception) { _stopped = true; }
        finally
        {
            while (_queue.TryTake(out var w)) if (w is VideoWork v) v.Frame.Dispose();
            // After an exception, adding is not yet completed, so a later Dispose joins this ended
            // thread and releases the encoders.
            if (_queue.IsAddingCompleted) ReleaseEncoders();
        }
    }

    private void ReleaseEncoders()
    {
        // Whichever of Dispose and the thread gets here first does the disposal.
        if (Interlocked.Exchange(ref _encodersReleased, 1) != 0) return;
        _video.Dispose();
        _audio.Dispose();
    }

    // Runs only on the encoder thread, before each video frame; the old
    // encoder is drained before the new one takes over.
    private unsafe void ApplyPendingBitrate()
    {
        int want = Volatile.Read(ref _pendingBitrate);
        // Nothing requested, or the same rate, means no reopen.
        if (want == 0 || want == _bitrate) return;
        var old = _video;
        // _video still points at the old encoder during the flush, so its packets use the old time
        // base.
        var fresh = OpenVideo(want);
        old.Flush(OnVideoPacket);       // drain deferred frames
        old.Dispose();
        _video = fresh;
        _bitrate = want;
    }

    private unsafe void OnVideoPacket(AVPacket* pkt)
    {
        var tb = _video.TimeBase;
        var data = new ReadOnlySpan<byte>(pkt->data, pkt->size).ToArray();
        // Time-base ticks become seconds: with 1/90000, 180000 gives 2.0 s.
        double sec(long v) => (double)tb.num / tb.den * v;
        _sink.OnVideo(new EncodedVideo(data,
            (pkt->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0,
            sec(pkt->pts), sec(pkt->dts != ffmpeg.AV_NOPTS_VALUE ? pkt->dts : pkt->pts)));
    }

    private unsafe void OnAudioPacket(AVPacket* pkt)
    {
        var data = new ReadOnlySpan<byte>(pkt->data, pkt->size).ToArray();
        // Sample pts becomes seconds: base 10.0 and pts 48000 at 48000 Hz gives 11.0 s.
        _sink.OnAudio(new EncodedAudio(data, _audioBase.GetValueOrDefault() + (double)pkt->pts / _cfg.SampleRate));
    }

    public void Dispose()
    {
        _stopped = true;
        // Items already queued are still processed before the loop ends.
        _queue.CompleteAdding();
        // The join is bounded, so Dispose never waits more than 3 s for the thread.
        // If the thread is still running, it releases the encoders itself when it ends.
        if (_thread.Join(TimeSpan.FromSeconds(3))) ReleaseEncoders();
    }

    private abstract record Work;
    private sealed record VideoWork(IRetainedFrame Frame, double HostTime) : Work;
    private sealed record AudioWork(float[] Samples, int Channels) : Work;
}

public sealed class FfmpegStreamEncoderFactory : IStreamEncoderFactory
{
    /// <summary>
    /// Uses the default video queue depth of 4.
    /// </summary>
    public IStreamEncoderSession Create(StreamEncoderConfig config, IEncodedPacketSink sink) =>
        new FfmpegStreamEncoder(config, sink);
}
