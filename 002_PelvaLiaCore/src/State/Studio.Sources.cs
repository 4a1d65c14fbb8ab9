using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.State;

/// <summary>The studio's cameras: the attached source provider, which sources run, what each
/// one delivers, and the camera memory (group, number, names, last seen) kept in the settings.</summary>
public partial class Studio
{
    private CameraHealthMonitor? _cameraHealth;
    private IAppTimer? _cameraHealthTimer;

    /// <summary>The source boundary the host attached; null until then.</summary>
    public IVideoSourceProvider? Sources => _sources;

    /// <summary>The running source for a camera, or null when none runs.</summary>
    public IVideoSource? Source(Guid id) => _sources?.GetSource(id);

    /// <summary>A connected companion camera's last frame size; set while the companion runs.</summary>
    public Func<Guid, (double Width, double Height)?>? CompanionFrameSize { get; private set; }

    /// <summary>A companion camera's current frame rate; set while the companion runs.</summary>
    public Func<Guid, double?>? CompanionFps { get; private set; }

    /// <summary>The companion cameras' source ids; set while the companion runs.</summary>
    public Func<IReadOnlyList<Guid>>? CompanionSourceIds { get; private set; }

    /// <summary>The shortcut a camera is cut with ("1", "Shift+2"), for labels; set by the host.</summary>
    public Func<Guid, string?>? CameraShortcutLabel { get; set; }

    private readonly NewCameraDetector _newCameras = new();
    private double _sourcesAttachedAt;

    /// <summary>Adopts the host's source provider: discovery starts, the sources the settings
    /// keep active are started, and every change to the catalog is sorted into cameras known
    /// from before (started at once) and new ones (offered to the operator).</summary>
    public void AttachSources(IVideoSourceProvider sources)
    {
        _sources = sources;
        _sourcesAttachedAt = Clock.Monotonic.TotalSeconds;
        sources.SourcesChanged += _ => Dispatcher.Post(OnSourcesChanged);
        sources.StartNdiDiscovery();
        // The saved network cameras and the local cameras are listed, so both start with the rest.
        SyncNetworkCameras();
        (sources as ISourceRefresh)?.RefreshLocalCameras();
        RefreshSources();
    }

    private void OnSourcesChanged()
    {
        if (_sources is not { } catalog) return;
        var remembered = Settings.RememberedCameraIds();
        var result = _newCameras.Detect(
            catalog.NdiSources.Select(n => n.Id).Concat(catalog.LocalCameras.Select(c => c.Id)),
            id => Settings.RemovedNDISourceIds.Contains(id) || Settings.HiddenLocalCameraIds.Contains(id),
            remembered.Contains,
            Clock.Monotonic.TotalSeconds - _sourcesAttachedAt);
        // A camera known from an earlier session comes back on by itself.
        foreach (var id in result.AutoStart)
        {
            var active = catalog.LocalCameras.Any(c => c.Id == id) ? Settings.ActiveLocalCameraIds : Settings.ActiveNDISources;
            if (!active.Contains(id)) active.Add(id);
        }
        if (result.AutoStart.Count > 0) SettingsChanged();
        RefreshSources();
        // A new source is offered to the operator once.
        if (result.PendingNew.Count(_offeredNdiSources.Add) > 0) NewNdiSourcesFound?.Invoke();
    }

    /// <summary>Raised when discovery finds an NDI source the studio has never seen.</summary>
    public event Action? NewNdiSourcesFound;

    /// <summary>Stamps the remembered cameras that are discovered now as seen, starts the active
    /// sources and rebuilds the camera list. A camera never seen before stays unknown until the
    /// operator takes it.</summary>
    public void RefreshSources()
    {
        if (_sources is { } catalog)
        {
            var remembered = Settings.RememberedCameraIds();
            foreach (var n in catalog.NdiSources.Where(n => remembered.Contains(n.Id))) NoteCameraSeen(n.Id, n.Name, save: false);
            foreach (var c in catalog.LocalCameras.Where(c => remembered.Contains(c.Id))) NoteCameraSeen(c.Id, c.Name, save: false);
        }
        StartActiveSources();
        RebuildCameras();
    }

    /// <summary>Starts every source the settings keep active that is available and not yet
    /// running: NDI receivers, local cameras and screen captures.</summary>
    public void StartActiveSources()
    {
        if (_sources is not { } catalog) return;
        foreach (var id in Settings.ActiveNDISources.ToList())
        {
            if (catalog.GetSource(id) is not null) continue;
            if (catalog.NdiSources.FirstOrDefault(n => n.Id == id) is not { } ndi) continue;
            TryStart(() => catalog.StartNdiReceiver(ndi.Name, ndi.UrlAddress, Settings.SourceLowBandwidth.GetValueOrDefault(id)), ndi.Name);
            if (catalog.GetSource(id) is not null) DetectPtz(ndi);
        }
        foreach (var id in Settings.ActiveLocalCameraIds.ToList())
        {
            if (catalog.GetSource(id) is not null || Settings.HiddenLocalCameraIds.Contains(id)) continue;
            if (catalog.LocalCameras.Any(c => c.Id == id)) TryStart(() => catalog.StartLocalCamera(id), id.ToString());
        }
        foreach (var id in Settings.ActiveScreenCaptureIds.ToList())
        {
            if (catalog.GetSource(id) is not null) continue;
            if (catalog.Displays.Any(d => d.Id == id)) TryStart(() => catalog.StartDisplay(id), id.ToString());
        }
    }

    /// <summary>Tells PTZ about a running NDI receiver, with the receiver's own PTZ answer where the
    /// platform has one; without one nothing is decided yet.</summary>
    private void DetectPtz(DiscoveredNdiSource ndi) =>
        _ptz?.DetectCapability(ndi.Id, ndi.Name, ndi.UrlAddress ?? "", _ptzNdi?.ChannelFor(ndi.Id)?.IsSupported);

    /// <summary>Tells PTZ about every running NDI receiver again: a receiver's PTZ answer comes with
    /// the connection's metadata, after it starts, and PTZ's own throttle decides when it is asked.</summary>
    public void DetectRunningNdiPtz()
    {
        if (_sources is { } catalog)
            foreach (var ndi in catalog.NdiSources.Where(n => catalog.GetSource(n.Id) is not null)) DetectPtz(ndi);
    }

    private void TryStart(Func<IVideoSource> start, string name)
    {
        // One source failing to open must not keep the others from starting.
        try { start(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Warn("Cameras", $"Could not start {name}: {ex.Message}");
        }
    }

    /// <summary>Keeps an NDI source among the active ones and starts it.</summary>
    public void MarkNdiSourceActive(Guid id)
    {
        if (!Settings.ActiveNDISources.Contains(id)) Settings.ActiveNDISources.Add(id);
        Settings.RemovedNDISourceIds.Remove(id);
        StartActiveSources();
        SettingsChanged();
    }

    /// <summary>Keeps a local camera among the active ones and starts it.</summary>
    public void MarkLocalCameraActive(Guid id)
    {
        if (!Settings.ActiveLocalCameraIds.Contains(id)) Settings.ActiveLocalCameraIds.Add(id);
        StartActiveSources();
        SettingsChanged();
    }

    /// <summary>Frames per second the camera delivers now: its running source, else its
    /// companion feed, else 0.</summary>
    public double SourceFps(Guid id) => Source(id)?.CurrentFps ?? CompanionFps?.Invoke(id) ?? 0;

    /// <summary>The camera's own minimum frame rate, else the global one.</summary>
    public double MinimumFpsFor(Guid id) =>
        Settings.PerCameraMinimumFPS.TryGetValue(id, out var fps) ? fps : Settings.MinimumFPS;

    /// <summary>Whether the camera can go on air now: a running source with a picture, a
    /// connected companion camera with frames, a guest feed, or a source marked always available.</summary>
    public bool IsSourceUsable(Guid id) =>
        Settings.AlwaysAvailableSources.GetValueOrDefault(id)
        || Source(id) is { IsRunning: true, LatestFrame: not null }
        || CompanionFrameSize?.Invoke(id) is not null
        || GuestFrameOf(id) is not null;

    /// <summary>The auto switcher's camera pool: every camera placed in a group that was not
    /// taken out of the pool, in group and number order.</summary>
    public IReadOnlyList<Guid> CameraPool() =>
        Settings.SourceGroups
            .Where(p => p.Value.IsAssigned() && !Settings.PoolRemovedCameraIds.Contains(p.Key))
            .OrderBy(p => p.Value.Priority())
            .ThenBy(p => Settings.SourceCameraNumbers.GetValueOrDefault(p.Key))
            .Select(p => p.Key)
            .ToList();

    /// <summary>Places a camera in a group under a number: the given one, else its current one
    /// when free there, else the first free. Unassigned clears both.</summary>
    public void AssignCamera(Guid id, CameraGroup group, int? number = null)
    {
        if (!group.IsAssigned())
        {
            Settings.SourceGroups.Remove(id);
            Settings.SourceCameraNumbers.Remove(id);
        }
        else
        {
            var used = CameraStripViewModel.UsedNumbersIn(Settings, group, id);
            var current = Settings.SourceCameraNumbers.GetValueOrDefault(id);
            Settings.SourceGroups[id] = group;
            Settings.SourceCameraNumbers[id] = number
                ?? (current > 0 && !used.Contains(current) ? current : CameraNumbering.FirstFreePickerNumber(used));
            AddAutoSceneRow(id);
        }
        Settings.SourceLastSeen.TryAdd(id, DateTime.UtcNow);
        RebuildCameras();
        SettingsChanged();
    }

    /// <summary>Gives a camera a row of its own in the active auto scene, as the New Camera pane
    /// does, to hold its stage zones.</summary>
    private void AddAutoSceneRow(Guid id)
    {
        if (ActiveScene is not { IsAutoScene: true } scene || scene.Sources.Any(x => x.SourceId == id)) return;
        scene.Sources.Add(new SceneSource { SourceId = id, ZIndex = scene.Sources.Count == 0 ? 0 : scene.Sources.Max(x => x.ZIndex) + 1 });
        TriggerAutosave();
    }

    /// <summary>Stamps a camera as seen now and remembers the name it reported.</summary>
    public void NoteCameraSeen(Guid id, string? name) => NoteCameraSeen(id, name, save: true);

    private void NoteCameraSeen(Guid id, string? name, bool save)
    {
        Settings.SourceLastSeen[id] = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(name)) Settings.SavedSourceNames[id] = name;
        if (save) SettingsChanged();
    }

    /// <summary>The operator's own name for a camera; blank restores the device name.</summary>
    public void SetCameraCustomName(Guid id, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) Settings.SourceCustomNames.Remove(id);
        else Settings.SourceCustomNames[id] = name.Trim();
        RebuildCameras();
        SettingsChanged();
    }

    /// <summary>Forgets everything remembered about a camera and stops it.</summary>
    public void ForgetCamera(Guid id)
    {
        _sources?.Stop(id);
        var s = Settings;
        s.SourceGroups.Remove(id);
        s.SourceCameraNumbers.Remove(id);
        s.SourceCustomNames.Remove(id);
        s.SourceIsGraphicContent.Remove(id);
        s.SavedSourceNames.Remove(id);
        s.SourceLastSeen.Remove(id);
        s.AlwaysAvailableSources.Remove(id);
        s.CompanionDeviceNames.Remove(id);
        s.CompanionParentIds.Remove(id);
        s.ActiveNDISources.Remove(id);
        s.ActiveLocalCameraIds.Remove(id);
        s.ActiveScreenCaptureIds.Remove(id);
        s.PoolRemovedCameraIds.Remove(id);
        foreach (var scene in Scenes) scene.RemoveSourceFromAutoScene(id);
        RebuildCameras();
        SettingsChanged();
    }

    // ---- camera health ----

    /// <summary>Samples every pool camera's frame rate once a second, so the camera health
    /// readouts and the control API have a window to summarise.</summary>
    public CameraHealthMonitor CameraHealth => _cameraHealth ??= new CameraHealthMonitor(
        CameraPool, SourceFps, id => Source(id)?.LatestFrame is not null || CompanionFrameSize?.Invoke(id) is not null);

    public void StartCameraHealth()
    {
        _cameraHealthTimer ??= Timers.Create(() => Dispatcher.Post(() => CameraHealth.Sample(Clock.Monotonic.TotalSeconds)));
        _cameraHealthTimer.Start(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void StopCameraHealth() => _cameraHealthTimer?.Stop();

    /// <summary>Feeds the auto switcher what it reads about each camera from the live sources:
    /// frame rate, availability, mute and the pool.</summary>
    public void WireAutoSwitcherInputs()
    {
        var inputs = AutoSwitcher.Inputs;
        inputs.GetFps = SourceFps;
        inputs.GetAllSourceIds = CameraPool;
        inputs.IsSourceMuted = IsSourceMuted;
        inputs.IsLiveSourceId = IsSourceUsable;
        inputs.IsSourceAvailable = id => !IsSourceUsable(id) ? FilterReason.NoFrames
            : SportsCameraAllows(id) ? null : FilterReason.SportsRule;
        inputs.GetAudioLevel = () => _audioEngine is { IsRunning: true } e
            ? Math.Max(e.Mixer.ProcessedLeft, e.Mixer.ProcessedRight)
            : null;
    }
}
