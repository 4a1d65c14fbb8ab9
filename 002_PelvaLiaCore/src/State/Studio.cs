namespace PelvaLia.Core.State;

using PelvaLia.Core.Audio;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Recording;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Creators;
using System.Reflection;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>The central application state: settings, scenes, overlays, recording, output and
/// remote control. One instance for the whole app.</summary>
public partial class Studio : ObservableObject, IDisposable
{
    public void SaveSportsAudio(SportsAudioSettings s)
    {
        // The JSON is persisted even with no audio engine; the live mixer is updated only when one
        // exists.
        this.Settings.SportsAudio = s.ToJson();
        AudioEngine?.Mixer.SetSports(s);
        SettingsChanged();
    }

    // MARK: - Per-camera named inputs
    public NamedInputSet? NamedInputs(string deviceName)
    {
        if (this.Settings.NamedInputsByDevice.TryGetValue(deviceName, out var json))
        {
            return NamedInputSet.FromJson(json);
        }

        return null;
    }

    public void SaveNamedInputs(string deviceName, NamedInputSet set)
    {
        this.Settings.NamedInputsByDevice[deviceName] = set.ToJson();
        SettingsChanged();
        // Only the currently selected device is reselected, so the new set takes effect live.
        if (AudioEngine?.SelectedName == deviceName)
        {
            AudioEngine.SelectInputDevice(deviceName, false);
        }
    }

    public void ApplyNamedInput(string deviceName, NamedInput input)
    {
        var set = NamedInputs(deviceName);
        // With no saved set for the device nothing is persisted, but the input is still applied
        // live.
        if (set is not null)
        {
            var index = set.Inputs.FindIndex(n => n.Id == input.Id);
            // An input id not in the set leaves it unchanged; the set is still re-saved and the
            // input still applied.
            if (index >= 0)
            {
                set.Inputs[index] = input;
            }

            this.Settings.NamedInputsByDevice[deviceName] = set.ToJson();
            SettingsChanged();
        }

        AudioEngine?.Pipeline.ApplyNamedInput(input);
    }

    // MARK: - Auto-director video

    /// <summary>The OS pointer in desktop coordinates — for the director's "recent activity"
    /// signal; null when unavailable.</summary>
    public Func<(double X, double Y)?>? DesktopPointer { get; set; }

    /// <summary>The foreground application name, or null when unavailable.</summary>
    public Func<string?>? ForegroundAppName { get; set; }

    /// <summary>Whether a keyboard key or an extra mouse button is currently held (only this
    /// momentary held/not-held state).</summary>
    public Func<bool>? DesktopKeyOrClick { get; set; }

    /// <summary>The typed auto-director settings, decoded from the saved JSON blob.</summary>
    public AutoDirectSettings AutoDirectSettings
        => AutoDirectSettings.Parse(this.Settings.CreatorAutoDirect);

    /// <summary>The auto-director engine — created on demand from the app's wiring.</summary>
    public CreatorDirector CreatorDirector =>
        _director ??= new CreatorDirector(new CreatorDirectorHost
        {
            Settings = () => AutoDirectSettings,
            Unlocked = () => ModuleUnlocked("creatorAutoDirect"),
            Now = () => Clock.Monotonic.TotalSeconds,
            Pointer = () => DesktopPointer?.Invoke(),
            ForegroundApp = () => ForegroundAppName?.Invoke(),
            TakeKeyOrClick = () => DesktopKeyOrClick?.Invoke() ?? false,
            SpeechLevel = () =>
                AudioEngine?.Mixer is { } m ? (m.ProcessedLeft + m.ProcessedRight) / 2d : 0,
            SceneIds = () => this.Scenes.Select(s => s.Id).ToHashSet(),
            ActiveSceneId = () => ActiveSceneId,
            ActivateScene = id => ActivateScene(id),
            Engine = () => ProgramAutoSwitcher,
            Changed = Changed,
        });

    /// <summary>Re-read the settings and start/stop the director — call after a settings save,
    /// and on app start.</summary>
    public void RefreshAutoDirect()
    {
        var d = CreatorDirector;
        d.Refresh();
        // The timer is stopped, not dropped, so a later refresh reuses it.
        if (!d.IsRunning) { _directorTimer?.Stop(); return; }
        var seconds = d.IntervalSeconds;
        _directorTimer ??= Timers.Create(() => CreatorDirector.Tick());
        // Restart the timer only when the interval really changed. A running timer with the same
        // period (within half a millisecond) is left alone, so a refresh after each settings save
        // does not reset its phase.
        if (_directorTimer.IsRunning
            && Math.Abs(seconds - _directorInterval) < 0.0005) return;
        _directorInterval = seconds;
        _directorTimer.Start(
            TimeSpan.FromSeconds(seconds),
            TimeSpan.FromSeconds(seconds));
    }

    // MARK: - Auto-Frame

    /// <summary>The vision factory: no factory = Auto-Frame inert.</summary>
    public Func<IVisionAnalyzer?>? AutoFrameVision { get; set; }

    /// <summary>The Auto-Frame service (per-source framing crops): created on demand,
    /// wired to the current settings and camera feeds.</summary>
    public AutoFrameService AutoFrame => _autoFrame ??= CreateAutoFrame();

    /// <summary>The Auto-Frame engine wired to the app's live state.</summary>
    private AutoFrameService CreateAutoFrame()
    {
        var engine = new AutoFrameService(Timers, null)
        {
            Settings = () => this.Settings,
            Vision = () => AutoFrameVision?.Invoke(),
            FrameOf = id => HealthFrameOf(id).Frame,
        };
        // Pass failures are logged as warnings instead of propagating.
        engine.PassFailed += error =>
            this.Log.Warn("AutoFrame", $"Auto-Frame pass failed: {error.Message}");
        return engine;
    }

    /// <summary>Whether Auto-Frame is enabled for a source (off by default).</summary>
    public bool IsAutoFrameEnabled(Guid id) => this.Settings.AutoFrameEnabledSources.Contains(id);

    /// <summary>Enable or disable Auto-Frame for a source, persisting and applying.</summary>
    public void SetAutoFrameEnabled(Guid id, bool enabled)
    {
        if (enabled) this.Settings.AutoFrameEnabledSources.Add(id);
        else
        {
            this.Settings.AutoFrameEnabledSources.Remove(id);
            // Disabling drops the source's cached framing, so re-enabling starts fresh.
            AutoFrame.Forget(id);
        }
        SettingsChanged();
        AutoFrame.Refresh();
        Changed();
    }

    /// <summary>A source's framing goal (People by default).</summary>
    public AutoFrameSubject AutoFrameSubjectFor(Guid id)
        => this.Settings.AutoFrameSubjects.TryGetValue(id, out var s) ? s : AutoFrameSubject.People;

    /// <summary>Set a source's framing goal; re-decides on the next pass.</summary>
    public void SetAutoFrameSubject(Guid id, AutoFrameSubject subject)
    {
        // An unchanged subject returns early without clearing framing state or saving.
        if (AutoFrameSubjectFor(id) == subject) return;
        this.Settings.AutoFrameSubjects[id] = subject;
        // Cleared so the next pass decides framing for the new subject.
        AutoFrame.Forget(id);
        SettingsChanged();
        Changed();
    }

    /// <summary>Auto-Frame's suggested normalized crop for a source,
    /// or null when Auto-Frame is off / unseen.</summary>
    public RectD? AutoFrameCrop(Guid id) => _autoFrame?.SuggestedCrop(id);

    /// <summary>
    /// The monotonic clock keeps dwell and grace timing unaffected by wall-clock changes.
    /// </summary>
    private double MonotonicSeconds() => Clock.Monotonic.TotalSeconds;

    public AutoSwitcherManager AutoSwitcher => _autoSwitcher ??= CreateAutoSwitcher();

    public AutoSwitcherDecisionLog AutoSwitcherDecisions =>
        _decisionLog ??= new AutoSwitcherDecisionLog(
            MonotonicSeconds,
            (id, placeholder) => DecisionLabel(id, placeholder));

    public event Action<Guid, Guid, bool>? AutoSwitcherCut;
    public event Action<Guid>? AutoSwitcherFallback;

    private AutoSwitcherManager CreateAutoSwitcher()
    {
        var manager = new AutoSwitcherManager(
            null,
            MonotonicSeconds,
            Timers,
            Engine.AutoSwitcher);
        // The input closures below read this.Settings on each call, but ApplyAppSettings takes
        // this object once at creation. Later settings changes reach the manager only through
        // ApplyAutoSwitcherSettings.
        var boundSettings = this.Settings;

        manager.Inputs.GetGroupForSource = id => this.Settings.GroupFor(id);
        manager.Inputs.GetSourceName = id => this.Settings.SavedSourceNames.GetValueOrDefault(id);
        manager.Inputs.GetCameraReference = id => this.Settings.CameraDisplayName(id);
        manager.Inputs.IsSourceAlwaysAvailable = id => this.Settings.AlwaysAvailableSources.GetValueOrDefault(id);
        // A per-camera minimum FPS wins; otherwise the global minimum applies.
        manager.Inputs.MinimumFpsForSource = id =>
            this.Settings.PerCameraMinimumFPS.TryGetValue(id, out var fps) ? fps : this.Settings.MinimumFPS;
        // Null means no per-camera dwell override.
        manager.Inputs.MinimumDwellOverrideForSource = id =>
            this.Settings.PerCameraMinimumDwell.TryGetValue(id, out var dwell) ? dwell : null;
        // per-camera handoff timing — per-camera value wins, else the global timing.
        manager.Inputs.HandoffDwellForSource = id =>
            this.Settings.PerCameraHandoffDwell.TryGetValue(id, out var d) ? d : this.Settings.DefaultHandoffDwellSeconds;
        manager.Inputs.HandoffFreshnessForSource = id =>
            this.Settings.PerCameraHandoffFreshness.TryGetValue(id, out var f) ? f : this.Settings.DefaultHandoffFreshnessSeconds;
        manager.Inputs.LowFpsRecoverySeconds = () => this.Settings.CompanionLateFramesRecoverySeconds;
        manager.Inputs.SwitchGraceSeconds = () => this.Settings.CameraSwitchFPSGraceSeconds;
        // Adaptive fallback: the configured grace, stretched by how flappy
        // the current source has been. No-op when adaptivity is off.
        manager.Inputs.AdaptiveGraceForSource = (id, configured) =>
            this.Settings.AdaptiveFallbackEnabled && id is Guid g
                ? AutoSwitcherReliability.AdaptedGrace(g, configured,
                    this.Settings.FallbackMinGraceSeconds, this.Settings.ReliabilityWindowSeconds,
                    this.Settings.ReliabilityStableFlaps, this.Settings.ReliabilityUnstableFlaps,
                    MonotonicSeconds())
                : configured;
        manager.Inputs.Log = line => this.Log.Debug("AutoSwitcher", line);

        manager.ApplyAppSettings(boundSettings);

        manager.SourceChanged += (overlayId, sourceId, bypass) =>
        {
            // The engine has already committed the new current before
            // firing — capture that moment under exactly this overlay.
            AutoSwitcherDecisions.PollIfChanged(manager.Instance(overlayId),
                AutoSwitcherReasonHost);
            // Order matters: the decision is logged, then the music transition runs, and only then
            // are outside listeners told about the cut.
            ApplyMusicTransition();
            AutoSwitcherCut?.Invoke(overlayId, sourceId, bypass);
        };
        manager.FallbackNeeded += overlayId =>
        {
            AutoSwitcherDecisions.RecordFallback(
                "Fallback triggered — no eligible camera", manager.Instance(overlayId));
            AutoSwitcherFallback?.Invoke(overlayId);
        };

        AutoSwitcherReasonHost.CameraReference = id => this.Settings.CameraDisplayName(id);
        AutoSwitcherReasonHost.GroupFor = id => this.Settings.GroupFor(id);

        // a profile swap makes every overlay / mix / camera group brand new —
        // everything keyed by the old content is meaningless. Reset on every
        // profile load.
        ProfileLoaded += _ =>
        {
            AutoSwitcherDecisions.Reset();
            // Unregister everything before registering the new scene's overlays, so no
            // registration keyed to an old profile's overlay id survives.
            manager.UnregisterAllOverlays();
            RegisterAutoSwitchersForActiveScene();
        };

        return manager;
    }

    /// Operator-facing label for an id in the decision log: the camera's
    /// configured display name, then its saved source name, then the caller's
    /// `placeholder` — never a raw GUID. (`placeholder` is also always what
    /// `null` maps to.)
    private string? DecisionLabel(Guid? id, string placeholder)
    {
        if (id is not { } g) return placeholder;
        var configured = this.Settings.CameraDisplayName(g);
        var saved = this.Settings.SavedSourceNames.GetValueOrDefault(g) ?? "";
        // CameraDisplayName reports "Unassigned" for a camera without a configured name; that
        // value counts as absent here, as does an empty saved name.
        if (configured != "Unassigned") return configured;
        return string.IsNullOrEmpty(saved) ? placeholder : saved;
    }

    /// Configures the Auto-Switcher's input closures against this app's state.
    public void ConfigureAutoSwitcher(Action<AutoSwitcherInputs> configure) =>
        configure(this.AutoSwitcher.Inputs);

    /// <summary>Rebuild the Auto-Switcher registrations for the active scene's overlays
    /// (call after scene changes or profile import).</summary>
    public void RegisterAutoSwitchersForActiveScene()
    {
        if (this.ActiveScene is { } scene)
        {
            this.AutoSwitcher.RegisterOverlaysForScene(scene, this.Overlays.ToList());
        }
    }

    public void ApplyAutoSwitcherSettings() => this.AutoSwitcher.ApplyAppSettings(this.Settings);

    public Overlay? ProgramAutoSwitcherOverlay()
    {
        if (this.ActiveScene is not { } scene) return null;
        // The first Auto-Switcher overlay in the scene's placement order wins. Placements whose
        // overlay no longer exists are skipped.
        foreach (var placement in scene.Overlays)
        {
            if (OverlayById(placement.OverlayId) is { Type: OverlayType.AutoSwitcher } overlay)
                return overlay;
        }
        return null;
    }

    public AutoSwitcherEngine? ProgramAutoSwitcher =>
        ProgramAutoSwitcherOverlay() is { } overlay ? this.AutoSwitcher.Instance(overlay.Id) : null;

    public JsonObject AutoSwitcherStatus() => AutoSwitcherControl.Status(ProgramAutoSwitcher);

    public bool AutoSwitcherPause()
    {
        if (ProgramAutoSwitcher == null) return false;
        // The guard only requires a program Auto-Switcher overlay, but pause and resume act on
        // every registered instance.
        this.AutoSwitcher.PauseAll();
        return true;
    }

    public bool AutoSwitcherResume()
    {
        if (ProgramAutoSwitcher == null) return false;
        // As with pause, resume reaches every instance once a program overlay exists.
        this.AutoSwitcher.ResumeAll();
        return true;
    }

    public bool AutoSwitcherNext()
    {
        if (ProgramAutoSwitcherOverlay() is not { } overlay) return false;
        this.AutoSwitcher.SkipToNext(overlay.Id);
        return true;
    }

    public bool AutoSwitcherCutTo(Guid camera) => ProgramAutoSwitcher?.CutTo(camera) ?? false;

    public bool AutoSwitcherCutToGroup(CameraGroup group) => ProgramAutoSwitcher?.CutToGroup(group) ?? false;

    public bool AutoSwitcherAnotherOnDeck()
    {
        if (ProgramAutoSwitcherOverlay() is not { } overlay) return false;
        return this.AutoSwitcher.SwapOnDeckToDifferentCamera(overlay.Id);
    }

    public bool SetAwareness(AwarenessKind kind, bool enabled)
    {
        if (ProgramAutoSwitcherOverlay() is not { } overlay) return false;
        if (overlay.AutoSwitcherSettings is not { } settings) return false;
        SetSceneAwarenessOverride(overlay, kind, enabled);

        switch (kind)
        {
            case AwarenessKind.Zone:
                settings.FaceAwareSwitchingEnabled = enabled;
                break;
            case AwarenessKind.Gap:
                settings.SpeechPauseEnabled = enabled;
                break;
            // Every kind other than Zone and Gap lands here.
            default:
                settings.ConcertModeEnabled = enabled;
                // Enabling concert mode also turns random mode and speech pause off. Disabling it
                // leaves them as they are.
                if (enabled) { settings.IsRandomMode = false; settings.SpeechPauseEnabled = false; }
                break;
        }

        PushOverlaySettings(overlay, settings);
        return true;
    }

    /// <summary>Writes an awareness switch into the active scene's snapshot override of the
    /// overlay, which PushOverlaySettings merges over the overlay's own settings, as
    /// ApplyDirectorStyle does for the concert flag. Zone awareness is not pinned there.</summary>
    public void SetSceneAwarenessOverride(Overlay overlay, AwarenessKind kind, bool enabled)
    {
        if (this.ActiveScene?.Overlays.FirstOrDefault(po => po.OverlayId == overlay.Id)?.AutoSwitcherOverrides is not { } overrides) return;
        if (kind == AwarenessKind.Gap) overrides.SpeechPauseEnabled = enabled;
        else if (kind != AwarenessKind.Zone)
        {
            overrides.ConcertModeEnabled = enabled;
            if (enabled) { overrides.IsRandomMode = false; overrides.SpeechPauseEnabled = false; }
        }
    }

    public bool SetGroupMix(CameraGroup group, int percentage)
    {
        if (ProgramAutoSwitcherOverlay() is not { } overlay) return false;
        if (overlay.AutoSwitcherSettings is null) return false;
        // An unassigned group is rejected before any setting is touched.
        if (!group.IsAssigned()) return false;

        // Out-of-range values are pinned, e.g. 130 becomes 100 and -5 becomes 0.
        percentage = Math.Clamp(percentage, 0, 100);
        // The mix is written where the engine reads it: the scene's snapshot when the scene pins one.
        AutoSwitcherSettingsEditor.ForActiveScene(this, overlay).Edit(settings =>
        {
            switch (group)
            {
                case CameraGroup.GroupA:
                    settings.GroupAPercentage = percentage;
                    AutoSwitcherSettingsOps.RebalancePercentages(settings, PercentageGroup.GroupA);
                    break;
                case CameraGroup.GroupB:
                    settings.GroupBPercentage = percentage;
                    AutoSwitcherSettingsOps.RebalancePercentages(settings, PercentageGroup.GroupB);
                    break;
                case CameraGroup.GroupD:
                    settings.GroupDPercentage = percentage;
                    AutoSwitcherSettingsOps.RebalancePercentages(settings, PercentageGroup.GroupD);
                    break;
                default:
                    // C takes what A, B and D leave, so D gives way to it; the rebalance cuts D to
                    // fit beside A and B, and C gets the rest.
                    settings.GroupDPercentage = 100 - settings.GroupAPercentage - settings.GroupBPercentage - percentage;
                    AutoSwitcherSettingsOps.RebalancePercentages(settings, PercentageGroup.GroupD);
                    break;
            }
        });
        return true;
    }

    public bool NudgeGroupMix(CameraGroup group, int delta)
    {
        if (ProgramAutoSwitcherOverlay() is not { AutoSwitcherSettings: not null } overlay) return false;
        var current = AutoSwitcherSettingsOps.PercentageFor(AutoSwitcherSettingsEditor.ForActiveScene(this, overlay).Settings, group);
        // The nudged value is clamped and then goes through SetGroupMix, so rebalancing applies.
        // For example, 95 plus 10 is set as 100.
        return SetGroupMix(group, Math.Clamp(current + delta, 0, 100));
    }

    /// <summary>Applies a Director style to the active overlay (settings + scene override +
    /// re-register).</summary>
    public bool ApplyDirectorStyle(DirectorStyle style)
    {
        if (this.ProgramAutoSwitcherOverlay() is not { } overlay) return false;

        // An overlay without settings gets fresh defaults, written back so the style persists on
        // it.
        var settings = overlay.AutoSwitcherSettings ?? new AutoSwitcherOverlaySettings();
        DirectorStyleCatalog.ApplyToOverlay(style, settings);
        overlay.AutoSwitcherSettings = settings;

        // The scene override's concert flag is synced, so the override merged in
        // PushOverlaySettings carries the style's value and not the previous one.
        var sceneOverride = this.ActiveScene?.Overlays.FirstOrDefault(po => po.OverlayId == overlay.Id);
        if (sceneOverride?.AutoSwitcherOverrides is { } overrides)
            overrides.ConcertModeEnabled = settings.ConcertModeEnabled;

        // The concert tuning goes into the app settings too, which is why SettingsChanged follows
        // and not only the overlay autosave.
        DirectorStyleCatalog.PushConcertTuning(settings, this.Settings);
        PushOverlaySettings(overlay, settings);
        SettingsChanged();
        return true;
    }

    public void PushOverlaySettings(Overlay overlay, AutoSwitcherOverlaySettings settings)
    {
        overlay.AutoSwitcherSettings = settings;
        // Runtime overrides are cleared first, so a change to stored overlay settings discards
        // adjustments made while running.
        this.AutoSwitcher.SetRuntimeOverrides(overlay.Id, null);

        var effective = settings;
        // The overlay keeps the unmerged settings. Only the engine gets them with the active
        // scene's override merged on top.
        if (this.ActiveScene?.Overlays
                .FirstOrDefault(po => po.OverlayId == overlay.Id)?.AutoSwitcherOverrides is { } inScene)
        {
            effective = AutoSwitcherSettingsOps.Applying(settings, inScene);
        }

        this.AutoSwitcher.UpdateSettings(overlay.Id, effective);
        TriggerAutosave();
    }

    // MARK: - Camera power

    /// <summary>The camera power scheduler — lazy.</summary>
    public CameraPowerSchedule CameraPower =>
        _cameraPower ??= new CameraPowerSchedule(
            Path.Combine(Paths.AppDataDirectory, "CameraPowerSchedule.json"));

    /// <summary>Starts the camera power scheduler (once) against the live sources.</summary>
    public void StartCameraPowerSchedule()
    {
        // A second call does nothing once the timer exists.
        if (_cameraPowerTimer is not null) return;
        CameraPower.Start(new CameraPowerHost(this));
        // Each tick is posted to the dispatcher. It runs every 5 seconds, with the first tick 5
        // seconds after start.
        _cameraPowerTimer = Timers.Create(() =>
            Dispatcher.Post(() => CameraPower.Tick()));
        _cameraPowerTimer.Start(TimeSpan.FromSeconds(5d), TimeSpan.FromSeconds(5d));
    }

    /// <summary>
    /// Does nothing if the scheduler was never created.
    /// </summary>
    public void CameraPowerClockChanged() => _cameraPower?.Tick();

    public CameraSourceType CameraTypeOf(Guid id)
    {
        // Companion status wins over everything else, from either the live companion list or the
        // saved device names. A missing provider counts as not companion.
        if (CompanionSourceIds?.Invoke().Contains(id) == true
            || this.Settings.CompanionDeviceNames.ContainsKey(id))
        {
            return CameraSourceType.Companion;
        }

        if (Source(id) is { } source)
        {
            return source.Kind switch
            {
                PelvaLia.Core.Cameras.SourceKind.Local => CameraSourceType.Local,
                PelvaLia.Core.Cameras.SourceKind.Screen => CameraSourceType.ScreenCapture,
                PelvaLia.Core.Cameras.SourceKind.Companion => CameraSourceType.Companion,
                _ => CameraSourceType.Ndi
            };
        }

        if (Sources is { } catalog)
        {
            if (catalog.LocalCameras.Any(c => c.Id == id)) return CameraSourceType.Local;
            if (catalog.Displays.Any(d => d.Id == id)) return CameraSourceType.ScreenCapture;
        }

        // An id known nowhere is treated as NDI.
        return CameraSourceType.Ndi;
    }

    public void RefreshNdiSources()
    {
        // No-op until the source manager exists.
        if (_sources is null) return;
        _sources.StopNdiDiscovery();
        _sources.StartNdiDiscovery();
        RefreshSources();
        this.Log.Info("Cameras", "Refresh NDI Sources (from the Setup menu)");
    }

    public void ResetCameraConnections()
    {
        if (_sources is null) return;
        // Only NDI sources that currently have a live source are restarted. Their names are
        // collected into a list before any restart.
        var connected = _sources.NdiSources
            .Where(n => _sources.GetSource(n.Id) is not null)
            .Select(n => n.Name)
            .ToList();
        foreach (var name in connected)
        {
            _sources.RestartNdiReceiver(name, false);
        }

        // Rediscovery runs after the receivers are rebuilt, so the source list reflects them.
        RefreshNdiSources();
        this.Log.Info("Cameras", $"Reset Camera Connections (manual recovery): {connected.Count} NDI receiver(s) rebuilt");
    }

    public void RebuildCameras()
    {
        var settings = this.Settings;
        // Order: graphic-content sources last, then group priority, camera number, then name
        // ignoring case. For example, camera 2 in a higher-priority group comes before camera 1 in
        // a lower one, and any graphic source comes after both.
        var rebuilt = settings.RememberedCameraIds()
            .Select(id => new CameraEntry(
                id,
                settings.SavedSourceNames.GetValueOrDefault(id),
                settings.GroupFor(id),
                settings.SourceCameraNumbers.GetValueOrDefault(id),
                settings.SourceCustomNames.GetValueOrDefault(id),
                settings.SourceIsGraphicContent.GetValueOrDefault(id),
                settings.SourceLastSeen.TryGetValue(id, out var seen) ? seen : null))
            .OrderBy(c => c.IsGraphicContent ? 1 : 0)
            .ThenBy(c => c.Group.Priority())
            .ThenBy(c => c.Number)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase);

        // The query is deferred and runs inside the loop after Clear. It reads only settings,
        // never Cameras, so clearing first loses nothing.
        Cameras.Clear();
        foreach (var camera in rebuilt)
        {
            Cameras.Add(camera);
        }
    }
}
