/*
 * Opens a shared-mode WASAPI capture device, runs it through an InputPipeline into an AudioMixer,
 * and plays the mix through a monitor output paced by a MixClock. Start applies saved levels,
 * starts the clock and monitor, asks the resilience controller which input to boot, and only then
 * arms the periodic timer. Every input change goes through SelectInputDevice under one lock; it
 * walks a failover chain until a device opens or the controller chooses fallback or silence.
 * Device-change and capture-fault events report to the controller, and the timer thread turns the
 * controller's decisions into device calls through ExecuteActions, then runs the health
 * classifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;

namespace PelvaLia.Media.Audio;

/// <summary>Owns shared-mode WASAPI capture + a real output device, feeding them through the
/// PelvaLia.Core AudioMixer.</summary>
public sealed class WasapiAudioEngine : PelvaLia.Core.Audio.IAudioEngineControl, IDisposable
{
    public const int DefaultSampleRate = 48000;
    /// <summary>
    /// The same block size is handed to MixClock and to the monitor's IsDriving check, so the clock
    /// and the output agree on how much audio one step is.
    /// </summary>
    public const int BlockFrames = 480; // 10 ms @ 48k

    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly IClock _clock;
    private readonly AudioTimings _timings;
    private readonly WasapiDeviceEnumerator _devices = new();
    private readonly WasapiCaptureFactory _captureFactory;

    // Restart decisions come from here; the engine renders them via SelectInputDevice().
    public AudioResilienceController Resilience { get; }

    public AudioMixer Mixer { get; }
    public InputPipeline Pipeline { get; }  // voice chain + channel extract + meter
    public MixerSource AppSource { get; }
    public MixerSource PadSource { get; }
    public SoundPadDeck PadDeck { get; }
    public SoundPadPlayer Pads { get; }
    public TimeSpan TickInterval { get; }

    /// <summary>
    /// Taken only by SelectInputDevice, so one selection and its failover loop run at a time;
    /// ExecuteActions may re-enter SelectInputDevice from inside the lock on the same thread, which
    /// C# locks allow.
    /// </summary>
    private readonly object _gate = new();
    private WasapiMonitorOutput? _monitor;
    private MixClock? _mixClock;
    private IAudioCaptureDevice? _capture;
    private bool _shouldBeRunning;
    private string? _currentId;
    private string? _lastWarning;
    /// <summary>
    /// Monotonic time at which the processed output was first judged silent while the chain should
    /// carry audio; null when not silent or when master volume is effectively zero.
    /// </summary>
    private TimeSpan? _deadChainStart;
    private TimeSpan _lastHealth;
    /// <summary>
    /// 0/1 flag used by OnTick to drop a timer callback that overlaps one still running.
    /// </summary>
    private int _tickBusy;

    /// <summary>
    /// Counts only a published capture; RunHealth separately treats an engaged camera backup as
    /// running.
    /// </summary>
    public bool IsRunning => _capture != null;
    public string? SelectedName { get; private set; }
    public string? EngineStartError { get; private set; }
    public bool DidMuteForInternalMic { get; private set; }
    public IReadOnlyList<AudioDeviceInfo> InputDevices => _devices.InputDevices();
    public IReadOnlyList<AudioDeviceInfo> OutputDevices => _devices.OutputDevices();

    public event Action<string?>? HealthWarningChanged;
    public event Action? DevicesListChanged;

    public WasapiAudioEngine(AppSettings settings, Action saveSettings, IClock? clock = null,
        AudioTimings? timings = null, int sampleRate = DefaultSampleRate)
    {
        _settings = settings;
        _save = saveSettings;
        _clock = clock ?? SystemClock.Instance;
        _timings = timings ?? AudioTimings.FromSettings(settings);
        Mixer = new AudioMixer(sampleRate, 4096, null, _timings);
        Pipeline = new InputPipeline(Mixer, _timings);
        _captureFactory = new WasapiCaptureFactory(sampleRate);
        Resilience = new AudioResilienceController(_clock, () => _timings);
        AppSource = Mixer.AddSource("app", SourceKind.AppAudio);
        PadSource = Mixer.AddSource("pads", SourceKind.SoundPads);
        PadDeck = new SoundPadDeck(sampleRate);
        Pads = new SoundPadPlayer(Mixer, PadSource, PadDeck,
            () => SportsAudioSettings.FromJson(_settings.SportsAudio),
            () => _devices.FindOutputIdByName(_settings.SelectedOutputDeviceName));
        _devices.DevicesChanged += OnDevicesChanged;
        // Tick period is a quarter of the shorter debounce, floored at 20 ms: debounces of 400 ms
        // and 200 ms give 200 / 4 = 50 ms, while a 40 ms debounce gives 10 ms and is raised to 20.
        var tickMs = Math.Max(20, Math.Min(_timings.RestartDebounce.TotalMilliseconds,
            _timings.DeviceTopologyDebounce.TotalMilliseconds) / 4);
        // Created disarmed; Start arms it with TickInterval and Stop disarms it again.
        _tick = new System.Threading.Timer(_ => OnTick(), null, System.Threading.Timeout.Infinite,
            System.Threading.Timeout.Infinite);
        TickInterval = TimeSpan.FromMilliseconds(tickMs);
    }
    private readonly System.Threading.Timer _tick;

    public void SetRecording(bool recording) => Resilience.OnRecordingChanged(recording);

    public void Start()
    {
        _shouldBeRunning = true;
        Resilience.State.ShouldBeRunning = true;
        ApplySavedLevels();
        // Start may be called again, so the previous clock is disposed before a new one replaces
        // it; the lambda reads _monitor on every call, so it follows monitors recreated by
        // StartMonitor.
        _mixClock?.Dispose();
        _mixClock = new MixClock(Mixer, BlockFrames, () => _monitor?.IsDriving(BlockFrames) ?? false);
        _mixClock.Start();
        StartMonitor();
        var devices = _devices.InputDevices();
        Resilience.SetDevices(devices);
        // Boot picks the device name from the saved choice and the current list; null leaves
        // capture closed here, and the selection is not persisted so booting never rewrites the
        // saved name.
        var name = Resilience.Boot(_settings.SelectedAudioDeviceName, devices);
        if (name is not null) SelectInputDevice(name, persist: false);
        // Armed last so the first tick already sees the device list and the boot selection.
        _tick.Change(TickInterval, TickInterval);
    }

    public void Stop()
    {
        _shouldBeRunning = false;
        Resilience.State.ShouldBeRunning = false;
        // Disarms the timer before closing capture; the monitor and mix clock keep running until
        // Dispose.
        _tick.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        CloseCapture();
        Mixer.ResetMeters();
    }

    private void ApplySavedLevels()
    {
        Mixer.MasterVolume = _settings.MasterVolume;
        Mixer.MonitorVolume = _settings.MonitorVolume;
        // Only the app volume is clamped to 0..1 here; master and monitor volumes go to the mixer
        // as saved.
        AppSource.Volume = Math.Clamp(_settings.AppAudioVolume, 0f, 1f);
        Mixer.ConfigureMeters(_settings.MeterPeakHoldSeconds, _settings.MeterPeakFallDBPerSecond);
        Mixer.SetSports(SportsAudioSettings.FromJson(_settings.SportsAudio));
        PadDeck.ResponseSeconds = SportsAudioSettings.FromJson(_settings.SportsAudio).PadResponseSeconds;
        ApplyMixProfile();
    }

    public void ApplyMixProfile() => Mixer.SetMasterProfile(
        DeviceAudioProfile.FromJson(_settings.MainMixProfile), _settings.MainMixProcessingEnabled);

    // ---- monitor output ----
    public void StartMonitor()
    {
        try
        {
            // Any earlier monitor is disposed before a new one takes its place.
            _monitor?.Dispose();
            var monitor = new WasapiMonitorOutput(Mixer);
            _monitor = monitor;
            _monitor.Faulted += message => ThreadPool.QueueUserWorkItem(_ =>
            {
                // The handler captured this monitor instance, so a fault from a monitor that has
                // since been replaced is ignored; otherwise the error is recorded and the output
                // rebuilt off the fault thread.
                if (_monitor != monitor) return;
                EngineStartError = "Output: " + message;
                if (_shouldBeRunning) StartMonitor();
            });
            var id = _devices.FindOutputIdByName(_settings.SelectedOutputDeviceName);
            _monitor.Start(id); // null -> default output
        }
        catch (Exception ex) { EngineStartError = "Output: " + ex.Message; }
    }

    /// <summary>Name-only persistence: the monitor follows the device NAME, so a
    /// churned endpoint ID re-resolves transparently.</summary>
    public void SelectOutputDevice(string name, bool persist = true)
    {
        // The name is saved before the restart, so StartMonitor resolves the newly chosen device.
        if (persist) { _settings.SelectedOutputDeviceName = name; _save(); }
        StartMonitor();
    }

    /// <summary>True when a saved output name has no device right now.</summary>
    public bool SavedOutputMissing =>
        _settings.SelectedOutputDeviceName is { } name && _devices.FindOutputIdByName(name) == null;

    // ---- input selection with internal-mic safety + graduated fallback chain ----
    public bool SelectInputDevice(string name, bool persist = true)
    {
        lock (_gate)
        {
            // The selection before this call is passed to the failover evaluator on every failure.
            var before = SelectedName;
            // A manual pick cancels any scheduled grace restart before touching devices.
            Resilience.OnDevicePicked(name);
            // Names already attempted; the evaluator receives them so it can avoid offering the
            // same device twice.
            var tried = new HashSet<string>();
            var candidate = name;
            string? lastErr = null;
            while (true)
            {
                // Re-enumerated on each attempt because devices can appear or vanish while the
                // chain is walked.
                var devices = _devices.InputDevices();
                Resilience.SetDevices(devices);
                var info = devices.FirstOrDefault(d => d.Name == candidate);
                if (info != null && TryOpen(info, out var err))
                {
                    SelectedName = candidate;
                    Resilience.State.SelectedName = candidate;
                    Resilience.State.SelectedId = info.Id;
                    Resilience.State.GraphExists = true;
                    Resilience.State.EngineRunning = true;
                    Resilience.OnEngineRunning();
                    Resilience.Machine.MarkActive(candidate);
                    // Only the device the caller asked for is persisted; a fallback that opened is
                    // never saved as the choice.
                    if (persist && candidate == name)
                    {
                        _settings.SelectedAudioDeviceId = 0; // clear any legacy literal so
                        _settings.SelectedAudioDeviceName = name; // resolution is by NAME, not id
                        Resilience.State.IntendedName = name;
                        _save();
                    }
                    // With no fallback the error clears; otherwise it names both devices, e.g. 'A'
                    // failed and 'B' opened gives "'A' couldn't start (the audio device could not
                    // be opened) — using 'B' instead".
                    EngineStartError = candidate != name ? $"Audio: '{name}' couldn't start ({lastErr ?? "unavailable"}) — using '{candidate}' instead" : null;
                    // A silent-gain main input means every stream opened clean and
                    // MIXES NOTHING: never come up deaf.
                    if (candidate != name && Pipeline.Main is { } main && main.Volume < 0.01f)
                    {
                        main.Volume = 1f;
                        EngineStartError = $"Audio: fell back to '{candidate}' — gain was 0%, restored to 100%";
                    }
                    // Cleared first so the flag reflects only the device just opened; opening a
                    // non-internal device does not unmute the monitor.
                    DidMuteForInternalMic = false;
                    if (_devices.IsInternalMicrophone(info.Id)) { Mixer.MonitorMuted = true; DidMuteForInternalMic = true; }
                    return true;
                }
                // ??= keeps the first failure reason, normally that of the requested device, for
                // the fallback message.
                lastErr ??= info == null ? $"'{candidate}' disappeared before start" : "the audio device could not be opened";
                if (info != null) EngineStartError = lastErr;
                tried.Add(candidate);
                var decision = AudioHealth.EvaluateDeviceFailover(
                    candidate, before, _settings.AudioFallbackDeviceName, devices.Select(d => d.Name).ToList(), tried);
                // On GiveUp the capture is closed, fallback state refreshed, and the controller's
                // drained actions run at once, still inside the lock, before returning false.
                if (decision.Kind == AudioHealth.FailoverKind.GiveUp)
                {
                    CloseCapture();
                    UpdateFallbackState();
                    Resilience.ApplyFallbackOrSilence(name);
                    ExecuteActions(Resilience.Drain());
                    return false;
                }
                candidate = decision.Name!;
            }
        }
    }

    private bool TryOpen(AudioDeviceInfo info, out string? error)
    {
        error = null;
        IAudioCaptureDevice? capture = null;
        // Closing first means a failed open leaves no capture running and _capture null.
        CloseCapture();
        try
        {
            var routing = RoutingFor(info);
            NamedInputSet? named = _settings.NamedInputsByDevice.TryGetValue(info.Name, out var namedEl)
                ? NamedInputSet.FromJson(namedEl) : null;
            var echo = AudioHealth.ResolveEchoCancellation(info.Name, _settings.EchoCancellationByDevice, info.IsInternalMic);
            // The pipeline is shaped for this device's channel count and routing before the
            // capture starts feeding it.
            Pipeline.Configure(info.Channels, routing, named, 4096);
            var outId = _devices.FindOutputIdByName(_settings.SelectedOutputDeviceName);
            // Echo cancellation is requested only when both the per-device resolution and the
            // global setting allow it, with the selected output as its reference.
            var options = new CaptureOptions(Mixer.SampleRate, info.Channels,
                EchoCancellation: echo && _settings.EchoCancellationEnabled
                    ? new EchoCancellationOptions(true, outId,
                        AudioHealth.EchoStrength(_settings.EchoCancellationAuto,
                            _settings.EchoCancellationStrength, _settings.MasterVolume))
                    : null);
            capture = _captureFactory.Open(info.Id, options, Pipeline);
            // ORDERING: subscribe Faulted, Start(), THEN publish _capture, then profiles.
            capture.Faulted += OnCaptureFaulted;
            // Start runs before publishing, so a Start failure never leaves _capture pointing at a
            // dead device.
            capture.Start();
            _capture = capture;
            _currentId = info.Id;
            ApplyInputProfile(info.Name);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // A capture that failed before being published is unsubscribed and disposed here; if
            // ApplyInputProfile throws after publishing, the CloseCapture call below handles it.
            if (capture != null && capture != _capture) { capture.Faulted -= OnCaptureFaulted; capture.Dispose(); }
            CloseCapture();
            return false;
        }
    }

    private InputChannelRouting RoutingFor(AudioDeviceInfo info)
    {
        // Legacy routing migration runs on every lookup.
        InputChannelRouting.MigrateLegacyPairs(_settings);
        if (_settings.InputChannelRoutings.TryGetValue(info.Name, out var el))
            if (InputChannelRouting.FromJson(el) is { } saved) return saved;
        var fresh = InputChannelRouting.DefaultFor(info.Channels);
        // Defaults are written back only for devices with more than two channels; mono and stereo
        // defaults are recomputed each time.
        if (info.Channels > 2) { _settings.InputChannelRoutings[info.Name] = fresh.ToJson(); _save(); }
        return fresh;
    }

    private void ApplyInputProfile(string deviceName)
    {
        // NEVER inline the formulas here: the effective chain comes from ChainResolver.
        var profile = DeviceAudioProfile.Get(_settings, deviceName) ?? LegacyProfile();
        // Gain precedence: the profile's InputGain, then the per-device gain map, then the global
        // InputGain.
        var gain = profile.InputGain
            ?? AudioHealth.ResolveInputGain(deviceName, _settings.InputGainsByDevice, _settings.InputGain);
        var voiceName = _settings.VoiceBySource.TryGetValue("main", out var vn) ? vn : null;
        // The voice name is looked up upper-cased; an unknown name yields null.
        var voice = voiceName != null ? VoiceAdjustment.ReadAll(_settings).GetValueOrDefault(voiceName.ToUpperInvariant()) : null;
        if (Pipeline.Main is { } mainSource)
        {
            // Camera backup state is an input here, which is why engaging or releasing the backup
            // calls RefreshInputChain.
            var (outGain, chain) = ChainResolver.MainInput(
                profile, voice, _settings.MainInputProcessingEnabled, gain, Resilience.CameraBackupEngaged);
            mainSource.Volume = outGain;
            mainSource.Chain.Apply(chain);
            mainSource.UseChain = true;
        }
    }

    /// <summary>
    /// Maps the flat per-effect settings fields one-to-one onto a profile.
    /// </summary>
    private DeviceAudioProfile LegacyProfile() => new()
    {
        LowCutEnabled = _settings.LowCutEnabled, LowCutFrequency = _settings.LowCutFrequency,
        NoiseGateEnabled = _settings.NoiseGateEnabled, NoiseGateThreshold = _settings.NoiseGateThreshold,
        CompressorEnabled = _settings.CompressorEnabled, CompressorThreshold = _settings.CompressorThreshold, CompressorRatio = _settings.CompressorRatio,
        DeEsserEnabled = _settings.DeEsserEnabled, DeEsserFrequency = _settings.DeEsserFrequency, DeEsserReduction = _settings.DeEsserReduction,
        PresenceEnabled = _settings.PresenceEnabled, PresenceFrequency = _settings.PresenceFrequency, PresenceGain = _settings.PresenceGain,
        LimiterEnabled = _settings.LimiterEnabled, LimiterPreGain = _settings.LimiterPreGain,
        ReverbEnabled = _settings.ReverbEnabled, ReverbWetDryMix = _settings.ReverbWetDryMix, ReverbPreset = _settings.ReverbPreset,
    };

    /// <summary>
    /// Without a selected device there is no chain to refresh.
    /// </summary>
    public void RefreshInputChain() { if (SelectedName != null) ApplyInputProfile(SelectedName); }

    private void CloseCapture()
    {
        // Safe to call repeatedly; with no capture it only returns.
        if (_capture is null) return;
        var c = _capture;
        // Cleared before stopping so IsRunning reads false at once, and the handler is removed so
        // a fault raised during shutdown doesn't reach OnCaptureFaulted.
        _capture = null;
        c.Faulted -= OnCaptureFaulted;
        c.Stop(); c.Dispose();
        // Meter levels are zeroed so RunHealth doesn't read stale input from a closed device.
        Pipeline.Meter.Reset();
    }

    // ---- resilience / validation ----
    private void OnDevicesChanged(DeviceChangeKind kind, string id)
    {
        // Ignored when stopped; otherwise the controller gets the fresh list, and any resulting
        // actions run on a later tick.
        if (!_shouldBeRunning) return;
        Resilience.OnDeviceListChanged(_devices.InputDevices());
        DevicesListChanged?.Invoke();
    }

    private void OnCaptureFaulted(string message)
    {
        if (!_shouldBeRunning) return;
        // The fault is only recorded and reported; the controller decides on a later tick whether
        // to restart or fail over.
        EngineStartError = message;
        // The decision below knows whether the device is gone, because it looks it up.
        var present = SelectedName != null && _devices.InputDevices().Any(d => d.Name == SelectedName);
        Resilience.OnSelectedDevicePropertyChanged(present, alive: true);
    }

    private void OnTick()
    {
        // A callback arriving while one is still running returns at once.
        if (Interlocked.Exchange(ref _tickBusy, 1) == 1) return;
        // Fallback state is refreshed before Tick so the controller decides on the current camera
        // and fallback settings.
        try { UpdateFallbackState(); ExecuteActions(Resilience.Tick()); RunHealth(); }
        catch (Exception ex) { EngineStartError = ex.Message; } // NEVER propagate from the tick thread: an escaped exception kills the process
        finally { Volatile.Write(ref _tickBusy, 0); }
    }

    /// <summary>Hands the saved backup choice, and whether the backup camera's audio is playing in
    /// the mix, to the resilience controller's view of the host.</summary>
    private void UpdateFallbackState()
    {
        var state = Resilience.State;
        state.FallbackDeviceName = _settings.AudioFallbackDeviceName;
        state.FallbackCameraId = _settings.AudioFallbackCameraId;
        // True only when a backup camera is saved and the mixer has a source under that camera's
        // content key.
        state.CameraHasLivePlayer = _settings.AudioFallbackCameraId is { } camera
            && Mixer.Source(PelvaLia.Core.State.Studio.ContentKey(camera)) is not null;
    }

    /// <summary>Renders the controller's ordered action list. No decision logic lives in
    /// this method.</summary>
    private void ExecuteActions(IReadOnlyList<AudioAction> actions)
    {
        // Actions run in the order the controller returned them.
        foreach (var a in actions)
            switch (a.Kind)
            {
                case PelvaLia.Core.Audio.AudioActionKind.SelectDevice:
                    if (a.Device != null) SelectInputDevice(a.Device, a.Persist);
                    break;
                case PelvaLia.Core.Audio.AudioActionKind.Restart:
                case PelvaLia.Core.Audio.AudioActionKind.SoftResume:
                case PelvaLia.Core.Audio.AudioActionKind.CoalescedRebuild:
                    // Restart-type actions reopen the current device, or the silenced one when
                    // nothing is selected, without persisting; with neither set they do nothing.
                    if (SelectedName != null || Resilience.State.SilencedDeviceName != null)
                        SelectInputDevice(SelectedName ?? Resilience.State.SilencedDeviceName!, persist: false);
                    break;
                case PelvaLia.Core.Audio.AudioActionKind.SoftStop:
                case PelvaLia.Core.Audio.AudioActionKind.ApplySilence:
                    // Silence and soft stop only close capture; the selected name is kept for a
                    // later restart.
                    CloseCapture();
                    break;
                case PelvaLia.Core.Audio.AudioActionKind.EngageCameraBackup:
                    CameraBackupChanged?.Invoke(a.Camera, true);
                    // Refreshed because ChainResolver reads CameraBackupEngaged.
                    RefreshInputChain();
                    break;
                case PelvaLia.Core.Audio.AudioActionKind.ReleaseCameraBackup:
                    CameraBackupChanged?.Invoke(null, false);
                    RefreshInputChain();
                    break;
                case PelvaLia.Core.Audio.AudioActionKind.FlagInstability:
                    EngineStartError = "Audio interface unstable — check the cable or USB port";
                    break;
            }
    }

    /// <summary>Raised when the backup camera takes over or releases the audio.
    /// Null = back to the normal mix.</summary>
    public event Action<Guid?, bool>? CameraBackupChanged;

    private void RunHealth()
    {
        var now = _clock.Monotonic;
        // Throttled to HealthWatchInterval even though the tick runs more often.
        if (now - _lastHealth < _timings.HealthWatchInterval) return;
        _lastHealth = now;
        var inL = Pipeline.Meter.LeftLevel; var inR = Pipeline.Meter.RightLevel;

        // A master volume at or below 0.001 counts as deliberately muted, so dead-chain tracking
        // is reset rather than evaluated.
        if (Mixer.MasterVolume <= 0.001f) _deadChainStart = null;
        else
        {
            var (sil, start) = AudioHealth.EvaluateOutputChainHealth(
                inL, inR, Mixer.ProcessedLeft, Mixer.ProcessedRight, _deadChainStart, now,
                _timings.DeadChainSilence);
            _deadChainStart = start;
            // A silent chain schedules a restart only while running and not recording.
            if (sil && !Resilience.State.Recording && _shouldBeRunning) Resilience.ScheduleRestart();
        }

        // ONE snapshot feeding the ONE classifier.
        var inputs = new AudioHealthInputs
        {
            EngineRunning = IsRunning || Resilience.CameraBackupEngaged,
            EngineStoppedFor = IsRunning ? TimeSpan.Zero
                : _timings.EngineStoppedWarningAfter + TimeSpan.FromTicks(1),
            AnyDeviceInGrace = Resilience.Machine.GracedDeviceNames().Count > 0,
            DeliberateSilence = Resilience.State.DeliberateSilence,
            SilencedDeviceName = Resilience.State.SilencedDeviceName,
            EngineStartError = EngineStartError,
            Recording = Resilience.State.Recording,
            ProcessedLeft = Mixer.ProcessedLeft, ProcessedRight = Mixer.ProcessedRight,
            ProcessedSilentFor = _deadChainStart is { } s ? now - s : TimeSpan.Zero,
            InputLeft = inL, InputRight = inR,
            FeedbackDetected = Mixer.FeedbackDetected,
            ReconnectingAfterHalRestart = Resilience.HalReconnecting,
        };
        // When stopped, EngineStoppedFor is set one tick past the warning threshold, so the
        // classifier treats the stop as already overdue rather than timing it.
        var warn = AudioClassifier.HealthWarning(inputs, _timings);
        // Listeners hear only changes, including a change back to null.
        if (warn != _lastWarning) { _lastWarning = warn; HealthWarningChanged?.Invoke(warn); }
    }

    public void Dispose()
    {
        // Cleared first so fault and device handlers ignore events raised during teardown; the
        // timer is disposed next to stop further ticks.
        _shouldBeRunning = false;
        _tick.Dispose();
        Pads.Dispose();
        _devices.DevicesChanged -= OnDevicesChanged;
        CloseCapture();
        _monitor?.Dispose(); _mixClock?.Dispose(); _devices.Dispose();
    }
}
