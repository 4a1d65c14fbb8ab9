/*
 * Sink and scheduler contracts: reading and writing a device audio profile, camera audio written
 * per source as planar float arrays with a frame count and sample rate, keyed stereo submission,
 * and callbacks scheduled at a Stopwatch timestamp or after a delay.
 */
namespace PelvaLia.Core.Audio;

public interface IAudioProfileChain
{
    bool IsMainMix { get; }
    DeviceAudioProfile Read();
    void Write(DeviceAudioProfile profile);
}

public interface ICameraAudioSink
{
    /// <summary>
    /// Inside this namespace, SourceKind here is the Audio enum, not the Cameras one.
    /// </summary>
    void Write(Guid sourceId, SourceKind kind, float[][] planar, int frames, int sampleRate);
    void Release(Guid sourceId);
}

public interface IHighResolutionScheduler
{
    void ScheduleAt(long stopwatchTimestamp, Action callback);
    void Schedule(TimeSpan delay, Action callback);
    void CancelAll();
}

public interface IIsoAudioSink
{
    void Submit(string key, System.ReadOnlySpan<float> left, System.ReadOnlySpan<float> right, int sampleRate);
}
