using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Sports;
using PelvaLia.Media.Recording;
using PelvaLia.Media.Vision;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Assembles a held still: take the camera's live frame when the moment asked for is at or past the newest
/// buffered frame, cut it out of the replay ring otherwise, spotlight a detected player when asked, then
/// write the image and hand it back. The live frame and the clip write arrive as delegates, because the
/// ring is owned by the capture loop.
/// </summary>
public sealed class HeldStillBuilder
{
    private Func<Guid, BgraFrame?> _liveFrame;
    private IReplayBuffer _buffer;
    private Func<Guid, ReplaySpan, string, CancellationToken, Task<double?>> _writeClip;
    private Func<OnnxVisionAnalyzer?> _vision;
    private Func<string> _folder;
    private Func<double> _lookBackSeconds;   // seconds before the frame being cut out, for the clip that holds it
    private ILog? _log;

    /// <summary>
    /// liveFrame gives the newest frame of a camera, or null when there is none. The rest are the booth's
    /// ring, the clip writer, the vision analyzer (for finding the player), the folder a held still is saved
    /// to, a clock, and how far back a clip cut from the ring starts.
    /// </summary>
    public HeldStillBuilder(
        Func<Guid, BgraFrame?> liveFrame,
        IReplayBuffer buffer,
        Func<Guid, ReplaySpan, string, CancellationToken, Task<double?>> writeClip,
        Func<OnnxVisionAnalyzer?> vision,
        Func<string> folder,
        Func<double> now,
        Func<double> lookBackSeconds,
        ILog? log = null)
    {
        _liveFrame = liveFrame; _buffer = buffer; _writeClip = writeClip; _vision = vision; _folder = folder; _lookBackSeconds = lookBackSeconds; _log = log;
    }

    /// <summary>
    /// Builds the held still for the camera at <paramref name="time"/>. Null when no frame can be had.
    /// </summary>
    public async Task<HeldStill?> BuildAsync(HeldFrameKind kind, Guid cameraId, double time)
    {
        BgraImage? image = null;
        var newest = _buffer.NewestTime(cameraId);
        // An empty ring, or a time at or past its newest frame, goes to the live frame. If there
        // is no live frame either, the build returns null.
        if (newest == null || time >= newest.Value)
        {
            // That frame is not in the ring yet. Take the live one then.
            if (_liveFrame(cameraId) is { } live)
            {
                image = HeldStillRender.Pack(live);
            }
        }
        else
        {
            image = await FromRingAsync(cameraId, time).ConfigureAwait(false);
        }
        if (image == null)
        {
            return null;
        }

        string? warning = null;
        if (kind is HeldFrameKind.Spotlight)
        {
            var analyzer = _vision();
            // A missing or not-ready analyzer counts as no player found and gets the same warning
            // below.
            var player = analyzer?.ObjectsReady == true
                ? HeldStillRender.NearestToCenter(
                    analyzer.DetectPersons(new BgraFrame(image.Bgra, image.Width, image.Height, image.Width * 4, PixelOrder.Bgra)),
                    image.Width, image.Height)
                : null;
            if (player is { } p)
            {
                image = HeldStillRender.Spotlight(image, p);
            }
            else
            {
                warning = L10n.Get("No player was found to spotlight, so the frame is held as it is.");
            }
        }

        // Saving is best-effort: a failed write is only logged, and the still is returned anyway.
        TryWrite(image, kind);
        // The still carries the asked-for time, even when the live frame was used.
        return new HeldStill(image, time, warning);
    }

    /// <summary>
    /// Writes the replay around <paramref name="time"/> to a temporary clip, decodes its last video
    /// frame, and deletes the temporary file. A clip that cannot be written or read leaves no still.
    /// </summary>
    private async Task<BgraImage?> FromRingAsync(Guid cameraId, double time)
    {
        // Each call gets a fresh name, so two builds running at once never write the same
        // temporary clip.
        var path = Path.Combine(Path.GetTempPath(), $"pelvalia-held-{Guid.NewGuid():N}.mov");
        try
        {
            // The span ends at the asked-for time and starts at least 0.1 s earlier, so a
            // look-back of zero still gives a clip. With a 2 s look-back it is [time − 2, time].
            var wrote = await _writeClip(cameraId, new ReplaySpan(time - Math.Max(0.1, _lookBackSeconds()), time), path, CancellationToken.None)
                .ConfigureAwait(false);
            if (wrote == null)
            {
                return null;
            }
            using var reader = MfRecordingTools.MfFileReader.Open(path, withAudio: false);
            if (reader == null)
            {
                return null;
            }
            MfRecordingTools.VideoFrame? last = null;
            // Every frame is read but only the last is kept, because the clip's last frame is the
            // one nearest the asked-for time.
            while (reader.NextVideo(double.MaxValue, CancellationToken.None, false) is { } frame)
            {
                last = frame;
            }
            return last == null ? null : new BgraImage(last.Bgra, reader.Width, reader.Height);
        }
        finally
        {
            // This runs whether or not the clip was written. A failed clean-up only costs a
            // leftover temporary file, never the still.
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    private void TryWrite(BgraImage image, HeldFrameKind kind)
    {
        try
        {
            PlayReviewMedia.SavePng(Path.Combine(_folder(), HeldStillRender.FileName(kind, DateTime.Now)),
                image.Bgra, image.Width, image.Height);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log?.Warn("Sports", "The held still could not be saved: " + e.Message);
        }
    }
}
