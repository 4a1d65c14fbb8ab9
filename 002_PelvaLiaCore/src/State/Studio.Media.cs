namespace PelvaLia.Core.State;

using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Media;

/// <summary>
/// The media library: its stills folder, where captures are written, phone
/// photos, and the stills item on program.
/// </summary>
public partial class Studio
{
    /// <summary>
    /// The library, created and loaded on first touch.
    /// </summary>
    public MediaLibrary Media
    {
        get
        {
            if (_media is not null) return _media;
            // The stills folder is read through a function on each use, so a changed setting
            // applies without rebuilding the library.
            _media = new MediaLibrary(
                () => NullIfBlank(Settings.StillsDirectory), ResolveStillsWriteDirectory,
                Log, Clock);
            // Load runs once, when the library is created on first touch.
            _media.Load();
            return _media;
        }
    }

    /// <summary>
    /// A whitespace-only path counts as unset.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Where a capture files its still: the stills folder, else the recording
    /// folder, else the operator's chooser. A folder found this way becomes the
    /// stills folder and is saved; when there is none the capture is marked as
    /// failed for lack of a folder.
    /// </summary>
    private string? ResolveStillsWriteDirectory()
    {
        // A configured folder is returned as is; the chooser is never shown.
        if (NullIfBlank(Settings.StillsDirectory) is { } configured) return configured;

        // The recording folder is tried before the chooser. A headless host, with no chooser set,
        // gets null.
        var picked = NullIfBlank(Settings.RecordingDirectory)
            ?? PickStillsFolder?.Invoke();
        if (picked is null)
        {
            // Settings are left unchanged; only the failure flag is set.
            StillCaptureFailedNoFolder = true;
            EvaluateChecklistHook?.Invoke();     // its folder question stands, unanswered
            return null;
        }
        Settings.StillsDirectory = picked;
        // The bookmark is reset every time the folder is set here.
        Settings.StillsDirectoryBookmark = null;
        StillCaptureFailedNoFolder = false;
        SettingsChanged();
        EvaluateChecklistHook?.Invoke();
        return picked;
    }

    /// <summary>The operator's folder chooser, hosted by a window that owns it.
    /// Null in a headless host.</summary>
    public Func<string?>? PickStillsFolder { get; set; }

    /// <summary>
    /// Whether the last still's capture found no folder to write into.
    /// </summary>
    public bool StillCaptureFailedNoFolder { get; private set; }

    /// <summary>Raised when the stills item on program changes.</summary>
    public event Action? MediaOnProgramChanged;

    /// <summary>
    /// Asks the checklist to look again, e.g. after the stills folder changed.
    /// </summary>
    public Action? EvaluateChecklistHook { get; set; }

    /// <summary>
    /// A phone's PHOTO button answered with bytes. Saved to the library with
    /// the device's name.
    /// </summary>
    private void OnCompanionPhoto(byte[] image, string filename, System.Guid deviceId)
    {
        // The name is null when there is no Companion service or no matching device; the photo is
        // still saved.
        var device = Companion?.Manager.RegisteredCameras
            .FirstOrDefault(c => c.DeviceId == deviceId)?.DeviceName;

        // The library is changed on the dispatcher.
        Dispatcher.Post(() =>
        {
            // On the dispatcher thread the Media getter may create and load the library before the
            // add.
            if (Media.AddData(image, filename, device) is null)
                Log.Warn("Media", "A phone photo was not saved: no stills folder");
        });
    }

    // -------- what is on program --------

    /// <summary>
    /// The on-program stills item, resolved by id against the library, or
    /// <b>null</b>.
    /// </summary>
    public MediaItem? MediaOnProgram
        => MediaOnProgramId is { } id ? _media?.Find(id) : null;

    /// <summary>The on-program stills item's id, or <c>null</c>.</summary>
    public System.Guid? MediaOnProgramId => _mediaOnProgramId;
}
