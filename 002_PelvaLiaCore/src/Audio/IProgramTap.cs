/*
 * Holds the tap and engine-control contracts. Program taps receive left and right spans with block
 * info passed by readonly reference, and input taps receive spans with a sample rate.
 * IAudioEngineControl exposes the mixer, the pipeline, run state, device lists and device
 * selection.
 */
namespace PelvaLia.Core.Audio;

public interface IProgramTap
{
    /// <summary>
    /// info is passed with in, so the callee cannot reassign it.
    /// </summary>
    void OnProgram(System.ReadOnlySpan<float> left, System.ReadOnlySpan<float> right, in ProgramBlockInfo info);
}

/// <summary>
/// Has the same parameter list as IProgramTap.OnProgram, so a method that matches one also matches
/// the other.
/// </summary>
public delegate void ProgramTapCallback(System.ReadOnlySpan<float> left, System.ReadOnlySpan<float> right, in ProgramBlockInfo info);

public interface IInputTap
{
    void OnInput(System.ReadOnlySpan<float> left, System.ReadOnlySpan<float> right, int sampleRate);
}

public interface IAudioEngineControl
{
    AudioMixer Mixer { get; }
    InputPipeline Pipeline { get; }
    bool IsRunning { get; }
    string SelectedName { get; }
    string EngineStartError { get; }
    bool DidMuteForInternalMic { get; }
    IReadOnlyList<AudioDeviceInfo> InputDevices { get; }
    IReadOnlyList<AudioDeviceInfo> OutputDevices { get; }
    /// <summary>
    /// Input selection returns a bool and output selection returns nothing; in both, persist
    /// defaults to true.
    /// </summary>
    bool SelectInputDevice(string name, bool persist = true);
    void SelectOutputDevice(string name, bool persist = true);
    void RefreshInputChain();
    void ApplyMixProfile();
    void Start();
    void Stop();
}

/// <summary>
/// Off is the zero default, so an unset InputChannelMode means Off.
/// </summary>
public enum InputChannelMode
{
    [PelvaLia.Core.Json.SwiftRaw("off")] Off,
    /// <summary>(L+R)/2 - a mono source on a stereo mic.</summary>
    [PelvaLia.Core.Json.SwiftRaw("mono")] Mono,
    [PelvaLia.Core.Json.SwiftRaw("left")] Left,
    [PelvaLia.Core.Json.SwiftRaw("right")] Right,
}
