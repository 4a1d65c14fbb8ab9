using PelvaLia.Core.Creators;
using PelvaLia.Core.Recording;
using static PelvaLia.Media.Recording.MfRecordingTools;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Media Foundation's half of the speed ramp: one decoder, the time map, the blend, and one
/// sink that writes the rendered clip.
/// </summary>
public static class SpeedRampMedia
{
    /// <summary>
    /// Renders the speed ramp on a background thread; failures surface through the returned task.
    /// </summary>
    public static Task RenderAsync(string sourcePath, string outputPath, SpeedRampProfile profile, double fps, TimeSpan finishTimeout, CancellationToken ct) =>
        Task.Run(() => {
            using MfFileReader reader = MfFileReader.Open(sourcePath)
                ?? throw new IOException("That clip has no video this PC can read.");
            // One source time for each output frame.
            double[] frames = profile.FramePlan(fps);
            if (frames.Length == 0) throw new IOException("The speed ramp has no frames to write.");
            // Rounded down to even sizes: 1921 becomes 1920.
            int width = reader.Width & ~1, height = reader.Height & ~1;
            using var sink = new TranscodeSink(outputPath, WriterRole.SportsEvent, width, height, Math.Max(1, (int)Math.Round(fps)),
                false, finishTimeout);
            // The first decoded frame at or after each output time; nothing else is kept, so a
            // twenty second pass never sits in memory as four thousand decoded frames.
            VideoFrame? held = null, look = null;
            for (int i = 0; i < frames.Length; i++) {
                ct.ThrowIfCancellationRequested();
                while (look == null || look.Time <= frames[i]) {
                    // Only time at or before THIS point may be consumed; later frames become
                    // available as their own output times arrive.
                    look ??= reader.NextVideo(double.MaxValue, ct, false);
                    if (look == null) break;
                    if (look.Time > frames[i]) break;
                    held = look;
                    look = null;
                }
                VideoFrame? choose = held ?? look; // before the first frame, hold that frame
                // A source with no decodable frame ends the render with whatever has been written.
                if (choose == null) break;
                // Between two DECODED frames the honest picture is their blend. An extrapolated
                // position (before the first frame, after EOF) has no second frame to blend.
                double between = held != null ? FrameBlend.Position(frames[i], held.Time, look?.Time) : 0;
                // The two frames are only blended when their buffers are the same size; otherwise
                // the held frame is repeated.
                if (held != null && look != null && FrameBlend.IsBetween(between) && held.Bgra.Length == look.Bgra.Length) {
                    var blended = new byte[held.Bgra.Length];
                    FrameBlend.Blend(held.Bgra, look.Bgra, between, blended);
                    // Output times are spaced evenly: frame 45 at 30 fps is written at 1.5 s.
                    sink.AddVideo(blended, reader.Width, reader.Height, i / fps);
                } else {
                    sink.AddVideo(choose.Bgra, reader.Width, reader.Height, i / fps);
                }
            }
            sink.Finish();
        }, ct);
}
