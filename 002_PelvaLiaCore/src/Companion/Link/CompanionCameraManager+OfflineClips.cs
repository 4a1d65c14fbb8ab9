/*
 * Offline clips recorded on a phone arrive either as one base64 message or as numbered chunks.
 * HandleOfflineData decodes a whole clip and raises an event with its bytes. HandleOfflineChunk
 * appends each chunk to a .part file in the incoming folder, tracked in _incoming by upload id. On
 * the last chunk it checks the file size, hands the path to the director's hook and replies to the
 * phone with the outcome. Both paths call OfflineClipTiming, which places the clip on the program
 * clock using the ClockSync estimate. DiscardIncomingClips drops the partial uploads of a link
 * that closed.
 */
using System.Globalization;
using System.IO;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Offline clips recorded on the phone: whole-clip messages and chunked uploads written to
/// the incoming folder, with their timing against the program clock.
/// </summary>
public sealed partial class CompanionCameraManager
{
    /// <summary>
    /// Path is the .part file, LinkId is the link that sent chunk 0, and NextIndex is the only
    /// chunk index accepted next.
    /// </summary>
    private sealed record IncomingClip(string Path, Guid LinkId, int NextIndex);

    /// <summary>
    /// The key is the sanitized upload id. Entries are read and written only under _gate, from
    /// message dispatch or from the disconnect handlers.
    /// </summary>
    private readonly Dictionary<string, IncomingClip> _incoming = new();

    /// <summary>
    /// Text without an offset is taken as UTC and text with one is converted to UTC; null or
    /// unparsable text gives null.
    /// </summary>
    private static DateTime? ParseIso(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
            ? value : null;

    /// <summary>A whole clip in one message.</summary>
    private void HandleOfflineData(CompanionCameraState camera, IReadOnlyDictionary<string, string> p)
    {
        // A slow-motion clip skips the filename, duration and timestamp checks. If its base64 is
        // invalid, it still returns here without trying the normal path.
        if (p.GetValueOrDefault("purpose") == "slowMotion" && p.GetValueOrDefault("videoData") is { } slowData)
        {
            if (TryBase64(slowData, out var slowBytes)) SlowMotionClipReceived?.Invoke(slowBytes, camera.DeviceId);
            return;
        }

        // All five fields must be present and valid, or the clip is dropped with no reply.
        if (p.GetValueOrDefault("filename") is not { } filename
            || p.GetValueOrDefault("videoData") is not { } data
            || !SwiftFormat.TryDouble(p.GetValueOrDefault("duration"), out var duration)
            || ParseIso(p.GetValueOrDefault("timestamp")) is not { } timestamp
            || !TryBase64(data, out var bytes))
            return;

        double? deviceStartTime = SwiftFormat.TryDouble(p.GetValueOrDefault("deviceStartTime"), out var start)
            ? start : null;
        // Without a start date of its own, the clip's timestamp is used as its device start date.
        var deviceStartDate = ParseIso(p.GetValueOrDefault("deviceStartDate")) ?? timestamp;
        OfflineVideoReceived?.Invoke(bytes, filename, duration, timestamp, camera.DeviceId,
            OfflineClipTiming(camera, duration, deviceStartTime, deviceStartDate));
    }

    private void ReplyOffline(Guid linkId, string uploadId, bool ok, string reason) =>
        SendTo(linkId, "companionOfflineVideoReceived",
            ("uploadId", uploadId), ("ok", SwiftFormat.Bool(ok)), ("reason", reason));

    /// <summary>
    /// One chunk of a chunked upload. Chunks are appended in order to a .part file; the last
    /// one checks the total size and hands the file to the director, whose answer is sent
    /// back to the phone.
    /// </summary>
    private void HandleOfflineChunk(CompanionCameraState camera, Guid linkId, IReadOnlyDictionary<string, string> p)
    {
        var rawUploadId = p.GetValueOrDefault("uploadId");
        // A missing id becomes empty, which the validation below rejects.
        var uploadId = rawUploadId != null ? PelvaLia.Core.Media.NetworkFilename.Sanitized(rawUploadId, "") : "";

        // Fail drops this upload's tracking, deletes its partial file and sends the phone a
        // failure.
        void Fail(string reason)
        {
            if (_incoming.Remove(uploadId, out var stale)) TryDelete(stale.Path);
            ReplyOffline(linkId, uploadId, false, reason);
        }

        // Example: with count 3, only indexes 0, 1 and 2 pass; an index of 3 or -1 is malformed.
        if (uploadId.Length == 0
            || !int.TryParse(p.GetValueOrDefault("index"), out var index)
            || !int.TryParse(p.GetValueOrDefault("count"), out var count)
            || !long.TryParse(p.GetValueOrDefault("totalBytes"), out var totalBytes)
            || p.GetValueOrDefault("chunk") is not { } chunk
            || index < 0 || count <= 0 || index >= count)
        {
            // The reply echoes the raw id, not the sanitized one. When the id is missing, no reply
            // is sent at all.
            if (p.GetValueOrDefault("uploadId") is { } reported) ReplyOffline(linkId, reported, false, "malformed");
            return;
        }

        var folder = IncomingClipsDirectory?.Invoke();
        if (folder == null) { Fail("noFolder"); return; }
        var partPath = Path.Combine(folder, uploadId + ".part");

        // Chunk 0 always restarts: an earlier upload with the same id is discarded, and the .part
        // file is created empty.
        if (index == 0)
        {
            if (_incoming.Remove(uploadId, out var previous)) TryDelete(previous.Path);
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(partPath, Array.Empty<byte>());
            }
            catch (Exception)
            {
                Fail("cannotWrite");
                return;
            }
            _incoming[uploadId] = new IncomingClip(partPath, linkId, 0);
        }

        // Example: with NextIndex 2, a chunk with index 3 fails as outOfOrder, and the whole
        // upload is deleted. A chunk from a different link fails the same way.
        if (!_incoming.TryGetValue(uploadId, out var clip) || clip.LinkId != linkId || clip.NextIndex != index)
        {
            Fail("outOfOrder");
            return;
        }
        if (!TryBase64(chunk, out var bytes))
        {
            Fail("badChunk");
            return;
        }
        try
        {
            using var stream = new FileStream(clip.Path, FileMode.Append, FileAccess.Write);
            stream.Write(bytes);
        }
        catch (Exception)
        {
            Fail("cannotWrite");
            return;
        }
        _incoming[uploadId] = clip with { NextIndex = index + 1 };
        // Chunks before the last get no reply; only the final outcome is sent to the phone.
        if (index != count - 1) return;

        // The entry is removed before the size check, so a late duplicate of the last chunk finds
        // no upload and fails as outOfOrder.
        _incoming.Remove(uploadId);
        long written;
        // If the file length cannot be read, written becomes -1 for the comparison below.
        try { written = new FileInfo(clip.Path).Length; }
        catch { written = -1; }
        if (written != totalBytes)
        {
            TryDelete(clip.Path);
            ReplyOffline(linkId, uploadId, false, "sizeMismatch");
            return;
        }

        // Unlike the whole-clip path, missing timing fields do not reject a chunked clip: the
        // timestamp falls back to now and the duration to 0.
        var timestamp = ParseIso(p.GetValueOrDefault("timestamp")) ?? _time.GetUtcNow().UtcDateTime;
        var duration = SwiftFormat.TryDouble(p.GetValueOrDefault("duration"), out var d) ? d : 0;
        double? deviceStartTime = SwiftFormat.TryDouble(p.GetValueOrDefault("deviceStartTime"), out var start)
            ? start : null;
        var deviceStartDate = ParseIso(p.GetValueOrDefault("deviceStartDate")) ?? timestamp;
        var timing = OfflineClipTiming(camera, duration, deviceStartTime, deviceStartDate);
        var filename = p.GetValueOrDefault("filename") ?? "companion-clip.mov";
        var purpose = p.GetValueOrDefault("purpose");

        // The phone is told ok only when the hook returns true; a hook that is not wired counts as
        // a refusal.
        bool accepted = purpose == "slowMotion"
            ? SlowMotionClipFileReceived?.Invoke(clip.Path, camera.DeviceId) ?? false
            : OfflineVideoFileReceived?.Invoke(clip.Path, filename, duration, timestamp, camera.DeviceId, timing, purpose!) ?? false;
        ReplyOffline(linkId, uploadId, accepted, accepted ? "" : "cannotWrite");
    }

    private static void TryDelete(string path)
    {
        // Delete failures are ignored, so cleanup never aborts the caller.
        try { File.Delete(path); }
        catch { }
    }

    /// <summary>Drop the partial uploads of a link that went away.</summary>
    private void DiscardIncomingClips(Guid linkId)
    {
        // The matching entries are copied to a list first, so removing them does not disturb the
        // enumeration.
        foreach (var (uploadId, clip) in _incoming.Where(p => p.Value.LinkId == linkId).ToList())
        {
            TryDelete(clip.Path);
            _incoming.Remove(uploadId);
        }
    }

    /// <summary>
    /// Where a clip sits on the program clock: its device start time converted to host time
    /// with the clock estimate, and its offset from the program start, with a note on how it
    /// was aligned.
    /// </summary>
    public CompanionOfflineClipTiming OfflineClipTiming(
        CompanionCameraState camera, double duration, double? deviceStartTime, DateTime? deviceStartDate)
    {
        // If no frame rate is supplied, timecodes use 30 frames per second.
        int frameRate = ClipFrameRate?.Invoke() ?? 30;
        double? programmeStart = ProgrammeStartTime?.Invoke();
        var estimate = ClockSync.Estimate(camera.DeviceId);

        // A host start needs both a device start time and a clock estimate; without either it
        // stays null.
        double? hostStart = deviceStartTime is { } start && estimate != null
            ? CompanionClockEstimator.HostTime(start, estimate) : null;
        // Example: host start 105.5 and program start 100 give an offset of 5.5 seconds.
        double? programmeOffset = hostStart is { } host && programmeStart is { } origin
            ? host - origin : null;

        // The note names the first missing input, checked in this order: device start time, clock
        // estimate, program start.
        string note = deviceStartTime == null
            ? "The camera sent no capture timestamp, so this clip can only be placed by its wall-clock arrival time. Update the companion app to align it frame-accurately."
            : estimate == null
                ? "The camera's clock was never measured against the Studio's, so no offset could be applied. Leave Companion Clock Sync on for a few seconds before recording."
                : programmeStart == null
                    ? "No Studio recording was running, so the clip carries its own start time but no offset into a program."
                    : "Aligned to the program clock from the camera's own capture timestamp.";

        // A timecode string is produced only when a program offset exists.
        return new CompanionOfflineClipTiming(
            camera.AssignedName, camera.DeviceName, deviceStartTime, deviceStartDate, hostStart,
            programmeStart, programmeOffset,
            programmeOffset is { } offset ? CompanionTimecode.String(offset, frameRate) : null,
            frameRate, duration, estimate?.Offset, estimate?.SkewPpm, estimate?.Uncertainty,
            estimate?.SampleCount, note);
    }
}
