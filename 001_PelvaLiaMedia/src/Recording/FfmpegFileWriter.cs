/*
 * Writes one recording file through FFmpeg. The constructor loads the runtime, opens the output
 * and starts a background writer thread. AppendVideo and AppendAudio only enqueue work. Run
 * encodes each item and hands the packets to WritePacket, and a Stop item makes it flush both
 * encoders and write the trailer. Finish enqueues Stop, waits on _done and decides the final
 * status. Callers, the writer thread and Finish share the queue, the video counter and the status.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using FFmpeg.AutoGen;
using PelvaLia.Core.Recording;
using PelvaLia.Media.Encode;
using static FFmpeg.AutoGen.ffmpeg;
using static FFmpeg.AutoGen.AVPixelFormat;

namespace PelvaLia.Media.Recording;

/// Video frames and PCM audio buffers are queued to a writer thread that encodes and muxes them.
/// The video queue holds at most maxVideoQueue frames (default 6); on overflow the incoming video
/// frame is rejected, audio is always queued. Finish flushes the encoders and writes the trailer
/// on the writer thread.
public sealed unsafe partial class FfmpegFileWriter : IRecordingFileWriter
{
    /// <summary>
    /// The extension is lowercased, so "Clip.MOV" maps to "mov"; an unknown or missing extension
    /// falls back to "mp4".
    /// </summary>
    static string MuxerFor(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mov" => "mov",
        ".m4a" => "ipod",
        ".wav" => "wav",
        _ => "mp4",
    };

    private readonly WriterSpec _spec;
    private readonly BlockingCollection<Work> _queue = new();
    private readonly Thread _thread;
    private readonly int _maxVideoQueue;
    private AVFormatContext* _fmt;
    private int _videoStream = -1, _audioStream = -1;
    private FfmpegVideoEncoder? _video;
    private FfmpegAudioEncoder? _audio;
    /// <summary>
    /// Counts video frames accepted but not yet released by the writer thread. It goes up in
    /// AppendVideo and down after encoding or draining.
    /// </summary>
    private int _videoQueued;
    private long _audioSamplesQueued;
    /// <summary>
    /// Volatile because caller threads read it while the writer thread and Finish write it.
    /// </summary>
    private volatile WriterStatus _status;
    private string? _error;
    /// <summary>
    /// Set only after av_write_trailer returns. Finish reports success only when it is true.
    /// </summary>
    private bool _trailerWritten;
    private readonly ManualResetEventSlim _done = new();

    public FfmpegFileWriter(WriterSpec spec, int maxVideoQueue = 6)
    {
        _spec = spec;
        // A zero or negative limit becomes 1, so at least one frame can wait.
        _maxVideoQueue = Math.Max(1, maxVideoQueue);
        if (!FfmpegRuntime.EnsureLoaded())
            throw new FfmpegException("FFmpeg libraries are not available: " + FfmpegRuntime.Error);
        // The thread has not started yet, so a failed Open is cleaned up here before the exception
        // leaves the constructor.
        try { Open(); }
        catch { Cleanup(); throw; }
        _thread = new Thread(Run) { IsBackground = true, Name = "Writer " + System.IO.Path.GetFileName(spec.Path) };
        _thread.Start();
    }

    public string Path => _spec.Path;
    public WriterStatus Status => _status;
    public string? Error => _error;
    public string VideoEncoderName => _video?.CodecName ?? "";

    public bool AppendVideo(IVideoFrameHandle frame, long pts90k)
    {
        if (_status != WriterStatus.Healthy || _video == null || frame is not IMediaFrame media) return false;
        // Frames whose size differs from the writer's declared geometry are rejected.
        if (frame.Width != _spec.Width || frame.Height != _spec.Height) return false;
        // Increment returns the new count. With the default of 6, a seventh pending frame sees 7 >
        // 6 and is refused.
        if (Interlocked.Increment(ref _videoQueued) > _maxVideoQueue)
        {
            // Undo only this frame's own increment; resetting the counter outright would erase
            // a concurrently accepted frame and let the queue grow past its limit.
            Interlocked.Decrement(ref _videoQueued);
            return false;
        }
        // Retaining keeps the frame alive after the caller moves on; the writer thread disposes it
        // after encoding.
        var retained = media.Retain();
        try { _queue.Add(new VideoWork(retained, pts90k)); }
        catch (InvalidOperationException)
        {
            // Adding is already complete while the writer finishes; the frame is not taken.
            retained.Dispose();
            Interlocked.Decrement(ref _videoQueued);
            return false;
        }
        return true;
    }

    public void AppendAudio(AudioBuffer buffer, long ptsSamples)
    {
        if (_status != WriterStatus.Healthy || _audio == null) return;
        // Copies the samples, so the queued work holds its own array whatever later happens to the
        // caller's buffer.
        var samples = buffer.Samples.ToArray();
        try { _queue.Add(new AudioWork(samples, ptsSamples)); }
        catch (InvalidOperationException) { }  // adding is already complete while the writer finishes
    }

    void Run()
    {
        try
        {
            // Blocks until work arrives, and ends once adding is complete and the queue is empty.
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                switch (work)
                {
                    case VideoWork v:
                        // The finally frees the frame and its queue slot even when encoding
                        // throws.
                        try { EncodeVideo(v); }
                        finally { v.Frame.Dispose(); Interlocked.Decrement(ref _videoQueued); }
                        break;
                    case AudioWork a:
                        // The encoder calls WriteAudioPacket once for each packet it produces.
                        _audio!.Write(a.Samples, a.Pts, WriteAudioPacket);
                        break;
                    case Stop:
                        Flush();
                        // Returning here ends the thread, so nothing queued after Stop is encoded.
                        return;
                }
            }
        }
        catch (Exception ex) { _error = ex.Message; _status = WriterStatus.Failed; DrainAndRelease(); }
        finally { _done.Set(); }
    }

    void EncodeVideo(VideoWork v) => _video!.Encode(v.Frame.ReadBgra().Span, v.Pts, WriteVideoPacket);

    void WriteVideoPacket(AVPacket* pkt) => WritePacket(pkt, _videoStream, _video!.TimeBase);
    /// <summary>
    /// Audio timestamps count samples. At 48000 Hz, a pts of 48000 is one second.
    /// </summary>
    void WriteAudioPacket(AVPacket* pkt) => WritePacket(pkt, _audioStream, new AVRational { num = 1, den = _spec.Audio.SampleRate });

    void Flush()
    {
        _video?.Flush(WriteVideoPacket);
        _audio?.Flush(WriteAudioPacket);
        // Runs after both encoder flushes, so the packets they still held are written before the
        // trailer.
        FfmpegRuntime.Check(av_write_trailer(_fmt), "write trailer");
        _trailerWritten = true;
    }

    void DrainAndRelease()
    {
        while (_queue.TryTake(out var w)) if (w is VideoWork v) { v.Frame.Dispose(); Interlocked.Decrement(ref _videoQueued); }
    }

    public bool Finish(TimeSpan timeout)
    {
        if (_status == WriterStatus.Finished) return true;
        try { _queue.Add(new Stop()); }
        catch (InvalidOperationException) { }
        _queue.CompleteAdding();
        // A zero timeout becomes 1 ms.
        var done = _done.Wait(timeout == TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : timeout);
        // Success needs three things: the thread has exited, no failure was recorded, and the
        // trailer was written.
        if (done && _status == WriterStatus.Healthy && _trailerWritten)
        { _status = WriterStatus.Finished; Cleanup(); return true; }
        // When the wait timed out, Cleanup is skipped because the writer thread may still be using
        // the output.
        if (done) Cleanup();
        return false;
    }

    /// <summary>
    /// These are the queue items. Stop carries no data and only tells Run to flush and exit.
    /// </summary>
    private abstract record Work;
    private sealed record VideoWork(IRetainedFrame Frame, long Pts) : Work;
    private sealed record AudioWork(float[] Samples, long Pts) : Work;
    private sealed record Stop : Work;
}
