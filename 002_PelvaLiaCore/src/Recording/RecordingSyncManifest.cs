using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// A camera's placement in the room (position, height and facing), written into the sync
/// manifest that sits beside a recording as recordingname.sync.json.
/// </summary>
public sealed record SyncPosition(double X, double Y, double Height, double FacingDegrees)
{
    /// <summary>A placement's pose (source name + position) from one element of the recording's
    /// placements array, or null when it carries no source name.</summary>
    public static (string Source, SyncPosition Position)? FromPlacement(JsonElement e)
    {
        // A coordinate that is missing or not a number reads as 0, so a partial placement still
        // yields a pose.
        static double D(JsonElement o, string k)
            => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        // A placement without a string sourceName is skipped, because cameras are matched to
        // placements by that name.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("sourceName", out var n)
            || n.ValueKind != JsonValueKind.String) return null;
        return (n.GetString()!, new SyncPosition(D(e, "x"), D(e, "y"), D(e, "height"), D(e, "facingDegrees")));
    }

    internal Dictionary<string, object?> Json() => new()
    {
        ["x"] = X, ["y"] = Y, ["height"] = Height, ["facingDegrees"] = FacingDegrees,
    };
}

/// <summary>
/// Source and SourceKey are set only for cameras and audio, Role only for audio, and Position only
/// for cameras.
/// </summary>
public sealed record SyncFile(string File, SyncFileKind Kind, string? Source, string? SourceKey,
                              string StartTimecode, string? Role, SyncPosition? Position);

/// <summary>
/// Session manifest the post stage can sync on: every part of a finished recording, each with
/// its absolute start timecode, written as recordingname.sync.json next to the recording.
/// </summary>
public sealed record RecordingSyncManifest(
    string Recording,
    DateTime StartedAt,
    TimecodeRate Rate,
    string StartTimecode,
    IReadOnlyList<SyncFile> Files)
{
    public const string Coordinates =
        "Meters from the Mac: +x to the operator's right facing the stage, +y away from the operator, height above the floor, facing in degrees clockwise from +y.";

    /// <summary>
    /// ChangeExtension replaces only the last extension, so "take.mov" gives "take.sync.json", and
    /// a path with no extension gets ".sync.json" appended.
    /// </summary>
    public static string PathFor(string recordingPath) => Path.ChangeExtension(recordingPath, "sync.json");

    /// <summary>
    /// Any kind not named above, Mix included, is written as "mix".
    /// </summary>
    static string KindName(SyncFileKind k) => k switch
    {
        SyncFileKind.Program => "program",
        SyncFileKind.Vertical => "vertical",
        SyncFileKind.Clean => "clean",
        SyncFileKind.Camera => "camera",
        SyncFileKind.Audio => "audio",
        _ => "mix",
    };

    public string ToJson()
    {
        var items = new List<object?>();
        foreach (var f in Files)
        {
            var d = new Dictionary<string, object?>
            {
                ["file"] = f.File,
                ["kind"] = KindName(f.Kind),
                ["startTimecode"] = f.StartTimecode,
            };
            // Absent fields are left out of the object rather than written as null.
            if (f.Source is not null) d["source"] = f.Source;
            if (f.SourceKey is not null) d["sourceKey"] = f.SourceKey;
            if (f.Role is not null) d["role"] = f.Role;
            if (f.Position is not null) d["position"] = f.Position.Json();
            items.Add(d);
        }
        return SwiftPrettyJson.Write(new Dictionary<string, object?>
        {
            ["recording"] = Recording,
            ["startedAt"] = SwiftPrettyJson.Iso8601(StartedAt),
            ["timecodeRate"] = TimecodeRates.Raw(Rate),
            ["dropFrame"] = TimecodeRates.IsDropFrame(Rate),
            ["startTimecode"] = StartTimecode,
            ["coordinates"] = Coordinates,
            ["files"] = items,
        });
    }

    /// <summary>
    /// Every part of the session, each stamped with the recording's start timecode. The program,
    /// its companions and the camera captures are listed only when they exist on disk.
    /// </summary>
    public static RecordingSyncManifest Build(
        string recordingPath,
        DateTime startedAt,
        Timecode start,
        string? verticalPath,
        string? cleanPath,
        string? mixPath,
        IEnumerable<(string SourceKey, string SourceName, string CapturePath)> cameraFiles,
        IEnumerable<(string SourceKey, string TrackName, string MixPath, string? Role)> audioFiles,
        IReadOnlyDictionary<string, SyncPosition> cameraPlacements,
        Func<string, bool> exists)
    {
        // Every file shares the recording's single start label, so all parts line up from the same
        // instant.
        var label = start.Label;
        var files = new List<SyncFile>();
        void Add(string path, SyncFileKind kind)
        {
            // Null companion paths are skipped here, which is why the callers below pass them with
            // the null-forgiving operator.
            if (path is not null && exists(path))
                files.Add(new SyncFile(Path.GetFileName(path), kind, null, null, label, null, null));
        }

        Add(recordingPath, SyncFileKind.Program);
        Add(verticalPath!, SyncFileKind.Vertical);
        Add(cleanPath!, SyncFileKind.Clean);
        Add(mixPath!, SyncFileKind.Mix);

        // Captures missing on disk are dropped. Ordinal sorting by source name keeps the camera
        // order the same whatever the culture.
        foreach (var (key, name, path) in cameraFiles.Where(c => exists(c.CapturePath))
                                                    .OrderBy(c => c.SourceName, StringComparer.Ordinal))
        {
            // Placements are looked up by source name, not by source key. A camera with no
            // placement is written without a position.
            files.Add(new SyncFile(Path.GetFileName(path), SyncFileKind.Camera, name, key, label, null,
                                   cameraPlacements.TryGetValue(name, out var p) ? p : null));
        }

        // Audio tracks are listed without an existence check and are ordered ordinally by track
        // name.
        foreach (var (key, name, path, role) in audioFiles.OrderBy(a => a.TrackName, StringComparer.Ordinal))
            files.Add(new SyncFile(Path.GetFileName(path), SyncFileKind.Audio, name, key, label, role, null));

        // The recording name is the program's file name even when the program file itself was not
        // listed.
        return new RecordingSyncManifest(Path.GetFileName(recordingPath), startedAt, start.Rate, label, files);
    }

    public void Write(string recordingPath, ILog log)
    {
        var path = PathFor(recordingPath);
        try
        {
            // Writing to a temporary file and then moving it over the target means a reader never
            // sees a half-written manifest. Any failure is logged and never thrown to the caller.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, ToJson());
            File.Move(tmp, path, overwrite: true);
            log.Info("Recording", $"RecordingSyncManifest: wrote {Path.GetFileName(path)} ({Files.Count} files)");
        }
        catch (Exception ex)
        {
            log.Error("Recording", "RecordingSyncManifest: could not write " + Path.GetFileName(path) + " — " + ex.Message);
        }
    }
}

/// <summary>
/// The timing constants of the recording flow, gathered so they are named once instead of
/// scattered through the recorder; derived values are computed from them rather than restated.
/// </summary>
public sealed record RecordingTimings
{
    /// <summary>How long an engine capture runs before frames it delivers are let to count.</summary>
    public TimeSpan WarmUp { get; init; } = TimeSpan.FromMilliseconds(700);

    /// <summary>The program fragment interval.</summary>
    public double FragmentSeconds { get; init; } = 5;

    /// <summary>How long a stop waits for the engine and the writers to finish before failing.</summary>
    public TimeSpan FinishTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>The disk guard's warning margin, in percent points.</summary>
    public int DiskWarningMarginPoints { get; init; } = 3;

    /// <summary>How often the disk guard measures the volume.</summary>
    public TimeSpan ReadoutInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>A writer silent for this long while frames arrive is behind: half the fragment
    /// interval.</summary>
    public TimeSpan WriterHealth => TimeSpan.FromSeconds(FragmentSeconds / 2);
}
