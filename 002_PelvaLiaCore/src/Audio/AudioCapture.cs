/*
 * Defines the audio capture contracts. Per-application capture lists running apps, reports a
 * level, and delivers audio as two float spans through the callback given to Start. Device capture
 * is opened by a factory with options and an input pipeline and reports faults through an event.
 * Monitor output starts on a device id.
 */
namespace PelvaLia.Core.Audio;

public interface IAppAudioCapture : IDisposable
{
    bool IsSupported { get; }
    IReadOnlyList<RunningApp> RunningApps();
    AppAudioIdentity Chosen { get; }
    float Level { get; }
    bool Start(RunningApp app, Action<System.ReadOnlySpan<float>, System.ReadOnlySpan<float>> onAudio);
    void Stop(bool forgetChoice);
}

public interface IAudioCaptureDevice : IDisposable
{
    int Channels { get; }
    int SampleRate { get; }
    bool EchoCancellationActive { get; }
    event Action<string>? Faulted;
    void Start();
    void Stop();
}

public interface IAudioCaptureFactory
{
    IAudioCaptureDevice Open(string deviceId, CaptureOptions options, InputPipeline pipeline);
}

public interface IMonitorOutput : IDisposable
{
    void Start(string deviceId);
    void Stop();
    bool UsingDefault { get; }
}
