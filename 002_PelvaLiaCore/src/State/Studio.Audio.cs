using PelvaLia.Core.Audio;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.State;

/// <summary>The studio's side of the audio desk: the attached engine, the master and monitor
/// levels, the whole-mix mute, per-source levels and mutes, camera filters, voices and the
/// backup input. Every change is saved in the settings and applied to the live mixer.</summary>
public partial class Studio
{
    private IAppTimer? _silenceTimer;

    /// <summary>The audio engine, once the host attached one; null in a headless studio.</summary>
    public IAudioEngineControl? AudioEngine => _audioEngine;

    /// <summary>Where companion and local camera audio is written; set by the audio platform.</summary>
    public ICameraAudioSink? CameraAudio { get; set; }

    /// <summary>True while a camera carries the program audio in place of the main input;
    /// reported by the audio platform.</summary>
    public bool CameraBackupEngaged { get; set { field = value; ApplyBackupStandby(); } }

    /// <summary>Adopts the audio engine and applies the saved levels; the platform opens the
    /// device once the window is up.</summary>
    public void AttachAudioEngine(IAudioEngineControl engine)
    {
        _audioEngine = engine;
        ApplyAudioSettingsToMixer();
    }

    // ---- master and monitor ----

    /// <summary>The broadcast master; an output mute takes it to exact zero and un-muting
    /// restores the level it had.</summary>
    public float MasterVolume => Settings.MasterVolume;

    public void SetMasterVolume(float volume) => SetMasterLevel(volume);

    private void SetMasterLevel(float volume)
    {
        Settings.MasterVolume = Math.Clamp(volume, 0f, 4f);
        ApplyMaster();
        SettingsChanged();
    }

    /// <summary>The program fader in dB: the floor mutes, moving up out of a mute clears it.</summary>
    public void SetProgramFaderDb(float db) => SetMasterLevel(_programMute.FromFaderDb(db, MasterVolume).Master);

    /// <summary>The whole mix is muted: recording, stream and captions all go silent.</summary>
    public bool BroadcastMuted => _programMute.BroadcastMuted;

    /// <summary>Silences or restores the broadcast stage; the saved master level stays as it is.</summary>
    public void SetBroadcastMuted(bool muted)
    {
        _programMute.SetBroadcastMuted(muted, MasterVolume);
        ApplyMaster();
    }

    /// <summary>The recording node's and the menu's output mute; un-muting from a sub-audible
    /// level lands at unity.</summary>
    public void SetOutputMuted(bool muted) => SetMasterLevel(_programMute.SetOutputMuted(muted, MasterVolume));

    /// <summary>The menu bar's Mute: silences the output, or brings it back.</summary>
    public void ToggleMenuMute() => SetMasterLevel(_programMute.ToggleMenuMute(MasterVolume));

    private void ApplyMaster()
    {
        if (_audioEngine is { } e) e.Mixer.MasterVolume = _programMute.BroadcastMuted ? 0f : Settings.MasterVolume;
    }

    /// <summary>Mutes only what goes to the stream; the recording keeps its sound.</summary>
    public void SetStreamAudioMuted(bool muted)
    {
        Settings.StreamAudioMuted = muted;
        SettingsChanged();
    }

    public void SetMonitorVolume(float volume)
    {
        Settings.MonitorVolume = Math.Clamp(volume, 0f, 1f);
        if (_audioEngine is { } e) e.Mixer.MonitorVolume = Settings.MonitorVolume;
        SettingsChanged();
    }

    public void SetMonitorMuted(bool muted)
    {
        if (_audioEngine is { } e) e.Mixer.MonitorMuted = muted;
        Changed();
    }

    // ---- the main input ----

    /// <summary>Mutes the main input by taking its gain to zero; un-muting restores the gain it had.</summary>
    public void SetMainInputMuted(bool muted)
    {
        // Seeded from the settings while the model has not muted yet, so a mute saved in an
        // earlier session un-mutes to the gain it had then.
        if (!_mainInputMute.Muted)
            _mainInputMute.PreMuteInputGain = Settings.MainInputMuted ? Settings.PreMuteInputGain : Settings.InputGain;
        Settings.InputGain = _mainInputMute.SetMuted(muted, Settings.InputGain);
        Settings.PreMuteInputGain = _mainInputMute.PreMuteInputGain;
        Settings.MainInputMuted = muted;
        _audioEngine?.RefreshInputChain();
        SettingsChanged();
    }

    /// <summary>Lifts the main input gain one <see cref="InputLift"/> step toward its ceiling;
    /// false when there is no room.</summary>
    public bool RaiseMainInput()
    {
        if (!InputLift.CanLift(Settings.InputGain)) return false;
        Settings.InputGain = InputLift.Lift(Settings.InputGain);
        _audioEngine?.RefreshInputChain();
        SettingsChanged();
        return true;
    }

    /// <summary>Picks what takes over when the main input fails: a device, a camera, or (both
    /// null) waiting for the same device.</summary>
    public void SetAudioBackup(string? device, Guid? camera)
    {
        Settings.AudioFallbackDeviceName = camera is null ? device : null;
        Settings.AudioFallbackCameraId = camera;
        ApplyBackupStandby();
        SettingsChanged();
    }

    // ---- sources ----

    public bool IsSourceMuted(Guid id) => Settings.MutedAudioSources.Contains(id);

    /// <summary>Mutes a source, remembering its level so an unmute restores it.</summary>
    public void SetSourceMuted(Guid id, bool muted)
    {
        if (muted)
        {
            if (Settings.MutedAudioSources.Add(id) && Settings.SourceVolumes.TryGetValue(id, out var v))
                Settings.PreMuteSourceVolumes[id] = v;
        }
        else if (Settings.MutedAudioSources.Remove(id) && Settings.PreMuteSourceVolumes.Remove(id, out var before))
        {
            Settings.SourceVolumes[id] = before;
        }
        if (_audioEngine?.Mixer.Source(ContentKey(id)) is { } src)
        {
            src.Muted = muted;
            if (!muted && Settings.SourceVolumes.TryGetValue(id, out var level)) src.Volume = level;
        }
        SettingsChanged();
    }

    public void SetSourceVolume(Guid id, float volume)
    {
        Settings.SourceVolumes[id] = volume;
        if (_audioEngine?.Mixer.Source(ContentKey(id)) is { } src) src.Volume = volume;
        SettingsChanged();
    }

    /// <summary>Switches a camera's effect chain, and saves its profile when one is given.</summary>
    public void SetCameraFilters(Guid id, bool enabled, DeviceAudioProfile? profile = null)
    {
        Settings.CameraFiltersEnabled[id] = enabled;
        if (profile is not null) Settings.AudioProfilesByCamera[id] = profile.ToJson();
        if (_audioEngine?.Mixer.Source(ContentKey(id)) is { } src) src.UseChain = enabled;
        SettingsChanged();
    }

    // ---- the main mix profile and voices ----

    /// <summary>The main mix's saved profile, or the empty one.</summary>
    public DeviceAudioProfile MainMixProfile => DeviceAudioProfile.FromJson(Settings.MainMixProfile);

    public void ApplyMainMixProfile(DeviceAudioProfile profile)
    {
        Settings.MainMixProfile = profile.ToJson();
        _audioEngine?.ApplyMixProfile();
        SettingsChanged();
    }

    /// <summary>Puts a saved voice on a source ("main" for the hardware input), or takes it off.</summary>
    public void SetVoiceForSource(string sourceKey, string? voiceName)
    {
        if (voiceName is null) Settings.VoiceBySource.Remove(sourceKey);
        else Settings.VoiceBySource[sourceKey] = voiceName;
        _audioEngine?.RefreshInputChain();
        SettingsChanged();
    }

    public void SaveVoiceAdjustment(VoiceAdjustment voice)
    {
        VoiceAdjustment.Save(Settings, voice);
        _audioEngine?.RefreshInputChain();
        SettingsChanged();
    }

    /// <summary>Deletes a voice and takes it off every source that wore it.</summary>
    public void DeleteVoiceAdjustment(string name)
    {
        var key = name.ToUpperInvariant();
        foreach (var k in Settings.VoiceAdjustments.Keys.Where(k => k.ToUpperInvariant() == key).ToList())
            Settings.VoiceAdjustments.Remove(k);
        foreach (var s in Settings.VoiceBySource.Where(p => p.Value.ToUpperInvariant() == key).Select(p => p.Key).ToList())
            Settings.VoiceBySource.Remove(s);
        _audioEngine?.RefreshInputChain();
        SettingsChanged();
    }

    /// <summary>The sports desk's ducking and sound pads, read from the settings.</summary>
    public SportsAudioSettings SportsAudio => SportsAudioSettings.FromJson(Settings.SportsAudio);

    /// <summary>Pushes every saved level onto the live mixer: meters, master, monitor and each
    /// known source's volume, mute and chain.</summary>
    public void ApplyAudioSettingsToMixer()
    {
        if (_audioEngine is not { } e) return;
        var m = e.Mixer;
        m.ConfigureMeters(Settings.MeterPeakHoldSeconds, Settings.MeterPeakFallDBPerSecond);
        ApplyMaster();
        m.MonitorVolume = Settings.MonitorVolume;
        m.SetSports(SportsAudio);
        foreach (var src in m.Sources)
        {
            if (!Guid.TryParse(src.Key, out var id)) continue;
            if (Settings.SourceVolumes.TryGetValue(id, out var v)) src.Volume = v;
            src.Muted = Settings.MutedAudioSources.Contains(id);
            if (Settings.CameraFiltersEnabled.TryGetValue(id, out var chain)) src.UseChain = chain;
            src.StandbyGain = BackupStandbyGain(id);
        }
    }

    /// <summary>Watches the program for silence once a second: after
    /// <c>NoAudioWarningSeconds</c> without sound from a running engine the operator alarm
    /// goes up; any sound clears it.</summary>
    public void StartAudioSilenceWatch()
    {
        _silenceTimer ??= Timers.Create(() => Dispatcher.Post(EvaluateAudioSilence));
        _silenceTimer.Start(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>Nothing has reached the recording or the stream for longer than the warning time.</summary>
    public bool AudioSilentTooLong { get; private set; }

    /// <summary>A camera that dropped off while in use, named for the operator; null when none.</summary>
    public string? DisconnectedDeviceWarning { get; private set; }

    /// <summary>Raised when the silence alarm or the disconnected-device warning changes.</summary>
    public event Action? OperatorAlarmsChanged;

    public void SetDisconnectedDeviceWarning(string? warning)
    {
        if (DisconnectedDeviceWarning == warning) return;
        DisconnectedDeviceWarning = warning;
        OperatorAlarmsChanged?.Invoke();
    }

    /// <summary>Checks the program for silence now; see <see cref="StartAudioSilenceWatch"/>.
    /// A muted mix, a stopped engine, a master at the bottom or no signal all count as silence.</summary>
    public void EvaluateAudioSilence()
    {
        bool silent = false;
        if (_audioEngine is { } e)
        {
            var m = e.Mixer;
            bool hasSignal = m.Loudness.HasSignal || m.MasterPeakLeft > 0.001f || m.MasterPeakRight > 0.001f;
            _noAudio.Tick(BroadcastMuted, !e.IsRunning, MasterVolume, hasSignal, Clock.Monotonic, Settings.NoAudioWarningSeconds);
            silent = _noAudio.TooLong;
        }
        if (silent == AudioSilentTooLong) return;
        AudioSilentTooLong = silent;
        OperatorAlarmsChanged?.Invoke();
    }

    /// <summary>Cameras whose own audio is arriving now and could carry the program instead.</summary>
    public IReadOnlyList<(Guid, string)> AudioFallbackCandidates()
    {
        if (_audioEngine is not { } e) return [];
        return e.Mixer.Sources
            .Where(src => Guid.TryParse(src.Key, out _) && src.LinearRms > 0.0001f)
            .Select(src => Guid.Parse(src.Key))
            .Select(id => (id, Settings.CameraDisplayName(id)))
            .ToList();
    }

    /// <summary>Lets a camera carry the program audio: it becomes the backup input and its own
    /// source is unmuted at full fader.</summary>
    public void UseAudioInstead(Guid cameraId)
    {
        SetAudioBackup(null, cameraId);
        if (IsSourceMuted(cameraId)) SetSourceMuted(cameraId, false);
        SetSourceVolume(cameraId, 1f);
    }

    /// <summary>How loud the backup camera plays while it waits, 0–1.</summary>
    public void SetAudioBackupStandbyLevel(float level)
    {
        Settings.AudioBackupStandbyLevel = Math.Clamp(level, 0f, 1f);
        ApplyBackupStandby();
        SettingsChanged();
    }

    /// <summary>Whether a local camera's own microphone is heard; absent counts as on.</summary>
    public void SetLocalCameraAudio(Guid cameraId, bool on)
    {
        if (on) Settings.LocalCameraAudioEnabled.Remove(cameraId);
        else Settings.LocalCameraAudioEnabled[cameraId] = false;
        if (_audioEngine?.Mixer.Source(ContentKey(cameraId)) is { } src) src.Muted = !on || IsSourceMuted(cameraId);
        SettingsChanged();
    }

    /// <summary>Gives a camera's new mixer source its saved volume, mute and chain.</summary>
    public void ApplyCameraAudio(Guid cameraId, MixerSource source)
    {
        if (Settings.SourceVolumes.TryGetValue(cameraId, out var v)) source.Volume = v;
        source.Muted = IsSourceMuted(cameraId) || Settings.LocalCameraAudioEnabled.GetValueOrDefault(cameraId, true) == false;
        if (Settings.CameraFiltersEnabled.TryGetValue(cameraId, out var chain)) source.UseChain = chain;
        source.StandbyGain = BackupStandbyGain(cameraId);
    }

    /// <summary>The standby level for the configured backup camera while it waits; full for every other source.</summary>
    private float BackupStandbyGain(Guid id) =>
        ChainResolver.BackupStandbyGain(Settings.AudioFallbackCameraId == id, CameraBackupEngaged, Settings.AudioBackupStandbyLevel);

    /// <summary>Re-applies the standby level to every camera source once the backup, its level or its engagement changes.</summary>
    private void ApplyBackupStandby()
    {
        if (_audioEngine is null) return;
        foreach (var src in _audioEngine.Mixer.Sources)
            if (Guid.TryParse(src.Key, out var id)) src.StandbyGain = BackupStandbyGain(id);
    }
}
