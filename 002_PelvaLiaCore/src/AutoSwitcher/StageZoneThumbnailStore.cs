using System.Collections.Concurrent;
using System.Text.Json;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Zone thumbnails and last readings stored on disk, with a per-zone revision counter.
/// </summary>
public sealed class StageZoneThumbnailStore(string directory, IZoneThumbnailRenderer? renderer = null)
{
    private readonly Dictionary<Guid, StageZoneReading> _readings = [];
    /// <summary>
    /// Set before loading so a missing or unreadable file is tried only once; the next save
    /// overwrites it.
    /// </summary>
    private bool _readingsLoaded;

    public string Directory { get; } = directory;

    private string Id(Guid g) => g.ToString("D").ToUpperInvariant();
    public string ThumbnailPath(Guid zoneId) => Path.Combine(Directory, Id(zoneId) + ".jpg");
    public string RawPath(Guid zoneId) => Path.Combine(Directory, Id(zoneId) + "-raw.jpg");
    public string ReadingsPath => Path.Combine(Directory, "readings.json");
    /// <summary>Whether a thumbnail file exists for the zone.</summary>
    public bool HasThumbnail(Guid zoneId) => File.Exists(ThumbnailPath(zoneId));

    /// <summary>Per-zone change counter.</summary>
    public Dictionary<Guid, int> Revision { get; } = [];

    private void Bump(Guid zoneId)
    {
        // The first bump for a zone gives 1.
        Revision[zoneId] = Revision.TryGetValue(zoneId, out var r) ? r + 1 : 1;
    }

    /// <summary>
    /// Last reading for a zone, loading stored readings on first use; null when absent.
    /// </summary>
    public StageZoneReading? Reading(Guid zoneId)
    {
        LoadReadingsIfNeeded();
        return _readings.TryGetValue(zoneId, out var r) ? r : null;
    }

    /// <summary>
    /// Stores and persists the reading; the revision is bumped only when its signals changed.
    /// </summary>
    public void RecordReading(Guid zoneId, StageZoneReading reading)
    {
        LoadReadingsIfNeeded();
        // The first reading for a zone always counts as changed.
        var changed = !_readings.TryGetValue(zoneId, out var prior) || !prior.SameSignals(reading);
        _readings[zoneId] = reading;
        // Saved even when signals match, so the stored CapturedAt stays current.
        SaveReadings();
        if (changed) Bump(zoneId);
    }

    private void LoadReadingsIfNeeded()
    {
        if (_readingsLoaded) return;
        _readingsLoaded = true;
        try
        {
            if (!File.Exists(ReadingsPath)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<Guid, StageZoneReading>>(File.ReadAllText(ReadingsPath), SwiftJson.SettingsOptions);
            if (loaded is not null)
                foreach (var (k, v) in loaded) _readings[k] = v;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private void SaveReadings()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            // Writing a temp file and then moving it over the target keeps a complete
            // readings.json if writing fails midway.
            var tmp = ReadingsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_readings, SwiftJson.Create(SwiftDateStyle.ReferenceSeconds, false)));
            File.Move(tmp, ReadingsPath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Renders a 320×180 thumbnail with the zone drawn in, plus a raw one without it, and writes both; returns the thumbnail path or null when nothing was rendered.
    /// </summary>
    public string? CaptureThumbnail(Guid zoneId, BgraFrame frame, StageZone zone)
    {
        if (renderer is null) return null;
        var bytes = renderer.RenderJpeg(frame, zone, 320, 180, ZoneThumbnailStyle.Default);
        // No thumbnail means no files are written and no revision bump.
        if (bytes is null) return null;
        // Write failures here reach the caller, unlike the readings save.
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllBytes(ThumbnailPath(zoneId), bytes);
        // If the raw render fails, the thumbnail is still kept and bumped, and an older raw file
        // may remain.
        var raw = renderer.RenderJpeg(frame, null, 320, 180, ZoneThumbnailStyle.Default);
        if (raw is not null)
            File.WriteAllBytes(RawPath(zoneId), raw);
        Bump(zoneId);
        return ThumbnailPath(zoneId);
    }

    /// <summary>Deletes both thumbnail files and the zone's reading; missing files and IO failures are ignored.</summary>
    public void DeleteThumbnail(Guid zoneId)
    {
        TryDelete(ThumbnailPath(zoneId));
        TryDelete(RawPath(zoneId));
        LoadReadingsIfNeeded();
        if (_readings.Remove(zoneId))
            SaveReadings();
        // Bumped even when nothing existed, so the revision changes on every delete.
        Bump(zoneId);
    }

    public void DeleteThumbnails(IEnumerable<Guid> zoneIds)
    {
        foreach (var id in zoneIds)
            DeleteThumbnail(id);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
