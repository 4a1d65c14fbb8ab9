/*
 * Writes a portrait copy of a clip on a worker thread. The source is opened with audio and the
 * crop rectangle comes from SportsArchiveExport.VerticalCrop. Every video frame is streamed
 * through a TranscodeSink with that crop, and then all audio is copied. Any failure deletes the
 * partial target and rethrows.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Sports;
using PelvaLia.Media.Recording;
using MediaRecording = PelvaLia.Media.Recording.MfRecordingTools;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Copies one clip's camera picture into a new file, cropped to the tall frame a portrait Short
/// needs and stretched to that frame's own shape. Audio and the clip's frame rate carry over.
/// </summary>
public sealed class CenteredVerticalClipWriter : IVerticalClipWriter
{
    private readonly Func<TimeSpan> _finishTimeout;

    public CenteredVerticalClipWriter(Func<TimeSpan> finishTimeout)
    {
        _finishTimeout = finishTimeout;
    }

    public Task WriteAsync(string sourcePath, string targetPath, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            using var reader = MediaRecording.MfFileReader.Open(sourcePath, withAudio: true)
                ?? throw new IOException("That clip has no video this PC can read.");
            var crop = SportsArchiveExport.VerticalCrop(reader.Width, reader.Height);
            // Masking with ~1 rounds the size down to an even number, so a width of 607.9 becomes
            // 607 and then 606.
            var width = (int)crop.Width & ~1;
            var height = (int)crop.Height & ~1;
            var left = (int)crop.X;
            // A crop under two pixels on either side, after rounding, leaves nothing to encode.
            if (width < 2 || height < 2) throw new IOException("That clip is too small to crop to a vertical version.");
            try
            {
                using var sink = new MediaRecording.TranscodeSink(targetPath, WriterRole.SportsEvent,
                    width, height, reader.FrameRate, reader.HasAudio, _finishTimeout());
                while (reader.NextVideo(double.MaxValue, ct) is { } frame)
                    sink.AddVideo(frame.Bgra, reader.Width, reader.Height, frame.Time, (left, width, height));
                if (reader.HasAudio)
                {
                    // The video loop read the clip to its end, so the reader is rewound before
                    // audio is copied.
                    reader.Seek(0);
                    while (reader.NextAudio(double.MaxValue, ct) is { } audio) sink.AddAudio(audio);
                }
                sink.Finish();
            }
            catch
            {
                // Only an IOException from the delete is swallowed, so the original exception
                // still propagates.
                try { File.Delete(targetPath); } catch (IOException) { }
                throw;
            }
        }, ct);
    }
}
