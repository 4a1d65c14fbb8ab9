using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PelvaLia.Core.Audio;

namespace PelvaLia.Media.Audio;

/// <summary>
/// The monitor (headphones/speakers) output: a WASAPI player that pulls each block straight from
/// the <see cref="AudioMixer"/>, so while it plays the output device's clock drives the mix.
/// </summary>
public sealed class WasapiMonitorOutput : IMonitorOutput
{
    private readonly AudioMixer _mixer;
    private WasapiPlayer? _player;
    private long _lastPull;

    public bool UsingDefault { get; private set; }
    public event Action<string>? Faulted;

    public WasapiMonitorOutput(AudioMixer mixer) => _mixer = mixer;

    /// <summary>Plays on the device with this id, or on the default output when it is null.</summary>
    public void Start(string? deviceId)
    {
        Stop();
        var builder = new WasapiPlayerBuilder().WithSharedMode().WithEventSync().WithLatency(40);
        UsingDefault = deviceId is null;
        if (deviceId is not null)
        {
            using var enumerator = new MMDeviceEnumerator();
            builder = builder.WithDevice(enumerator.GetDevice(deviceId));
        }
        var player = builder.Build();
        player.PlaybackStopped += (_, e) => { if (e.Exception is { } ex) Faulted?.Invoke(ex.Message); };
        player.Init(new MixerPull(this));
        player.Play();
        _player = player;
    }

    public void Stop()
    {
        var player = _player;
        _player = null;
        if (player is null) return;
        try { player.Stop(); } catch (Exception) { }
        player.Dispose();
    }

    /// <summary>Whether the device pulled a block within the last few block periods, so the mix
    /// needs no other clock.</summary>
    public bool IsDriving(int blockFrames)
    {
        if (_player is null) return false;
        var last = Interlocked.Read(ref _lastPull);
        if (last == 0) return false;
        double since = (double)(Stopwatch.GetTimestamp() - last) / Stopwatch.Frequency;
        return since < 4.0 * blockFrames / _mixer.SampleRate;
    }

    public void Dispose() => Stop();

    /// <summary>Stereo float at the mix rate, rendered on demand by the mixer.</summary>
    private sealed class MixerPull(WasapiMonitorOutput owner) : IWaveProvider
    {
        private float[] _left = [], _right = [];
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(owner._mixer.SampleRate, 2);

        public int Read(Span<byte> buffer)
        {
            int frames = buffer.Length / 8;
            if (_left.Length < frames) { _left = new float[frames]; _right = new float[frames]; }
            var l = _left.AsSpan(0, frames);
            var r = _right.AsSpan(0, frames);
            l.Clear(); r.Clear();
            owner._mixer.Process(frames, l, r);
            Interlocked.Exchange(ref owner._lastPull, Stopwatch.GetTimestamp());
            var output = MemoryMarshal.Cast<byte, float>(buffer[..(frames * 8)]);
            for (int i = 0; i < frames; i++) { output[2 * i] = l[i]; output[2 * i + 1] = r[i]; }
            return frames * 8;
        }
    }
}
