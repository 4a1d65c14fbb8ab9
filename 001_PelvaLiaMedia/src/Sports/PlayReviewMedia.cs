/*
 * Reads a clip's size, duration and frame rate, and writes a scaled H.264 copy of one angle
 * without audio. WriteProxyAsync decodes each frame and scales it into the plan's size. It stamps
 * each frame on a 90 kHz clock and retries the ffmpeg-backed writer until it accepts the frame,
 * then finishes within the given timeout. SavePng blocks until the still is written and reports
 * success by whether the file exists.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Sports;
using PelvaLia.Media.Encode;
using PelvaLia.Media.Recording;
using MediaRecording = PelvaLia.Media.Recording.MfRecordingTools;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;

namespace PelvaLia.Media.Sports;

/// <summary>Probes one captured angle and copies its shared second out as a flat file.</summary>
public static class PlayReviewMedia
{
    public static Task<ProxySource?> DescribeAsync(string path) => Task.Run<ProxySource?>(() =>
    {
        using var reader = MediaRecording.MfFileReader.Open(path, withAudio: false)
            ?? throw new IOException("The angle's clip could not be read.");
        return new ProxySource(reader.Width, reader.Height, reader.Duration, reader.FrameRate);
    });

    public static Task WriteProxyAsync(string source, string target, PlayReviewProxyPlan plan,
        double keyframeSeconds, Func<TimeSpan> finishTimeout, CancellationToken ct) => Task.Run(() =>
    {
        using var reader = MediaRecording.MfFileReader.Open(source, withAudio: false)
            ?? throw new IOException("The angle's clip could not be read.");
        // The frame rate has a floor of 1 so the keyframe interval and writer rate stay positive.
        var fps = Math.Max(1, reader.FrameRate);
        // The keyframe interval in frames is round(max(0.1, keyframeSeconds) × fps) with a minimum
        // of 1, so 2 s at 30 fps gives 60 and 0 s gives 3.
        var plan720 = new EncodePlan(VideoCodec.H264, RecordingCodec.H264, new RateControlPlan.AverageBitrate(plan.BitRate),
            Math.Max(1, (int)Math.Round(Math.Max(0.1, keyframeSeconds) * fps)), false, false,
            plan.Width, plan.Height, fps);
        var sink = new FfmpegFileWriter(new WriterSpec(WriterRole.SportsEvent, target,
            RecordingCodec.H264, RecordingContainer.Mp4, plan.Width, plan.Height, fps, plan720, false, null, 2.0, null),
            6);
        try
        {
            // One BGRA scratch buffer at the target size, 4 bytes per pixel, is reused for every
            // frame.
            var scratch = new byte[plan.Width * plan.Height * 4];
            while (reader.NextVideo(double.MaxValue, ct) is { } frame)
            {
                ReviewMirrorFrame.Scale(frame.Bgra, reader.Width, reader.Height, scratch, plan.Width, plan.Height);
                // Each frame gets its own copy because scratch is overwritten on the next pass.
                var picture = new BufferFrame(scratch.ToArray(), plan.Width, plan.Height);
                // Seconds convert to 90 kHz ticks, so 1.5 s becomes 135000; negative times clamp
                // to 0.
                var stamp = (long)(Math.Max(0, frame.Time) * 90_000);
                // Retry until the writer takes the frame, yielding in between attempts.
                while (!sink.AppendVideo(picture, stamp))
                {
                    ct.ThrowIfCancellationRequested();
                    // A failed writer would never accept the frame, so the retry loop ends with
                    // its error.
                    if (sink.Status == WriterStatus.Failed)
                        throw new IOException(sink.Error ?? "The encoder failed.");
                    Thread.Sleep(0);
                }
            }
            if (!sink.Finish(finishTimeout())) throw new IOException(sink.Error ?? "The proxy could not be finished.");
        }
        catch
        {
            // A zero-timeout Finish releases the writer on failure, and its errors are ignored so
            // the first exception is the one rethrown.
            try { sink.Finish(TimeSpan.Zero); } catch (Exception) { }
            try { File.Delete(target); } catch (IOException) { }
            throw;
        }
    }, ct);

    public static bool SavePng(string path, byte[] bgra, int width, int height)
    {
        Task.Run(() => StillImages.WritePngAsync(path, bgra, width, height)).GetAwaiter().GetResult();
        return File.Exists(path);
    }

    /// <summary>A readable frame whose pixels are already on the CPU — BGRA, tightly packed.</summary>
    private sealed class BufferFrame : IMediaFrame, IVideoFrameHandle, IRetainedFrame
    {
        private byte[] bgra;
        private int width;
        private int height;
        public BufferFrame(byte[] data, int width, int height) { bgra = data; this.width = width; this.height = height; }
        public int Width => width;
        public int Height => height;
        /// <summary>
        /// Retain returns the same instance and Dispose does nothing, because the pixels are a
        /// plain managed array.
        /// </summary>
        public IRetainedFrame Retain() => this;
        public ReadOnlyMemory<byte> ReadBgra() => bgra;
        public void Dispose() { }
    }
}
