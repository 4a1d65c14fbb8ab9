/*
 * Captures the audio of one chosen application and its child processes through WASAPI process
 * loopback and hands it to a callback as left and right float blocks at the mix rate. RunningApps
 * builds the pick list, Start opens the recorder and sizes per-channel scratch buffers and
 * optional resamplers, and OnData fills those buffers on each callback, updates a level meter and
 * forwards either the raw or the resampled blocks. Chosen remembers the last started app so
 * TryResume can restart it later, and Stop keeps or clears that memory.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PelvaLia.Core.Audio;

namespace PelvaLia.Media.Audio;

/// <summary>Per-app capture via WASAPI process loopback.</summary>
public sealed class WasapiAppAudioCapture : IAppAudioCapture, IDisposable
{
    private readonly int _mixRate;
    private WasapiRecorder? _recorder;
    private Action<ReadOnlySpan<float>, ReadOnlySpan<float>>? _sink;
    private StreamResampler[] _resamplers = [];
    private float[][] _planar = [];
    private float[][] _resampled = [];
    private int _callbacks;
    private volatile float _level;
    /// <summary>
    /// Path of this process's executable, used to drop the host itself from RunningApps; empty when
    /// the main module can't be read.
    /// </summary>
    private readonly string _ownExecutable = Process.GetCurrentProcess().MainModule?.FileName ?? "";

    public WasapiAppAudioCapture(int mixRate) => _mixRate = mixRate;

    /// <summary>
    /// Process loopback needs Windows 10 build 19041 or later; Start returns false below that.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);
    public AppAudioIdentity? Chosen { get; private set; }
    public float Level => _level;
    public event Action<string>? Faulted;

    /// <summary>Apps with an audio session or a main window, excluding this process, sorted by name.</summary>
    public IReadOnlyList<RunningApp> RunningApps()
    {
        // Keyed by process id, so a process already found through an audio session isn't added
        // again by the window scan.
        var apps = new Dictionary<int, RunningApp>();
        try
        {
            using var en = new MMDeviceEnumerator();
            if (en.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device))
                using (device)
                {
                    SessionCollection sessions = device.AudioSessionManager.Sessions;
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        AudioSessionControl s = sessions[i];
                        int pid = (int)s.GetProcessID;
                        if (pid == 0 || s.IsSystemSoundsSession || apps.ContainsKey(pid)) continue;
                        RunningApp? app = Describe(pid, s.DisplayName);
                        if (app is not null) apps[pid] = app;
                    }
                }
        }
        catch (Exception) { }
        // Session enumeration failures are swallowed, leaving only windowed processes; every
        // process with a main window is then tried, each disposed in finally.
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.MainWindowHandle == IntPtr.Zero || apps.ContainsKey(process.Id)) continue;
                RunningApp? app = Describe(process.Id, null);
                if (app is not null) apps[process.Id] = app;
            }
            catch (Exception) { }
            finally
            {
                process.Dispose();
            }
        }
        // The host's own executable is removed and the rest sorted by process name, ignoring case.
        return apps.Values.Where(a => !string.Equals(a.ExecutablePath, _ownExecutable, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.ProcessName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static RunningApp? Describe(int pid, string? sessionName)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            string exe = process.MainModule?.FileName ?? "";
            string title = string.IsNullOrWhiteSpace(sessionName) ? process.MainWindowTitle : sessionName;
            // The session's display name is used when set; otherwise the process name.
            string name = !string.IsNullOrWhiteSpace(sessionName) ? sessionName : string.IsNullOrWhiteSpace(process.MainWindowTitle) ? process.ProcessName : process.ProcessName;
            return new RunningApp(pid, name, exe, string.IsNullOrWhiteSpace(title) ? null : title, null);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Starts process loopback for the app's process TREE, presenting a stereo float stream at the mix rate.</summary>
    public bool Start(RunningApp app, Action<ReadOnlySpan<float>, ReadOnlySpan<float>> onAudio)
    {
        if (!IsSupported) return false;
        // Any running capture is stopped first, but the remembered choice is kept.
        Stop(false);
        try
        {
            WaveFormat mixFormat = WaveFormat.CreateIeeeFloatWaveFormat(_mixRate, 2);
            WasapiRecorder recorder = new WasapiRecorderBuilder().WithProcessLoopback((uint)app.ProcessId, ProcessLoopbackMode.IncludeTargetProcessTree).WithFormat(mixFormat).WithBufferLength(40).BuildAsync().GetAwaiter().GetResult();
            _sink = onAudio;
            WaveFormat loopFormat = recorder.WaveFormat;
            var rate = loopFormat.SampleRate;
            var ch = Math.Max(1, loopFormat.Channels);
            // Scratch size per channel: 48000 Hz gives 9600 frames, while low rates are floored at
            // 4096.
            var block = Math.Max(4096, rate / 5); // worst-case block for 200ms polls
            _planar = Enumerable.Range(0, 2).Select(_ => new float[block]).ToArray();
            // Resamplers exist only when the loopback rate differs from the mix rate; their output
            // buffers get the resampler's reported capacity plus eight spare frames.
            if (Math.Abs(rate - _mixRate) > 0.5)
            {
                _resamplers = [new StreamResampler(rate, _mixRate, block), new StreamResampler(rate, _mixRate, block)];
                _resampled = Enumerable.Range(0, 2).Select(_ => new float[StreamResampler.OutputCapacity(block, rate, _mixRate) + 8]).ToArray();
            }
            else
            {
                _resamplers = [];
                _resampled = [];
            }
            recorder.DataAvailable += OnData;
            // A recording that stops with an exception raises Faulted with its message.
            recorder.RecordingStopped += (_, e) => { if (e.Exception is not null) Faulted?.Invoke(e.Exception.Message); };
            recorder.StartRecording();
            _recorder = recorder;
            // Set only after recording starts; a failure above returns false and leaves Chosen as
            // it was.
            Chosen = new AppAudioIdentity(app.ExecutablePath, app.AppUserModelId);
            return true;
        }
        catch (Exception) { return false; }
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        WaveFormat? fmt = _recorder?.WaveFormat;
        if (fmt is null || _sink is null) return;
        int ch = Math.Max(1, fmt.Channels);
        var floats = MemoryMarshal.Cast<byte, float>(buffer);
        // Frames beyond the scratch length are dropped rather than overflowing the planar arrays.
        int frames = Math.Min(floats.Length / ch, _planar[0].Length);
        bool silent = (flags & AudioClientBufferFlags.Silent) != 0; // a silent buffer is treated as zeros
        for (int i = 0; i < frames; i++)
        {
            _planar[0][i] = silent ? 0f : floats[i * ch];
            _planar[1][i] = silent ? 0f : floats[i * ch + (ch > 1 ? 1 : 0)]; // mono source → duplicate; extra channels ignored
        }
        // Meter: rms computed only every 12th callback.
        if (++_callbacks % 12 == 0) _level = DbfsScale.Normalized(MathF.Max(LevelMath.Rms(_planar[0].AsSpan(0, frames)), LevelMath.Rms(_planar[1].AsSpan(0, frames))));
        if (_resamplers.Length == 0) { _sink(_planar[0].AsSpan(0, frames), _planar[1].AsSpan(0, frames)); return; }
        // Both channels get the same input length, so the left resampler's output count is used
        // for both spans.
        int produced = _resamplers[0].Process(_planar[0].AsSpan(0, frames), _resampled[0]);
        _resamplers[1].Process(_planar[1].AsSpan(0, frames), _resampled[1]);
        _sink(_resampled[0].AsSpan(0, produced), _resampled[1].AsSpan(0, produced));
    }

    /// <summary>Restarts capture for the REMEMBERED identity when nothing is capturing and a matching app is running.</summary>
    public bool TryResume(AppAudioIdentity remembered, IReadOnlyList<RunningApp> running, Action<ReadOnlySpan<float>, ReadOnlySpan<float>> onAudio)
    {
        // Returns false while a capture is active, so a resume never replaces a running one.
        if (_recorder is not null) return false;
        RunningApp? match = running.FirstOrDefault(a => remembered.Matches(a.ExecutablePath, a.AppUserModelId));
        return match is not null && Start(match, onAudio);
    }

    /// <summary>forgetChoice=true clears the remembered app; false keeps it.</summary>
    public void Stop(bool forgetChoice)
    {
        WasapiRecorder? r = _recorder;
        _recorder = null;
        if (r is not null)
        {
            try { r.StopRecording(); } catch (Exception) { }
            r.Dispose();
        }
        // Resets the meter so Level reads zero after stopping.
        _level = 0;
        if (forgetChoice) Chosen = null;
    }

    public void Dispose() => Stop(false);
}
