using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Sports;
using AudioBuffer = PelvaLia.Core.Recording.AudioBuffer;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Booth audio across two WASAPI endpoints: the program mix plays to the chosen output, and
/// push-to-talk takes the chosen input to that same output.
/// </summary>
/// <remarks>
/// The program feed is the capture thread's AudioBuffer — 48 kHz stereo float — pushed through a buffered
/// provider, so a stalled device drops program rather than blocking the thread that feeds it. The
/// microphone is brought up to 48 kHz stereo before it is buffered.
/// </remarks>
public sealed partial class WasapiBoothAudio : IBoothAudio
{
    private const int Rate = 48000;

    private readonly object _gate = new();
    private WasapiOut? _out;
    private WasapiCapture? _mic;
    private BufferedWaveProvider? _program;   // the recording's mix
    private BufferedWaveProvider? _talk;      // the microphone, while it is on the air
    private VolumeSampleProvider? _programVolume;
    private VolumeSampleProvider? _talkVolume;
    private float _programLevel = 1f, _talkLevel = 1f;
    private volatile bool _talking;

    /// <summary>Receives the microphone's voice, 48 kHz stereo, while it is on the air.</summary>
    public Action<float[], int, int>? Talkback { get; set; }

    public bool IsRunning { get; private set; }
    public string? OutputName { get; private set; }
    public string? InputName { get; private set; }

    private WasapiCapture StartMic(MMDevice device, BufferedWaveProvider talk)
    {
        var capture = new WasapiCapture(device);
        // The microphone's own format; it is brought to the booth's below.
        var format = capture.WaveFormat;
        // Holds at most one second of raw microphone audio. Overflow is discarded rather than
        // thrown.
        var mic = new BufferedWaveProvider(format, TimeSpan.FromSeconds(1))
        {
            DiscardOnBufferOverflow = true,
            ReadFully = false,
        };
        // Bring it up to the booth's format once, here, rather than per buffer — resampling has a filter to keep.
        ISampleProvider voice = mic.ToSampleProvider();
        if (voice.WaveFormat.Channels == 1)
        {
            voice = new MonoToStereoSampleProvider(voice);
        }
        if (voice.WaveFormat.SampleRate != Rate)
        {
            voice = new WdlResamplingSampleProvider(voice, Rate);
        }
        // Rate / 50 is 960 frames; times two channels that is 1920 floats, or 20 ms at 48 kHz.
        var pump = new float[Rate / 50 * 2];       // 20 ms of stereo voice
        var bytes = new byte[pump.Length * sizeof(float)];
        capture.DataAvailable += (_, e) =>
        {
            // Off the air, captured audio is dropped before it is buffered, so going on air never
            // plays stale voice.
            if (!_talking)
            {
                return;                            // the microphone is off the air — not buffered, not heard
            }
            mic.AddSamples(e.Buffer, 0, e.BytesRecorded);
            int n;
            // Drains all the converter can produce from what was just added. n counts floats, not
            // frames.
            while ((n = voice.Read(pump)) > 0)
            {
                Buffer.BlockCopy(pump, 0, bytes, 0, n * sizeof(float));
                talk.AddSamples(bytes, 0, n * sizeof(float));
                // The pump array is reused on the next read, so a receiver that keeps the voice
                // must copy the first n floats.
                Talkback?.Invoke(pump, n, Rate);
            }
        };
        capture.StartRecording();
        return capture;
    }

    /// <summary>Capture thread, once per buffer: the recording's own mix into the program feed.</summary>
    public void Write(AudioBuffer buffer)
    {
        BufferedWaveProvider? program;
        // Only the field is read under the lock. AddSamples runs outside it, so the capture thread
        // never waits on SetLevels.
        lock (_gate)
        {
            program = _program;
        }
        // Anything but 48 kHz stereo is dropped silently, because the bus does no conversion.
        if (program is null || buffer.Channels != 2 || buffer.SampleRate != Rate)
        {
            return;
        }
        // The bus is 48 kHz stereo float, the output's own format, so the buffer's floats cross unchanged.
        var bytes = new byte[buffer.Samples.Length * sizeof(float)];
        MemoryMarshal.AsBytes(buffer.Samples.Span).CopyTo(bytes);
        program.AddSamples(bytes, 0, bytes.Length);
    }

    public void SetLevels(float program, float talk)
    {
        lock (_gate)
        {
            // The levels are kept even when no volume provider exists yet.
            _programLevel = program;
            _talkLevel = talk;
            if (_programVolume is not null) _programVolume.Volume = program;
            if (_talkVolume is not null) _talkVolume.Volume = talk;
        }
    }

    /// <summary>
    /// The flag is volatile because DataAvailable reads it on the microphone's capture thread.
    /// </summary>
    public void SetTalking(bool on) => _talking = on;

    public void Dispose() => Stop();
}
