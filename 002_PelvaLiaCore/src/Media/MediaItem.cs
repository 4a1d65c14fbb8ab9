using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Media;

/// <summary>One entry in the media list: a captured snapshot or an imported
/// file, with its path on disk and any trim the program output plays it by.</summary>
public sealed class MediaItem
{
    /// <summary>Frame captures are written with this name prefix;
    /// <see cref="IsSnapshot"/> distinguishes them from imports.</summary>
    public const string CapturePrefix = "Capture_";

    /// <summary>Extensions treated as video rather than stills.</summary>
    public static readonly IReadOnlySet<string> VideoExtensions = new HashSet<string>(
        ["mp4", "mov", "m4v", "avi", "mkv", "webm", "wmv"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Everything the media manager picks up, dragged in or by its file
    /// dialog: stills and videos. Other file types are skipped.</summary>
    public static readonly IReadOnlyList<string> AddableExtensions =
        [".png", ".jpg", ".jpeg", ".heic", ".gif", ".tiff", ".tif", ".bmp",
         ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".webm", ".wmv"];

    /// <summary>
    /// The Id is saved in the sidecar, so an item keeps its identity across loads.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public string FilePath { get; set; } = "";

    /// <summary>When the item entered the library: a capture's moment, or an
    /// import's at the time.</summary>
    public DateTime DateAdded { get; init; }

    /// <summary>The name of the device that delivered this one, whose
    /// subfolder in the media folder holds its file. Null for the program's
    /// own captures and imports.</summary>
    public string? DeviceFolder { get; init; }

    /// <summary>Where a video starts playing, in seconds from its start.</summary>
    public double? VideoStartTime { get; set; }

    /// <summary>Where a video stops playing, in seconds from its start.</summary>
    public double? VideoEndTime { get; set; }

    /// <summary>
    /// This is derived from FilePath on every read, so it is never stored in the sidecar.
    /// </summary>
    [JsonIgnore]
    public bool IsVideo =>
        VideoExtensions.Contains(Path.GetExtension(FilePath).TrimStart('.'));

    /// <summary>
    /// A video named with the capture prefix counts as a video, not a snapshot. An import whose
    /// original name has the prefix counts as a snapshot.
    /// </summary>
    [JsonIgnore]
    public bool IsSnapshot => !IsVideo && Name.StartsWith(CapturePrefix, StringComparison.Ordinal);

    /// <summary>Whether the file behind this entry still exists on disk.</summary>
    [JsonIgnore]
    public bool FileExists => File.Exists(FilePath);

    /// <summary>Whether this entry is shown under a given media type.</summary>
    public bool Matches(MediaCategory c) => c switch
    {
        MediaCategory.Videos => IsVideo,
        MediaCategory.Snapshots => IsSnapshot,
        MediaCategory.Images => !IsVideo && !IsSnapshot,
        _ => true,
    };

    /// <summary>A readable description of what this file is, for display.</summary>
    public string KindLabel => IsVideo ? "Video" : IsSnapshot ? "Snapshot" : "Image";

    /// <summary>
    /// Where a file came from, named from its own filename: the program
    /// output's capture (`Capture_…`), a camera's (`Camera_…`, with the
    /// camera's part of the name as detail), or a file brought in by hand.
    /// A file a device delivered is named by its device instead.
    /// </summary>
    public (string Origin, string? Detail) Source()
    {
        // The device is checked first, so a device's file named "Capture_…" still shows as
        // Companion.
        if (DeviceFolder is { } device)
        {
            return ("Companion", device);
        }
        if (Name.StartsWith(CapturePrefix, StringComparison.Ordinal))
        {
            return ("Program Output", null);
        }
        if (Name.StartsWith("Camera_", StringComparison.Ordinal))
        {
            // The ".png" and the prefix are stripped, and then the last two underscore parts are
            // dropped. "Camera_Front_Left_A_B.png" gives "Front_Left". A stem with fewer than
            // three parts is kept whole.
            string stem = (Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? Name[..^4] : Name)["Camera_".Length..];
            var parts = stem.Split('_');
            return ("Camera", parts.Length > 2 ? string.Join("_", parts[..^2]) : stem);
        }
        return ("Imported from disk", null);
    }
}

/// <summary>
/// The media library: snapshots captured from the output and imported files,
/// with their trims and a small JSON sidecar of names and settings.
/// </summary>
public sealed partial class MediaLibrary
{
    /// <summary>The folder under the media folder the library keeps its own
    /// captures and metadata in.</summary>
    public const string FolderName = "Stills";

    public const string MetadataFile = "stills_metadata.json";

    /// <summary>Fired when the list changes — the window redraws on it.</summary>
    public event Action? Changed;

    /// <summary>The media root's path for reading — where the stills folder
    /// is looked for (the setting's changes land here live).</summary>
    private readonly Func<string?> _readDirectory;

    /// <summary>The root's path for writing — requested when a capture, an
    /// import or a drop actually needs it.</summary>
    private readonly Func<string?> _writeDirectory;

    private readonly ILog _log;

    private readonly IClock _clock;

    /// <summary>
    /// This lock guards _items and _loadedFrom. Changed and Save always run after it is released.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Load replaces this list as a whole instead of editing it in place.
    /// </summary>
    private List<MediaItem> _items = [];

    /// <summary>
    /// This is the stills folder the list was last loaded from, or null when there was no media
    /// folder.
    /// </summary>
    private string? _loadedFrom;

    public MediaLibrary(
        Func<string?> readDirectory,
        Func<string?> writeDirectory,
        ILog? log = null,
        IClock? clock = null)
    {
        _readDirectory = readDirectory;
        _writeDirectory = writeDirectory;
        _log = log ?? NullLog.Instance;
        _clock = clock ?? SystemClock.Instance;
    }

    public IReadOnlyList<MediaItem> Items
    {
        // A copy is returned, so callers can enumerate it while other threads add to the library.
        get { lock (_gate) { return [.. _items]; } }
    }

    public MediaItem? Find(Guid id)
    {
        lock (_gate)
        {
            return _items.FirstOrDefault(i => i.Id == id);
        }
    }

    /// <summary>An item's 1-based position in the library, or null when it
    /// isn't there.</summary>
    public int? Number(Guid id)
    {
        lock (_gate)
        {
            int i = _items.FindIndex(x => x.Id == id);
            return i >= 0 ? i + 1 : null;
        }
    }

    /// <summary>The captures subfolder under a media folder.</summary>
    private static string? StillsFolder(string? root, bool create)
    {
        // A blank or missing media folder means no stills folder at all, not a relative path.
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }
        string folder = Path.Combine(root, FolderName);
        if (create)
        {
            // Only the write path creates the folder. Reading never leaves an empty folder behind.
            Directory.CreateDirectory(folder);
        }
        return folder;
    }

    public void Load()
    {
        string? folder = StillsFolder(_readDirectory(), false);
        var loaded = new List<MediaItem>();
        if (folder is not null)
        {
            try
            {
                string file = Path.Combine(folder, MetadataFile);
                if (File.Exists(file))
                {
                    // A file holding JSON "null" deserializes to null, which is treated as an
                    // empty list.
                    loaded = JsonSerializer.Deserialize<List<MediaItem>>(File.ReadAllText(file), Json) ?? [];
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                _log.Warn("Media", "Could not read the media list: " + ex.Message);
                // An unreadable sidecar leaves the library empty, not half-filled.
                loaded = [];
            }
        }
        lock (_gate)
        {
            // Entries whose files are gone from disk are dropped on every load.
            _items = [.. loaded.Where(i => i.FileExists)];
            _loadedFrom = folder;
        }
        // This is raised after the lock is released, so a handler can read Items.
        Changed?.Invoke();
    }

    /// <summary>
    /// Picks up a changed media folder: the stills folder follows the media
    /// folder setting, and a list loaded from another folder is loaded again
    /// — left there, a change would read from the old folder and write its
    /// metadata into the new one. Call before anything that reads or grows
    /// the library.
    /// </summary>
    public void ReloadIfFolderChanged()
    {
        string? folder = StillsFolder(_readDirectory(), false);
        bool changed;
        lock (_gate)
        {
            // Paths are compared ignoring case. This is the same comparison IsContained uses.
            changed = !string.Equals(folder, _loadedFrom, StringComparison.OrdinalIgnoreCase);
        }
        if (changed)
        {
            // Load takes the lock itself, so it must be called outside it.
            Load();
        }
    }

    /// <summary>Where new captures, imports and drops go: resolved at write
    /// time, the folder created, and the library reloaded when it was loaded
    /// from another folder.</summary>
    private string? WriteFolder()
    {
        string? folder;
        try
        {
            // Errors from creating the folder are caught here. A missing folder is reported as
            // null.
            folder = StillsFolder(_writeDirectory(), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error("Media", "Could not create the stills folder: " + ex.Message, ex);
            return null;
        }
        if (folder is null)
        {
            _log.Warn("Media", "No folder for new media");
            return null;
        }
        bool changed;
        lock (_gate)
        {
            changed = !string.Equals(folder, _loadedFrom, StringComparison.OrdinalIgnoreCase);
        }
        if (changed)
        {
            // The library reloads before anything is added. Otherwise the new item would join the
            // old folder's list, and that list would be saved into the new folder.
            Load();
        }
        return folder;
    }

    /// <summary>
    /// Copies a file into the library folder under a unique name. Null (and
    /// a diagnostic) when the file is missing, there's no folder to copy
    /// into, or the copy fails.
    /// </summary>
    public MediaItem? AddFile(string sourcePath)
    {
        if (!File.Exists(sourcePath))
        {
            _log.Warn("Media", "Add: no file at " + sourcePath);
            return null;
        }
        string? folder = WriteFolder();
        if (folder is null)
        {
            return null;
        }
        string filename = Path.GetFileName(sourcePath);
        // The GUID prefix keeps two imports with the same name from colliding. Name keeps the bare
        // filename for display.
        string dest = Path.Combine(folder, $"{Guid.NewGuid().ToString().ToUpperInvariant()}_{filename}");
        try
        {
            // Without overwrite, an existing destination throws and is logged, so no file is
            // replaced.
            File.Copy(sourcePath, dest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error("Media", "Failed to copy media: " + ex.Message, ex);
            return null;
        }
        var item = new MediaItem { Name = filename, FilePath = dest, DateAdded = _clock.UtcNow };
        return Append(item);
    }

    /// <summary>Imports a batch of file paths.</summary>
    public IReadOnlyList<MediaItem> AddFiles(IEnumerable<string> paths) =>
        paths.Select(AddFile).OfType<MediaItem>().ToList();

    /// <summary>Writes received bytes into the library folder under a safe
    /// name it assigns; null (and a diagnostic) when there's no folder.</summary>
    public MediaItem? AddData(ReadOnlySpan<byte> data, string filename, string? deviceName = null)
    {
        string? root = WriteFolder();
        if (root is null)
        {
            return null;
        }
        string folder = root;
        if (deviceName is not null)
        {
            // One subfolder per device, named from its greeting — sanitized
            // like any other received name and contained like the file name
            // itself, both being open to a sender.
            folder = Path.Combine(root, NetworkFilename.DeviceFolderName(deviceName));
            // A device name such as ".." is trimmed to nothing and falls back to "Companion". The
            // check still refuses any folder outside the root.
            if (!NetworkFilename.IsContained(folder, root))
            {
                _log.Error("Media", "Refused a device folder that escapes the media folder");
                return null;
            }
            // A failure here is only logged. The write below then fails and returns null.
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Error("Media", "Failed to create a device folder: " + ex.Message, ex);
            }
        }
        // A name that sanitizes to nothing is saved as "capture".
        string name = NetworkFilename.Sanitized(filename, "capture");
        string dest = Path.Combine(folder, $"{Guid.NewGuid().ToString().ToUpperInvariant()}_{name}");
        if (!NetworkFilename.IsContained(dest, folder))
        {
            // Unreachable behind Sanitized, but a file must live where the
            // folder says it does.
            _log.Error("Media", "Refused a filename that escapes the media folder");
            return null;
        }
        try
        {
            File.WriteAllBytes(dest, data.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error("Media", "Failed to save media: " + ex.Message, ex);
            return null;
        }
        return Append(new MediaItem { Name = name, FilePath = dest, DateAdded = _clock.UtcNow, DeviceFolder = deviceName });
    }

    /// <summary>The destination for a file a producer is about to write: a
    /// fresh unique filename in the library folder. Null when there's no
    /// folder. The item follows through <see cref="AddWritten"/> once the
    /// file exists — video records ask-then-write, the write being too long
    /// to block on.</summary>
    public string? PathForNew(string filename)
    {
        string? folder = WriteFolder();
        if (folder is null)
        {
            return null;
        }
        // The producer's name goes through the same sanitizing as a received one.
        return Path.Combine(folder, $"{Guid.NewGuid().ToString().ToUpperInvariant()}_{NetworkFilename.Sanitized(filename, "capture")}");
    }

    /// <summary>Registers a file a producer has since written — the second
    /// half of ask-then-write. Null when the file isn't there, e.g. a
    /// cancelled recording.</summary>
    public MediaItem? AddWritten(string path, string name) =>
        File.Exists(path)
            ? Append(new MediaItem { Name = name, FilePath = path, DateAdded = _clock.UtcNow })
            : null;

    private MediaItem Append(MediaItem item)
    {
        lock (_gate)
        {
            // The item is added under the lock, but saving and notifying happen after it is
            // released.
            _items.Add(item);
        }
        Save();
        Changed?.Invoke();
        return item;
    }

    public void Rename(Guid id, string name)
    {
        MediaItem? item = Find(id);
        // Blank names are ignored, and other names are stored trimmed.
        if (item is null || string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        // Since IsSnapshot reads Name, renaming to or from the capture prefix moves an item
        // between Snapshots and Images.
        item.Name = name.Trim();
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// Sets a video's start or end trim point, in seconds from its start.
    /// A negative or non-finite value, or none, clears it.
    /// </summary>
    public void SetTrim(Guid id, bool start, double? seconds)
    {
        MediaItem? item = Find(id);
        if (item is null)
        {
            return;
        }
        // Values such as -1, NaN and infinity all clear the trim. Start and end are not checked
        // against each other.
        double? value = seconds is >= 0 && double.IsFinite(seconds.Value) ? seconds : null;
        if (start)
        {
            item.VideoStartTime = value;
        }
        else
        {
            item.VideoEndTime = value;
        }
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// Properties are camelCase, and null trims and device folders are left out of the written
    /// file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
