/*
 * Takes encoded video and audio packets from an encoder and queues them as work items on a FIFO
 * queue until a connection loss is flagged. Packet times in seconds are converted to stream ticks
 * relative to a shared base time. BytesSent is read atomically.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Streaming;
using PelvaLia.Media.Encode;
using static FFmpeg.AutoGen.ffmpeg;
using static FFmpeg.AutoGen.AVPixelFormat;

namespace PelvaLia.Media.Rtmp;

public sealed unsafe partial class FfmpegSrtPublisher : IStreamPublisher, IEncodedPacketSink, IAsyncDisposable
{
    private readonly AVFormatContext* _ctx;
    private readonly BlockingCollection<Work> _queue = new(new ConcurrentQueue<Work>());
    private readonly Thread _thread;
    private readonly ILog _log;
    private double? _base;
    private long _bytes;
    private int _lost;

    public long BytesSent => Interlocked.Read(ref _bytes);
    public event Action<string>? ConnectionLost;

    /// <summary>
    /// FFmpeg advances the opaque iterator on each call, with 1 asking for output protocols, until
    /// it returns null. Names must match exactly.
    /// </summary>
    static bool HasOutputProtocol(string name)
    {
        void* opq = null;
        string n;
        while ((n = avio_enum_protocols(&opq, 1)) != null) { if (n == name) return true; }
        return false;
    }

    /// <summary>
    /// Once _lost is nonzero, packets are dropped without queuing. Volatile.Read sees a flag set on
    /// another thread.
    /// </summary>
    public void OnVideo(EncodedVideo v) { if (Volatile.Read(ref _lost) == 0) _queue.TryAdd(new VideoWork(v)); }
    public void OnAudio(EncodedAudio a) { if (Volatile.Read(ref _lost) == 0) _queue.TryAdd(new AudioWork(a)); }

    /// <summary>
    /// With a base of 10.0 s, s = 10.5 and a time base of 1/90000, the result is 0.5 × 90000 / 1 =
    /// 45000 ticks. Times before the base clamp to 0, and _base must already be set.
    /// </summary>
    long ToStreamTicks(double s, ref StreamTiming stream) => (long)Math.Round(Math.Max(0, s - _base!.Value) * stream.TimeBase.den / stream.TimeBase.num);

    private abstract record Work;
    private sealed record VideoWork(EncodedVideo V) : Work;
    private sealed record AudioWork(EncodedAudio A) : Work;

    [StructLayout(LayoutKind.Auto)]
    private struct StreamTiming { public AVRational TimeBase; }
}
