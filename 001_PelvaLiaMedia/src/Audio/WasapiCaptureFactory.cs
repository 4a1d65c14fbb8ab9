/*
 * Opens WASAPI capture streams and passes each captured packet to an InputPipeline as interleaved
 * float samples, on the recorder's capture thread. The factory only fills in a default sample
 * rate. The device builds the recorder from the options, reads the negotiated channel count and
 * rate back from it, and turns recording faults into its Faulted event. Start, Stop and Dispose
 * map onto the recorder. Stop marks the stop as deliberate so that it is not reported as a fault.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PelvaLia.Core.Audio;

namespace PelvaLia.Media.Audio;

/// <summary>Opens shared-mode WASAPI captures that feed the Core's <see cref="InputPipeline"/>.</summary>
public sealed class WasapiCaptureFactory : IAudioCaptureFactory
{
    private readonly int _sampleRate;

    public WasapiCaptureFactory(int sampleRate) => _sampleRate = sampleRate;

    /// <summary>
    /// A sample rate of zero or below in the options falls back to the rate this factory was built
    /// with; any positive value is kept as it is.
    /// </summary>
    public IAudioCaptureDevice Open(string deviceId, CaptureOptions options, InputPipeline pipeline) =>
        new WasapiCaptureDevice(deviceId, options with { SampleRate = options.SampleRate > 0 ? options.SampleRate : _sampleRate }, pipeline);
}

/// <summary>
/// One WASAPI capture: float samples at the mix rate, interleaved, handed to the pipeline on the
/// capture thread. With echo cancellation the stream runs in communications mode against the
/// reference output.
/// </summary>
public sealed class WasapiCaptureDevice : IAudioCaptureDevice
{
    private readonly WasapiRecorder _recorder;
    private readonly InputPipeline _pipeline;
    private float[] _scratch = [];
    private bool _stopping;

    public int Channels { get; }
    public int SampleRate { get; }
    public bool EchoCancellationActive { get; }
    public event Action<string>? Faulted;

    public WasapiCaptureDevice(string deviceId, CaptureOptions options, InputPipeline pipeline)
    {
        _pipeline = pipeline;
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDevice(deviceId);
        var builder = new WasapiRecorderBuilder()
            .WithDevice(device)
            .WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(options.SampleRate, Math.Max(1, options.Channels)))
            .WithBufferLength(Math.Max(10, options.BufferMilliseconds))
            .WithEventSync()
            .WithMmcssThreadPriority("Pro Audio");
        builder = options.Exclusive ? builder.WithExclusiveMode() : builder.WithSharedMode();
        if (options.EchoCancellation is { Enabled: true } echo)
        {
            builder = builder.WithCommunicationsMode();
            if (echo.ReferenceRenderDeviceId is { } reference)
                builder = builder.WithEchoCancellationReferenceEndpoint(enumerator.GetDevice(reference));
            EchoCancellationActive = true;
        }
        _recorder = builder.Build();
        // The reported format comes from the built recorder, not from the options, so OnData
        // splits buffers by what the stream actually delivers.
        Channels = _recorder.WaveFormat.Channels;
        SampleRate = _recorder.WaveFormat.SampleRate;
        _recorder.DataAvailable += OnData;
        _recorder.RecordingStopped += (_, e) =>
        {
            if (!_stopping && e.Exception is { } ex) Faulted?.Invoke(ex.Message);
        };
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        int ch = Math.Max(1, Channels);
        // Each frame takes four bytes per channel. For stereo, a 3840-byte packet gives 480
        // frames, and any trailing partial frame is ignored.
        int frames = buffer.Length / (sizeof(float) * ch);
        if (frames == 0) return;
        // A silent packet carries no samples worth reading: it is fed as zeros.
        if ((flags & AudioClientBufferFlags.Silent) != 0)
        {
            // The scratch array only grows and is reused across packets, so silent packets
            // allocate only when a larger one arrives.
            if (_scratch.Length < frames * ch) _scratch = new float[frames * ch];
            Array.Clear(_scratch, 0, frames * ch);
            _pipeline.OnCapture(_scratch.AsSpan(0, frames * ch), frames);
            return;
        }
        // The byte buffer is reinterpreted as floats without copying, so the pipeline can rely on
        // the data only for the duration of this callback.
        _pipeline.OnCapture(MemoryMarshal.Cast<byte, float>(buffer)[..(frames * ch)], frames);
    }

    public void Start() => _recorder.StartRecording();

    public void Stop()
    {
        // While the flag is set, a RecordingStopped that carries an exception is not raised as
        // Faulted. The finally resets the flag even if StopRecording throws.
        _stopping = true;
        try { _recorder.StopRecording(); }
        finally { _stopping = false; }
    }

    public void Dispose()
    {
        _recorder.DataAvailable -= OnData;
        _recorder.Dispose();
    }
}
