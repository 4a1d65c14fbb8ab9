using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Platform;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.State;

/// <summary>
/// What <see cref="Studio"/> knows about the camera pool and the program bus, in the shape the Cameras
/// screen wants it. It reads <b>live</b>: the engines are queried on demand and the two events rebuild every
/// property, so the screen never holds its own copy that could go stale.
/// </summary>
public sealed class StudioCameraLiveState : ICameraLiveState, IDisposable
{
    private readonly Studio _s;
    private readonly IAppTimer _timer;

    public StudioCameraLiveState(Studio studio)
    {
        _s = studio;

        _s.PropertyChanged += OnStudioChanged;
        _s.Cameras.CollectionChanged += OnCamerasChanged;

        // Connection, frame rate and frame size do not raise anything, so poll on the engine's own cadence
        // — the same one that sweeps it, so an NDI source that goes quiet shows up without anyone pressing
        // anything.
        _timer = _s.Timers.Create(() => Changed?.Invoke());
        // The sweep interval is floored at 0.1 s, so a zero or negative HealthSweepSeconds polls
        // every 100 ms instead of handing the timer a zero period.
        var sweep = TimeSpan.FromSeconds(Math.Max(0.1, _s.Engine.Ndi.HealthSweepSeconds));
        // The first tick comes one sweep after construction, then once per sweep.
        _timer.Start(sweep, sweep);
    }

    /// <summary>Raised when any live fact changes; the screen rebuilds its rows.</summary>
    public event Action? Changed;

    /// <summary>
    /// Any studio property change, whatever its name, rebuilds every row.
    /// </summary>
    private void OnStudioChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Changed?.Invoke();

    private void OnCamerasChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Changed?.Invoke();

    /// <summary>
    /// What kind of device <paramref name="id"/> is, as the row reports it. A companion link wins, then the
    /// live source, then the discovery lists.
    /// </summary>
    private CameraSourceType TypeOf(Guid id)
    {
        // A companion id is typed Companion even while its link is down, because the saved device
        // names still hold it.
        if ((_s.CompanionSourceIds?.Invoke().Contains(id) ?? false) ||
            _s.Settings.CompanionDeviceNames.ContainsKey(id))
        {
            return CameraSourceType.Companion;
        }

        var source = _s.Source(id);
        if (source is not null)
        {
            // Any source kind not listed here reports as NDI.
            return source.Kind switch
            {
                SourceKind.Local => CameraSourceType.Local,
                SourceKind.Screen => CameraSourceType.ScreenCapture,
                SourceKind.Companion => CameraSourceType.Companion,
                _ => CameraSourceType.Ndi,
            };
        }

        var provider = _s.Sources;
        if (provider is not null)
        {
            // Only reached when the engine has no source for the id, so a known but stopped device
            // still gets its real kind.
            if (provider.LocalCameras.Any(c => c.Id == id)) return CameraSourceType.Local;
            if (provider.Displays.Any(d => d.Id == id)) return CameraSourceType.ScreenCapture;
        }
        // An id found nowhere is treated as NDI.
        return CameraSourceType.Ndi;
    }

    /// <summary>Whether the device is actually connected — the row's status line.</summary>
    private bool IsConnected(Guid id, CameraSourceType type)
    {
        // Companion connection comes only from the link list; engine status is not consulted.
        if (type == CameraSourceType.Companion)
        {
            // A phone is connected while its link is in the companion list.
            return _s.CompanionSourceIds?.Invoke().Contains(id) ?? false;
        }

        // The engine's own per-source state first: it distinguishes "plugged in and streaming" from "known
        // but not running", which the discovery lists conflate.
        var engine = _s.Source(id);
        if (engine is not null)
        {
            // When the engine has the source, only Active counts as connected and the discovery
            // lists are not consulted.
            return engine.Status == SourceStatus.Active;
        }

        var provider = _s.Sources;
        // A local camera must also report available; a display or NDI source only has to be
        // listed.
        return type switch
        {
            CameraSourceType.Local => provider?.LocalCameras.Any(c => c.Id == id && c.IsAvailable) ?? false,
            CameraSourceType.ScreenCapture => provider?.Displays.Any(d => d.Id == id) ?? false,
            _ => provider?.NdiSources.Any(n => n.Id == id) ?? false,
        };
    }

    // ----------------------------------------------------------------- state

    /// <inheritdoc/>
    public IReadOnlyList<CameraSourceInfo> Sources
    {
        get
        {
            var ptz = _s.Ptz;
            var settings = _s.Settings;
            var rows = new List<CameraSourceInfo>();
            // The camera list is copied first, so the collection can change without breaking the
            // loop.
            foreach (var camera in _s.Cameras.ToList())
            {
                var type = TypeOf(camera.Id);
                var connected = IsConnected(camera.Id, type);

                // The size line: what the feed says it is. A device that has shown nothing yet has no size,
                // so the row omits the line rather than invent one.
                var hasSize = _s.ProgramSources?.TryGetFrameSize(camera.Id, out var width, out var height) ?? false;
                // The name is the saved name, then the camera's own name, then empty.
                rows.Add(new CameraSourceInfo(
                    Id: camera.Id,
                    SourceName: settings.SavedSourceNames.GetValueOrDefault(camera.Id) ?? camera.Name ?? "",
                    Type: type, IsConnected: connected,
                    IsPtzCapable: ptz?.IsPtzCapable(camera.Id) ?? false,
                    IsVirtualPtz: ptz?.VirtualPtz.IsFixedActive(camera.Id) ?? false,
                    IsGraphicContent: camera.IsGraphicContent,
                    IsCompanion: type == CameraSourceType.Companion,
                    AlwaysAvailable: settings.AlwaysAvailableSources.GetValueOrDefault(camera.Id),
                    IsPortraitMode: settings.SourcePortraitMode.GetValueOrDefault(camera.Id),
                    HasFrame: hasSize,
                    Fps: _s.SourceFps(camera.Id),
                    MinimumFps: _s.MinimumFpsFor(camera.Id),
                    IsMuted: _s.IsSourceMuted(camera.Id),
                    QualityScore: _s.FrameQualityScore(camera.Id),
                    IsRunning: _s.Source(camera.Id) is not null));
            }

            // A guest attendee is a source once they have joined, so the switcher shows *their face* next
            // to the studio cameras — the whole point of the feature (spec 4.6).
            if (_s.GuestsIfCreated is { } guests && _s.ModuleUnlocked("remoteGuests"))
            {
                // Guest rows appear only when the guest engine exists and the module is unlocked,
                // after all cameras, in slot-number order.
                foreach (var slot in guests.Slots.Slots.OrderBy(g => g.Number))
                {
                    // An unbound slot has no guest, so it shows disconnected and unmuted.
                    var guest = slot.BoundGuestId is { } name ? guests.Directory.Guest(name) : null;
                    var live = guests.FrameFor(slot.Id) is not null;
                    rows.Add(new CameraSourceInfo(
                        Id: slot.Id,
                        SourceName: slot.Invitee.Name.Length > 0 ? $"{slot.DisplayNumber} {slot.Invitee.Name}" : slot.DisplayNumber,
                        Type: CameraSourceType.GuestSlot,
                        IsConnected: guest?.IsConnected ?? false,
                        IsPtzCapable: false, IsVirtualPtz: false, IsGraphicContent: false,
                        IsCompanion: false, AlwaysAvailable: false,
                        IsPortraitMode: false, HasFrame: live,
                        Fps: 0, MinimumFps: 0, IsMuted: guest?.IsMutedByHost ?? false,
                        IsRunning: live));
                }
            }
            return rows;
        }
    }

    /// <inheritdoc/>
    public CameraProgramState Program
    {
        get
        {
            var active = _s.OnAirSourceIds().ToHashSet();

            // What the auto switcher is counting down towards, so the screen can draw the timer
            // (spec 4.5). Null when there is no switcher or it has no next source.
            IReadOnlyDictionary<Guid, double>? timers = null;
            // Only when a switcher exists and has a next source; the map then holds that one
            // entry.
            if (_s.ProgramAutoSwitcher is { NextSourceId: { } next } auto)
            {
                timers = new Dictionary<Guid, double> { [next] = auto.CountdownSeconds };
            }
            // Preview-only mode is always off here.
            return new CameraProgramState(active, _s.CommandOverrideSourceId, timers);
        }
    }

    /// <inheritdoc/>
    public string? ShortcutLabel(Guid id) => _s.CameraShortcutLabel?.Invoke(id);

    /// <inheritdoc/>
    public void Dispose()
    {
        _s.PropertyChanged -= OnStudioChanged;
        _s.Cameras.CollectionChanged -= OnCamerasChanged;
        _timer.Stop();
    }
}

/// <summary>
/// The Cameras screen's actions, backed by <see cref="Studio"/>. Each settings change ends with
/// <c>SettingsChanged()</c>.
/// </summary>
public sealed class StudioCameraCommands : ICameraCommands
{
    private readonly Studio _s;
    public StudioCameraCommands(Studio studio) => _s = studio;

    /// <inheritdoc/>
    public void ToggleOverride(Guid id)
    {
        // Toggling the current override clears it; any other id replaces it, so at most one
        // override exists.
        _s.CommandOverrideSourceId = _s.CommandOverrideSourceId == id ? null : id;
        // A cut takes down a default screen the operator raised, as switch_camera does.
        _s.Fallback.SetLive();
        _s.Changed();
    }

    /// <inheritdoc/>
    public void RemoveCamera(Guid id, bool autoReconnect)
    {
        var settings = _s.Settings;
        // The override is cleared before the source stops, so it never points at a removed camera.
        if (_s.CommandOverrideSourceId == id) _s.CommandOverrideSourceId = null;
        _s.Sources?.Stop(id);

        // Out of both ways a source gets back in — the NDI list and the local-camera / display lists —
        // then out of the group and into the bin the Cameras screen draws.
        settings.ActiveNDISources.Remove(id);
        settings.ActiveLocalCameraIds.Remove(id);
        settings.ActiveScreenCaptureIds.Remove(id);
        // Without auto-reconnect the id is kept in the removed list, at most once, which keeps it
        // out of the pending-new nudges.
        if (!autoReconnect && !settings.RemovedNDISourceIds.Contains(id)) settings.RemovedNDISourceIds.Add(id);
        settings.PoolRemovedCameraIds.Add(id);
        _s.AssignCamera(id, Models.CameraGroup.Unassigned);
        _s.SettingsChanged();
    }

    /// <inheritdoc/>
    public void SetPreviewThrottle(PreviewPowerMode mode)
    {
        _s.Settings.PreviewPowerMode = mode;
        _s.SettingsChanged();
    }

    /// <inheritdoc/>
    public void AddToAutoSwitcherPool(Guid id)
    {
        // Leaving the removed bin comes first; with no active scene, only this settings change
        // happens.
        _s.Settings.PoolRemovedCameraIds.Remove(id);
        _s.ActiveScene?.AddSourceToAutoScene(id);
        _s.SettingsChanged();
    }
}
