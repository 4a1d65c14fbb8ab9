using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// The console row's audio mixer: every wire the audio advice talks
/// about, each with its name, its meter and its mute, stood between the
/// desk feed and the final mix.
/// </summary>
public sealed partial class AudioMixerViewModel : ObservableObject
{
    /// <summary>
    /// Stores whether the rows are expanded, which is the opposite of Condensed. An unset key reads
    /// false, so a fresh install starts condensed.
    /// </summary>
    public const string ExpandedKey = "audioRoutingSourcesExpanded";
    /// <summary>
    /// Widths strictly below this are compact, so exactly 430 already gets the two-column layout.
    /// </summary>
    public const double CompactWidth = 430;

    // -60 dB is "fully down", and it is what a fader dragged to its bottom
    // stop should mean.
    public const float ProgramFaderMinDb = -60;
    /// <summary>
    /// +12 dB is a linear gain of about 3.98 over unity.
    /// </summary>
    public const float ProgramFaderMaxDb = 12;

    // Monitoring headroom: the ceiling is 0 dB — a feed louder than full
    // scale is a crash stored for later, not loudness gained now.
    public const float MonitorFaderMinDb = -60;
    /// <summary>
    /// 0 dB is a linear volume of 1, so the monitor is never driven above unity.
    /// </summary>
    public const float MonitorFaderMaxDb = 0;

    // ─── The main input's own fader ─────────────────────────────────────────
    public const double InputGainMinDb = -24;
    /// <summary>
    /// The slider spans -24 dB (about 0.063 linear) to +12 dB (about 3.98 linear). Both the setter
    /// and the read-back clamp to this range.
    /// </summary>
    public const double InputGainMaxDb = 12;

    private readonly Studio _studio;
    private readonly ICameraLiveState _live;
    private readonly System.Func<ControlLevel> _level;
    private readonly IAppAudioCapture? _app;
    private readonly System.Func<float?>? _overlayLevel;
    private QuietTracker _mixQuiet;

    public AudioMixerViewModel(
        Studio studio,
        ICameraLiveState? live = null,
        System.Func<ControlLevel>? level = null,
        IAppAudioCapture? app = null,
        System.Func<float?>? overlayLevel = null)
    {
        _studio = studio;
        _live = live ?? NullCameraLiveState.Instance;
        // With no level source supplied, every call reads ControlLevel.Full.
        _level = level ?? (() => ControlLevel.Full);
        _app = app;
        _overlayLevel = overlayLevel;
        // Runs last because Rebuild, and the Tick it ends with, read every field assigned above.
        // This fills Rows, the meters and AirCheck before the first binding.
        Rebuild();
    }

    public Studio Studio => _studio;
    // ─── The one key every view of the mixer reads ──────────────────────────
    public bool Condensed
    {
        get => !_studio.Preferences.GetBool(ExpandedKey, false);
        // MinimizeText depends on Condensed, so both are raised. Rows are not rebuilt, because
        // condensing changes only box height.
        set { _studio.Preferences.SetBool(ExpandedKey, !value); OnPropertyChanged(nameof(Condensed)); OnPropertyChanged(nameof(MinimizeText)); }
    }
    /// <summary>
    /// Empty rather than null when there is no engine, and Rebuild tests its Length.
    /// </summary>
    public string DeviceName => _studio.AudioEngine?.SelectedName ?? "";
    public bool EngineRunning => _studio.AudioEngine?.IsRunning == true;

    /// <summary>
    /// Only the rows that pass Show; this is what the strip draws.
    /// </summary>
    [ObservableProperty] System.Collections.Generic.List<AudioRowViewModel> _rows = new();
    /// <summary>
    /// Every row, shown or not. Tick, BackupCameraChoices and MutedInputCount read this list, so
    /// hidden rows still meter, count and can be chosen.
    /// </summary>
    System.Collections.Generic.List<AudioRowViewModel> _all = new();

    /// <summary>
    /// Empty means no panel is open. OpenInputPanel stores "input:" plus the row key.
    /// </summary>
    [ObservableProperty] string _openNodeKey = "";

    public LoudnessReading Loudness { get; private set; } = LoudnessReading.Silent;

    // ─── How expanded the whole strip is ────────────────────────────────────
    /// <summary>
    /// Whether a row is on the strip at all: from the first control level up
    /// every row shows; below it only the primary rows do. Hiding is
    /// presentation only — nothing is removed from the mix.
    /// </summary>
    bool Show(AudioRowViewModel r) => (int)_level() >= 1 || r.IsPrimary;
    /// <summary>
    /// With a single row there is nothing behind the bar, so the bar is hidden.
    /// </summary>
    public bool ShowsMinimizeBar => (int)_level() >= 1 && Rows.Count > 1;
    public string MinimizeText
    {
        get
        {
            if (Condensed) return L10n.Get("Full size");
            // The count is of the rows BEHIND the minimize bar — the main
            // input's own box is always up.
            var hidden = System.Math.Max(0, Rows.Count - 1);
            // For example, four rows hide three: "Minimize 3 sources".
            return hidden == 1 ? L10n.Get("Minimize 1 source") : L10n.Get("Minimize %lld sources", hidden);
        }
    }

    /// <summary>The tooltip for the minimize bar itself — it says both what
    /// pressing it does and what that state looks like.</summary>
    public string MinimizeTooltip => Condensed
        ? L10n.Get("Put the sources back to full size, with each one's device and its state written under its name.")
        : L10n.Get("Draw every source between the desk feed and the final mix at half height, with its name, its meter and its mute on one line. Nothing is switched off and no wire changes — it is only the height of the boxes, so a service with eight cameras fits on one screen.");

    // ─── The path ───────────────────────────────────────────────────────────
    /// <summary>
    /// True where there is not room for the meter beside the name: the
    /// mixer's grid says two columns at exactly ≥ 430pt, and this must
    /// agree or a row that is too narrow to draw overflows horizontally.
    /// </summary>
    public bool IsCompact(double width) => width < CompactWidth;

    public void Rebuild()
    {
        var rows = new System.Collections.Generic.List<AudioRowViewModel>();
        var engine = _studio.AudioEngine;
        var deviceName = DeviceName;
        var gain = _studio.Settings.InputGain;

        // The sources NAMED against the current device. Before there are
        // two, there is one, and it keeps the title "Main Input".
        var named = deviceName.Length > 0 ? _studio.NamedInputs(deviceName) : null;
        // An empty named set takes the same path as none and falls back to the single row.
        if (named is { Inputs.Count: > 0 })
        {
            foreach (var input in named.Sorted)
                rows.Add(new AudioRowViewModel(
                    input.Id.ToString("D").ToUpperInvariant(),
                    AudioRowKind.NamedInput,
                    input.Name)
                {
                    Subtitle = input.IsMuted
                        ? string.Concat(MeterDisplay.ChannelSummary(input.ActiveChannels), " · ", L10n.Get("muted"))
                        : string.Concat(MeterDisplay.ChannelSummary(input.ActiveChannels), " · ", MeterDisplay.DbText(input.Gain)),
                    IsMuted = input.IsMuted,
                    Gain = input.Gain,
                });
        }
        else
        {
            // The device's own rail width, not a hard-coded 2.
            var channels = engine?.Pipeline.ChannelCount ?? 2;
            // Only rails wider than stereo show a channel count, e.g. "Desk · 8 ch · …". Mono and
            // stereo omit it.
            var subtitle = deviceName.Length == 0
                ? L10n.Get("No input device selected")
                : channels > 2
                    ? $"{deviceName} · {channels} ch · {MeterDisplay.DbText(gain)}"
                    : string.Concat(deviceName, " · ", MeterDisplay.DbText(gain));
            // "main" is the key the sync offset falls back on and the key SetSyncOffsetMs looks up
            // in the mixer.
            rows.Add(new AudioRowViewModel("main", AudioRowKind.HardwareInput, L10n.Get("Main Input"))
            {
                Subtitle = subtitle,
                IsMuted = _studio.Settings.MainInputMuted,
                Gain = gain,
            });
        }

        // This array fixes the strip order: NDI, then Companion, then Local. Within each kind,
        // rows sort by display name, ignoring case.
        foreach (var kind in new[] { CameraSourceType.Ndi, CameraSourceType.Companion, CameraSourceType.Local })
        {
            foreach (var s in _live.Sources
                .Where(s => s.Type == kind && !s.IsGraphicContent)
                .OrderBy(s => _studio.Settings.CameraDisplayName(s.Id), System.StringComparer.OrdinalIgnoreCase))
            {
                // NDI cameras stay listed while disconnected; the other kinds appear only while
                // connected.
                if (kind != CameraSourceType.Ndi && !s.IsConnected) continue;
                if (kind == CameraSourceType.Companion && s.IsMonitorOnly) continue;
                // A local camera with no entry counts as in the mix. An excluded one still gets a
                // row; only its subtitle changes.
                var excluded = kind == CameraSourceType.Local
                    && !(_studio.Settings.LocalCameraAudioEnabled.GetValueOrDefault(s.Id, true));
                var muted = _studio.IsSourceMuted(s.Id);
                // Holds what SetCameraGainDb stores, which is the SliderDbToGain result. A source
                // with no entry gets 1.
                var db = _studio.Settings.SourceVolumes.GetValueOrDefault(s.Id, 1);
                var kindName = kind == CameraSourceType.Ndi ? "NDI" : kind == CameraSourceType.Companion ? L10n.Get("Companion") : L10n.Get("Local");
                var tail = excluded ? string.Concat(kindName, " · ", L10n.Get("not in the mix")) : kindName;
                rows.Add(new AudioRowViewModel(s.Id.ToString("D").ToUpperInvariant(),
                                               kind == CameraSourceType.Ndi ? AudioRowKind.NdiCamera
                                               : kind == CameraSourceType.Companion ? AudioRowKind.CompanionCamera
                                               : AudioRowKind.LocalCamera,
                                               _studio.Settings.CameraDisplayName(s.Id))
                {
                    SourceId = s.Id,
                    Subtitle = muted ? string.Concat(tail, " · ", L10n.Get("muted")) : string.Concat(tail, " · ", MeterDisplay.DbText(db)),
                    IsMuted = muted,
                    Gain = db,
                    Role = _studio.Settings.AudioSourceRoles.TryGetValue(s.Id.ToString("D").ToUpperInvariant(), out var r) ? r : null,
                });
            }
        }

        // The one app that is actually being heard.
        var chosen = _app?.Chosen;
        var appName = chosen is null ? L10n.Get("App audio") : SoundPadLibrary.StemOf(chosen.ExecutablePath);
        // Added even when no app is chosen. MutedInputCount then counts this row as muted.
        rows.Add(new AudioRowViewModel("app", AudioRowKind.AppAudio, appName)
        {
            Subtitle = chosen is null ? L10n.Get("No app chosen") : L10n.Get("App audio"),
            NoAppChosen = chosen is null,
            Gain = _studio.Settings.AppAudioVolume,
        });

        // It appears only while the overlay is actually carrying its audio.
        if (_overlayLevel?.Invoke() is not null)
        {
            rows.Add(new AudioRowViewModel("overlay", AudioRowKind.VideoOverlay, L10n.Get("Video Overlay"))
            {
                Subtitle = L10n.Get("Playing"),
            });
        }
        // _all is replaced before Rows, so anything reacting to the Rows change already sees the
        // new full set.
        _all = rows;
        Rows = rows.Where(Show).ToList();
        // Both depend on Rows.Count, which has just changed.
        OnPropertyChanged(nameof(ShowsMinimizeBar));
        OnPropertyChanged(nameof(MinimizeText));
        // Gives the new row objects levels at once and re-checks the banner with the new muted
        // count, without waiting for the view's timer.
        Tick();
    }

    // ─── Backup audio: what it falls back TO ────────────────────────────────
    /// <summary>
    /// Every sensible fallback, silence first. Cameras come after the
    /// devices because a device is what was broken.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<BackupOption> BackupOptions()
    {
        var s = _studio.Settings;
        var options = new System.Collections.Generic.List<BackupOption>();
        // Silence is always options[0], and SelectedBackup falls back to it.
        options.Add(new BackupOption(L10n.Get("Go silent"), null, null, IsHeader: false));
        var engine = _studio.AudioEngine;
        var inputs = engine?.InputDevices ?? System.Array.Empty<AudioDeviceInfo>();
        var savedDevice = s.AudioFallbackDeviceName;
        // A saved device that is unplugged is still listed, so the dropdown can show it as the
        // current choice.
        if (!string.IsNullOrEmpty(savedDevice) && !inputs.Any(d => d.Name == savedDevice))
            options.Add(new BackupOption(L10n.Get("%@ (not connected)", savedDevice), savedDevice, null, IsHeader: false));
        foreach (var input in inputs)
            options.Add(new BackupOption(input.Name, input.Name, null, IsHeader: false));
        // A camera's own audio: every camera the mixer knows about, not just
        // the ones being heard right now.
        var cams = BackupCameraChoices();
        // The header appears only when there is at least one camera, or a saved camera to show.
        if (cams.Count > 0 || s.AudioFallbackCameraId is not null)
        {
            options.Add(new BackupOption(L10n.Get("Camera audio"), null, null, IsHeader: true));
            // The saved camera's name is unknown here, so it gets a generic label.
            if (s.AudioFallbackCameraId is { } savedCam && !cams.Any(c => c.Id == savedCam))
                options.Add(new BackupOption(L10n.Get("Saved camera (not connected)"), null, savedCam, IsHeader: false));
            foreach (var (id, name) in cams)
                options.Add(new BackupOption(name, null, id, IsHeader: false));
        }
        return options;
    }

    /// <summary>
    /// Built from _all, so cameras hidden by the control level can still be picked as backup.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(System.Guid Id, string Name)> BackupCameraChoices()
        => _all.Where(r => r.SourceId is not null)
               .Select(r => (r.SourceId!.Value, r.Name))
               .ToList();

    /// <summary>The option the settings already name — so the dropdown opens
    /// on it rather than guessing.</summary>
    public BackupOption SelectedBackup(System.Collections.Generic.IReadOnlyList<BackupOption> options)
    {
        var s = _studio.Settings;
        // A saved camera wins over a saved device. Headers and device rows have a null Camera, so
        // only camera options match.
        if (s.AudioFallbackCameraId is { } cam)
            return options.FirstOrDefault(o => o.Camera == cam) ?? options[0];
        if (s.AudioFallbackDeviceName is { } device)
            return options.FirstOrDefault(o => !o.IsHeader && o.Device == device) ?? options[0];
        return options[0];
    }

    public void ChooseBackup(BackupOption option)
    {
        // Header rows are labels only, so a click on one changes nothing.
        if (option.IsHeader) return;
        // The silent option passes null for both device and camera.
        _studio.SetAudioBackup(option.Device, option.Camera);
    }

    public string BackupDetail
    {
        get
        {
            var s = _studio.Settings;
            return s.AudioFallbackCameraId is not null
                ? L10n.Get("Silences this input and lets the camera carry the audio, and keeps watching for the original.")
                : s.AudioFallbackDeviceName is not null
                    ? L10n.Get("Fades out, switches to this device, and keeps watching for the original.")
                    : L10n.Get("Fades out and waits for the same device to come back.");
        }
    }

    public string StandbyDetail => _studio.CameraBackupEngaged
        ? L10n.Get("On backup now: the camera is at its full fader level.")
        : L10n.Get("How loud the backup camera plays while it waits. 0% keeps it silent; it rises to its full fader level when it takes over.");

    public void ToggleCondensed() => Condensed = !Condensed;
    public void ToggleNode(string key) => OpenNodeKey = OpenNodeKey == key ? "" : key;

    public bool IsDimmed(AudioRowViewModel row)
        => OpenNodeKey.Length > 0 && !OpenNodeKey.EndsWith(":" + row.Key, System.StringComparison.Ordinal);

    /// <summary>Opens a row's own input panel.</summary>
    public bool OpenInputPanel(AudioRowViewModel row)
    {
        // Returns false below the first level so the caller knows no panel opened.
        if ((int)_level() < 1) return false;
        ToggleNode("input:" + row.Key);
        return true;
    }

    /// <summary>
    /// Rows that cannot be muted ignore the toggle.
    /// </summary>
    public void ToggleRowMute(AudioRowViewModel row) { if (row.CanMute) SetRowMuted(row, !row.IsMuted); }

    public void SetRowMuted(AudioRowViewModel row, bool muted)
    {
        switch (row.Kind)
        {
            case AudioRowKind.HardwareInput:
                _studio.SetMainInputMuted(muted);
                break;
            case AudioRowKind.NamedInput:
                var device = _studio.AudioEngine?.SelectedName;
                // Matched against the device selected now and the uppercase key form. If either
                // lookup fails, the studio is left untouched.
                if (device is not null && _studio.NamedInputs(device) is { } set
                    && set.Inputs.FirstOrDefault(i => i.Id.ToString("D").ToUpperInvariant() == row.Key) is { } named)
                {
                    named.IsMuted = muted;
                    _studio.ApplyNamedInput(device, named);
                }
                break;
            default:
                // App and overlay rows carry no SourceId, so nothing is muted in the studio for
                // them.
                if (row.SourceId is { } id) _studio.SetSourceMuted(id, muted);
                break;
        }
        // Updates the object the caller holds; Rebuild then replaces every row with state read
        // back from the studio.
        row.IsMuted = muted;
        Rebuild();
    }

    // The fader's own scale, converted at this boundary only: the strip works
    // in dB, the engine stores linear, and the two are NOT interchangeable.
    public void SetCameraGainDb(AudioRowViewModel row, float db)
    {
        // Only camera rows carry a SourceId; any other row is ignored.
        if (row.SourceId is not { } id) return;
        _studio.SetSourceVolume(id, MeterDisplay.SliderDbToGain(db));
    }

    // ─── The main input fader ───────────────────────────────────────────────
    /// <summary>
    /// Writes the clamped gain to the settings, refreshes the input chain
    /// and reports the settings change.
    /// </summary>
    public void SetMainGainDb(float db)
    {
        // For example, a request for +20 dB is stored as +12 dB.
        var clamped = (float)System.Math.Clamp(db, InputGainMinDb, InputGainMaxDb);
        _studio.Settings.InputGain = MeterDisplay.SliderDbToGain(clamped);
        _studio.AudioEngine?.RefreshInputChain();   // reaches the meter and the mix, not only storage
        _studio.SettingsChanged();
    }

    /// <summary>Clamped to the slider's own range, so a stored gain outside
    /// it cannot leave the read-back beyond the slider.</summary>
    public float MainGainDb =>
        (float)System.Math.Clamp(MeterDisplay.GainToSliderDb(_studio.Settings.InputGain), InputGainMinDb, InputGainMaxDb);

    public void SetAppVolumeDb(float db)
    {
        // The app fader spans -40 to 0 dB; -50 is stored as -40.
        _studio.Settings.AppAudioVolume = MeterDisplay.SliderDbToGain(System.Math.Clamp(db, -40f, 0f));
        if (_studio.AudioEngine?.Mixer.Source("app") is { } app) app.Volume = _studio.Settings.AppAudioVolume;
        _studio.SettingsChanged();
    }
    public void SetRole(AudioRowViewModel row, AudioSourceRole? role)
    {
        // A null role removes the entry, so an absent key means no role.
        if (role is { } r) _studio.Settings.AudioSourceRoles[row.Key] = r;
        else _studio.Settings.AudioSourceRoles.Remove(row.Key);
        row.Role = role;
        // The settings are written first so the mixer applies the new role before the save is
        // reported.
        _studio.ApplyAudioSettingsToMixer();
        _studio.SettingsChanged();
    }

    public bool SeparateFile(AudioRowViewModel row) => _studio.Settings.SeparateAudioSources.Contains(row.Key);
    public void SetSeparateFile(AudioRowViewModel row, bool on)
    {
        if (on) _studio.Settings.SeparateAudioSources.Add(row.Key); else _studio.Settings.SeparateAudioSources.Remove(row.Key);
        _studio.SettingsChanged();
    }

    // ─── Per-source sync: where THIS source sits in the mix ─────────────────
    //
    // Every source has its own offset, so a camera that lags the board is fixed
    // on that camera's row and the rest of the mix stays where it was. `main`
    // reads through `AudioSyncOffsetMs` so the settings the panel shipped
    // with behave exactly as before.
    public const double SyncOffsetMin = -500, SyncOffsetMax = 500;

    public double SyncOffsetMs(AudioRowViewModel row)
    {
        // A per-row entry wins. Without one, "main" falls back to the single legacy offset and
        // every other row is 0.
        if (_studio.Settings.AudioSyncOffsetsMs.TryGetValue(row.Key, out var ms)) return ms;
        return row.Key == "main" ? _studio.Settings.AudioSyncOffsetMs : 0;
    }

    public void SetSyncOffsetMs(AudioRowViewModel row, double ms)
    {
        // Rounded to whole milliseconds before clamping: 612.4 becomes 500 and -3.6 becomes -4.
        ms = System.Math.Clamp(System.Math.Round(ms), SyncOffsetMin, SyncOffsetMax);
        _studio.Settings.AudioSyncOffsetsMs[row.Key] = ms;
        // "main" writes both values so the legacy offset keeps agreeing with the per-row one.
        if (row.Key == "main") _studio.Settings.AudioSyncOffsetMs = ms;
        // The live line, if this source has been published; a source that has
        // not been heard yet picks the value up when it publishes.
        if (_studio.AudioEngine?.Mixer.Source(row.Key)?.Delay is { } line)
            line.SetDelaySeconds(ms / 1000);
        _studio.SettingsChanged();
    }

    /// <summary>Whether the row still sits in sync or has been moved from it.</summary>
    public string SyncFooter(AudioRowViewModel row)
        => SyncOffsetMs(row) == 0
            ? L10n.Get("In sync")
            : L10n.Get("Moved from in sync");

    // ─── The final mix ──────────────────────────────────────────────────────
    public float MixLevel { get; private set; }
    public float MixPeak { get; private set; }
    public RowFlowState MixState { get; private set; }

    // ─── Program fader: gain and mute, kept apart ───────────────────────────
    // While the broadcast is muted the fader reads its bottom stop.
    public float ProgramFaderDb => _studio.BroadcastMuted
        ? ProgramFaderMinDb
        : (float)System.Math.Clamp(20 * System.Math.Log10(System.Math.Max(_studio.MasterVolume, 0.000001)), ProgramFaderMinDb, InputGainMaxDb);

    public string ProgramFaderText => ProgramMuteModel.FaderText(ProgramFaderDb);

    /// <summary>The fader is live only while program mute is off.</summary>
    public bool ProgramFaderEnabled => !_studio.BroadcastMuted;

    public void SetProgramFaderDb(float db)
    {
        // The clamped value goes to the studio, and the read-back properties are raised so the
        // thumb snaps to what was stored.
        _studio.SetProgramFaderDb(System.Math.Clamp(db, ProgramFaderMinDb, ProgramFaderMaxDb));
        OnPropertyChanged(nameof(ProgramFaderDb));
        OnPropertyChanged(nameof(ProgramFaderText));
    }

    // ─── Monitor fader — outbound safety ────────────────────────────────────
    public float MonitorFaderDb
        => _studio.AudioEngine?.Mixer.MonitorMuted == true
            ? MonitorFaderMinDb
            : (float)System.Math.Clamp(20 * System.Math.Log10(System.Math.Max(_studio.Settings.MonitorVolume, 0.000001)), MonitorFaderMinDb, MonitorFaderMaxDb);

    public void SetMonitorFaderDb(float db)
    {
        db = System.Math.Clamp(db, MonitorFaderMinDb, MonitorFaderMaxDb);
        // The 0.01 dB margin catches float values just above the stop. Muting returns before the
        // volume is touched, so the earlier level is kept.
        if (db <= MonitorFaderMinDb + 0.01f) { _studio.SetMonitorMuted(true); return; }   // bottom stop = mute
        // Linear from dB: -6 dB is about 0.501.
        _studio.SetMonitorVolume(System.MathF.Pow(10, db / 20));
        _studio.SetMonitorMuted(false);     // dragging the fader up is an unmute
        OnPropertyChanged(nameof(MonitorFaderDb));
    }

    public bool MonitorMuted => _studio.AudioEngine?.Mixer.MonitorMuted == true;

    /// <summary>
    /// The notice that the monitor is muted because the engine muted it for
    /// the internal microphone.
    /// </summary>
    public bool ShowMonitorSafety
        => MonitorMuted && _studio.AudioEngine?.DidMuteForInternalMic == true;

    // ─── Integrated LUFS ────────────────────────────────────────────────────
    public string VerdictText
    {
        get
        {
            var s = _studio.Settings;
            // A non-finite integrated value means no measurement yet.
            if (!double.IsFinite(Loudness.Integrated)) return L10n.Get("listening");
            if (Loudness.IsOnTarget(s.LoudnessTargetLUFS, s.LoudnessToleranceLU)) return L10n.Get("loud enough");
            // Whole LU off target: -19.4 against a -14 target reads "5 LU too quiet".
            var off = (int)System.Math.Round(System.Math.Abs(Loudness.Integrated - s.LoudnessTargetLUFS));
            return Loudness.Integrated < s.LoudnessTargetLUFS
                ? L10n.Get("%lld LU too quiet", off)
                : L10n.Get("%lld LU too loud", off);
        }
    }

    public string LufsText => MeterDisplay.LufsText(Loudness.Integrated);

    /// <summary>
    /// Above -1 dBTP counts as hot. A non-finite true peak never does.
    /// </summary>
    public bool PeakTooHot => double.IsFinite(Loudness.TruePeakDb) && Loudness.TruePeakDb > -1;

    // ─── The advice ─────────────────────────────────────────────────────────
    /// <summary>
    /// The ceiling is the RAIL's, not 0 dB: a main input already at the
    /// rail has nothing left to offer, and saying "raise it" there would be
    /// a button that asks for a change the setter is about to clamp to nothing.
    /// </summary>
    public bool CanLiftInput => InputLift.CanLift(_studio.Settings.InputGain);

    /// <summary>
    /// The ability to act on the verdict, without which the verdict is a
    /// scold.
    /// </summary>
    public bool LoudnessOffTarget
        => double.IsFinite(Loudness.Integrated) && !Loudness.IsOnTarget(_studio.Settings.LoudnessTargetLUFS, _studio.Settings.LoudnessToleranceLU);

    /// <summary>
    /// Shown only when the mix is quiet and the input still has room to rise.
    /// </summary>
    public bool ShowRaiseInputAdvice
        => LoudnessOffTarget && Loudness.Integrated < _studio.Settings.LoudnessTargetLUFS && CanLiftInput;

    /// <summary>
    /// Raises the main input through the studio.
    /// </summary>
    public bool RaiseInput() => _studio.RaiseMainInput();
    public System.Collections.Generic.IReadOnlyList<DestinationNode> Destinations()
    {
        var s = _studio;
        var muted = s.BroadcastMuted;
        var recording = s.Recording?.IsRecording == true;
        var broadcasting = s.Broadcast?.IsBroadcasting == true;
        // Muting the whole mix or stopping the engine mutes the recording node. The stream node
        // and the monitor node inherit this state.
        var recState = muted || !EngineRunning ? RowFlowState.Muted : RowFlowState.Normal;
        var rec = new DestinationNode(DestinationKind.Recording, L10n.Get("RECORDING"),
            muted ? L10n.Get("muted") : recording ? L10n.Get("recording") : L10n.Get("not recording"),
            recState, !recording, Struck: muted,
            Tooltip: muted
                ? L10n.Get("The mix is muted, so a recording would capture silence. Click to unmute it.")
                : L10n.Get("Click to mute the whole mix — the recording, the stream and the captions all go silent together. Nobody wants a silent recording and a live stream, so this one mutes everything; to silence only the people watching at home, click STREAM instead."));
        var streamMuted = s.Settings.StreamAudioMuted;
        // The stream's own mute wins; otherwise it follows the recording node.
        var streamState = streamMuted ? RowFlowState.Muted : recState;
        var str = new DestinationNode(DestinationKind.Stream, L10n.Get("STREAM"),
            streamMuted ? L10n.Get("muted")
            : broadcasting ? (muted ? L10n.Get("live, silent") : L10n.Get("live")) : L10n.Get("offline"),
            streamState, !broadcasting, Struck: streamMuted,
            Tooltip: muted
                ? L10n.Get("The whole mix is muted, so the stream is carrying silence whatever this node says. Unmute the mix at RECORDING or at the Final Mix fader.")
                : streamMuted
                    ? L10n.Get("The stream is muted on its own: it is still live, still receiving frames, but they are silent. The recording, the captions and this Mac's speakers are unaffected. Click to let sound through to the stream again.")
                    : L10n.Get("Click to mute the stream ALONE — the recording, the captions and this Mac's speakers carry on as they are. Useful when something is being said that belongs in the room and not on the internet. The stream keeps running and keeps receiving frames, so the platform never sees it stop; they are simply silent."));
        var mixer = s.AudioEngine?.Mixer;
        var monitorMuted = mixer?.MonitorMuted == true;
        // With no mixer the level reads negative infinity.
        var monitorDb = mixer is null ? float.NegativeInfinity : GainStaging.LinearToDb(mixer.MonitorVolume);
        // Below -20 dB is Caution: a volume of 0.05 is about -26 dB.
        var monState = monitorMuted || recState == RowFlowState.Muted ? RowFlowState.Muted
                       : monitorDb < -20f ? RowFlowState.Caution : recState;
        var mon = new DestinationNode(DestinationKind.ThisPc, L10n.Get("THIS PC"),
            monitorMuted ? L10n.Get("muted") : muted || !EngineRunning ? L10n.Get("nothing to play") : MeterDisplay.DbText(mixer?.MonitorVolume ?? 0),
            monState, Dimmed: false, Struck: monitorMuted,
            Tooltip: monitorMuted
                ? L10n.Get("Click to play the mix out of this Mac again. On a laptop with its own microphone live, do this on headphones only — the microphone will hear the speakers and howl.")
                : L10n.Get("Click to silence this Mac's speakers. It reaches nobody watching at home, and it is not the house system — that belongs to the desk."));
        return new[] { rec, str, mon };
    }

    /// <summary>The three outputs toggle, which is what the console means by a node.</summary>
    public void ClickDestination(DestinationKind kind)
    {
        switch (kind)
        {
            // The recording node toggles the whole-mix mute, not the recording itself.
            case DestinationKind.Recording: _studio.SetOutputMuted(!_studio.BroadcastMuted); break;
            case DestinationKind.Stream:    _studio.SetStreamAudioMuted(!_studio.Settings.StreamAudioMuted); break;
            default:                        _studio.SetMonitorMuted(!MonitorMuted); break;
        }
        // ProgramFaderDb reads -60 while the mix is muted, so it can change with any of these
        // toggles.
        OnPropertyChanged(nameof(ProgramFaderDb));
    }

    /// <summary>Every muted row, and the app row while no app is chosen.</summary>
    public int MutedInputCount =>
        _all.Count(r => r.IsMuted || (r.Kind == AudioRowKind.AppAudio && r.NoAppChosen));

    // ─── Service-audio checks ───────────────────────────────────────────────
    [ObservableProperty] AirCheckState _airCheck;

    /// <summary>
    /// What the console drew last time, so the banner is re-evaluated only
    /// when its inputs change.
    /// </summary>
    private AirCheckInputs? _lastAirInputs;

    public void RunAirCheck()
    {
        switch (AirCheck.Action)
        {
            // Unmute and Restart share one path: unmute, then start the engine if it is stopped.
            case AirCheckAction.Unmute:
            case AirCheckAction.Restart:
                _studio.SetOutputMuted(false);
                if (!EngineRunning) _studio.AudioEngine?.Start();
                break;
            case AirCheckAction.BringItUp:
                // Master back to unity.
                _studio.SetMasterVolume(1f);
                break;
            case AirCheckAction.RaiseInput:
                _studio.RaiseMainInput();
                break;
            case AirCheckAction.MuteAll:
                _studio.SetOutputMuted(true);
                break;
        }
        // Re-evaluates at once so the banner reflects the action without waiting for the timer.
        Tick();
    }

    /// <summary>Refreshes every row from the live engine — called by the view's own timer.</summary>
    public void Tick()
    {
        var engine = _studio.AudioEngine;
        var mixer = engine?.Mixer;
        var pipelineForMeter = engine?.Pipeline;
        var engineRunning = EngineRunning;
        foreach (var r in _all)
        {
            switch (r.Kind)
            {
                case AudioRowKind.HardwareInput:
                    var meter = pipelineForMeter?.Meter;
                    var raw = meter is null ? 0f : MeterDisplay.MainInputLevel(meter.LeftLevel, meter.RightLevel, _studio.Settings.InputGain, r.IsMuted);
                    var peak = meter is null || r.IsMuted ? 0f
                        : System.MathF.Min(1, System.MathF.Max(meter.LeftPeak, meter.RightPeak) * _studio.Settings.InputGain);
                    r.SetLevels(raw, peak, engineRunning);
                    break;
                case AudioRowKind.NamedInput:
                    // The pipeline's meter is keyed by the input's own
                    // identity. A missing meter reads 0.
                    var namedMeter = System.Guid.TryParse(r.Key, out var namedId)
                        ? pipelineForMeter?.NamedMeter(namedId) : null;
                    var namedRaw = namedMeter is null ? 0f
                        : MeterScale.Scale(System.MathF.Max(namedMeter.LeftLevel, namedMeter.RightLevel), System.Math.Clamp(r.Gain, 0f, 1f));
                    var namedPeak = namedMeter is null ? 0f
                        : MeterScale.Scale(System.MathF.Max(namedMeter.LeftPeak, namedMeter.RightPeak), r.Gain);
                    r.SetLevels(namedRaw, namedPeak, engineRunning);
                    break;
                case AudioRowKind.AppAudio:
                    // The capture's own meter, scaled by the row's own fader.
                    var app = MeterDisplay.AppLevel(_app?.Level ?? 0f, _studio.Settings.AppAudioVolume);
                    r.SetLevels(app, app, engineRunning);
                    break;
                case AudioRowKind.VideoOverlay:
                    var overlay = _overlayLevel?.Invoke() ?? 0f;
                    r.SetLevels(overlay, overlay, engineRunning);
                    break;
                default:
                    // Camera rows are looked up in the mixer by their key. A source not yet
                    // published reads 0.
                    var src = mixer?.Source(r.Key);
                    r.SetLevels(src?.Level ?? 0f, src?.Peak ?? 0f, engineRunning);
                    break;
            }
        }
        var master = _studio.MasterVolume;
        if (mixer != null)
        {
            // The mix meter reads the processed left and right levels, whichever is louder.
            MixLevel = System.MathF.Max(mixer.ProcessedLeft, mixer.ProcessedRight);
            var held = MeterDisplay.MixPeak(mixer.MasterPeakLeft, mixer.MasterPeakRight, master);
            MixPeak = held;
            Loudness = mixer.Loudness;
        }
        else { MixLevel = MixPeak = 0; Loudness = LoudnessReading.Silent; }
        var silent = PelvaLia.Core.Audio.AudioClassifier.IsOutputSilent(_studio.BroadcastMuted, !EngineRunning, master);
        MixState = silent ? RowFlowState.Muted : RowFlowState.Normal;
        // Evaluated every tick, after the meters are current: the verdict
        // needs the LIVE loudness reading, and the banner is supposed to
        // clear the moment the condition stops holding, not on a timer.
        var s = _studio.Settings;
        var inputs = new AirCheckInputs(
            MixMuted: _studio.BroadcastMuted,
            EngineStopped: !EngineRunning,
            MasterVolume: master,
            LowOutputWarningDb: s.LowOutputWarningDB,
            RecordingOrBroadcasting: _studio.Recording?.IsRecording == true || _studio.Broadcast?.IsBroadcasting == true,
            Loudness: Loudness,
            TargetLufs: s.LoudnessTargetLUFS,
            LowLoudnessWarningLu: s.LowLoudnessWarningLU,
            InputGain: s.InputGain,
            MutedInputs: MutedInputCount,
            StreamMuted: s.StreamAudioMuted);
        // Evaluates when there is no previous input set, no verdict yet, or a difference that
        // matters to the banner.
        if (_lastAirInputs is null || AirCheck is null || !SameBanner(_lastAirInputs, inputs))
        {
            AirCheck = PelvaLia.Core.ViewModels.Audio.AirCheck.Evaluate(inputs);
            _lastAirInputs = inputs;
        }
        else _lastAirInputs = inputs;
    }

    /// <summary>
    /// Float fields compare within 0.001. Integrated loudness compares rounded to whole LU, so
    /// -18.4 and -17.6 both round to -18 and count as the same.
    /// </summary>
    private static bool SameBanner(AirCheckInputs a, AirCheckInputs b)
        => a.MixMuted == b.MixMuted
           && a.EngineStopped == b.EngineStopped
           && System.MathF.Abs(a.MasterVolume - b.MasterVolume) < 0.001f
           && a.MutedInputs == b.MutedInputs
           && a.StreamMuted == b.StreamMuted
           && a.RecordingOrBroadcasting == b.RecordingOrBroadcasting
           && System.MathF.Abs(a.InputGain - b.InputGain) < 0.001f
           && System.Math.Abs(a.TargetLufs - b.TargetLufs) < 0.001
           && a.Loudness.HasSignal == b.Loudness.HasSignal
           && System.Math.Round(a.Loudness.Integrated) == System.Math.Round(b.Loudness.Integrated);

    // ─── Output device ──────────────────────────────────────────────────────
    public System.Collections.Generic.IReadOnlyList<string> OutputDevices =>
        _studio.AudioEngine?.OutputDevices.Select(d => d.Name).ToList() ?? new System.Collections.Generic.List<string>();

    public string? SelectedOutput => _studio.Settings.SelectedOutputDeviceName;

    public bool SelectedOutputMissing
    {
        get
        {
            var name = SelectedOutput;
            // Null means nothing saved. A saved name missing from the engine's list is reported as
            // missing.
            return name is not null && !OutputDevices.Contains(name);
        }
    }

    /// <summary>
    /// Choosing an output also starts its monitor output.
    /// </summary>
    public void SelectOutput(string name) => _studio.AudioEngine?.SelectOutputDevice(name);

    // ─── SEPARATE AUDIO FILES ───────────────────────────────────────────────
    public bool SeparateAudioEnabled
    {
        get => _studio.Settings.SeparateAudioEnabled;
        // Write, save, then notify, so a listener reading the setting sees the saved value.
        set { _studio.Settings.SeparateAudioEnabled = value; _studio.SettingsChanged(); OnPropertyChanged(); }
    }
    public bool SeparateAudioIncludeEffects
    {
        get => _studio.Settings.SeparateAudioIncludeEffects;
        set { _studio.Settings.SeparateAudioIncludeEffects = value; _studio.SettingsChanged(); OnPropertyChanged(); }
    }
    public SeparateAudioFormat SeparateAudioFormat
    {
        get => _studio.Settings.SeparateAudioFormat;
        set { _studio.Settings.SeparateAudioFormat = value; _studio.SettingsChanged(); OnPropertyChanged(); }
    }

    // ─── MONITOR-PLAYBACK FORCED MUTE ───────────────────────────────────────
    // Always false.
    public bool PlayMonitorCrash => false;
}
