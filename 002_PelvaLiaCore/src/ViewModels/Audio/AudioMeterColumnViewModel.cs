using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.State;
using PelvaLia.Core.Audio;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>The vertical level meter beside the preview plus its master knob. Segments through the shared <see cref="MeterDisplay.Segments"/> mapping, so this and the other meters share one scale.</summary>
public sealed class AudioMeterColumnViewModel
{
    private readonly Studio _studio;
    public AudioMeterColumnViewModel(Studio studio)
    {
        _studio = studio;
        // A master volume at or below 0.0001 counts as zero for the knob, so small float leftovers
        // do not show as audible.
        Knob = new VolumeKnobViewModel(4, () => studio.MasterVolume, v => studio.SetMasterVolume(v), () => studio.MasterVolume <= 0.0001f);
    }

    public VolumeKnobViewModel Knob { get; }
    public float Left { get; private set; }
    public float Right { get; private set; }
    public bool EngineRunning { get; private set; }

    public event Action? Updated;
    public MeterSegments LeftSegments => MeterDisplay.Segments(Left);
    public MeterSegments RightSegments => MeterDisplay.Segments(Right);

    public void Tick()
    {
        var mixer = _studio.AudioEngine?.Mixer;
        var running = _studio.AudioEngine?.IsRunning ?? false;
        // Post-volume levels, so the master knob shows on this meter.
        var left = 0f; var right = 0f;
        // When the engine is stopped or there is no mixer, both levels drop to 0 so the meter
        // falls.
        if (mixer is not null && running) { left = mixer.ProcessedLeft; right = mixer.ProcessedRight; }
        // Updated fires only when either channel passes the publish check or the engine's running
        // state flips.
        if (!MeterPublish.ShouldPublish(left, Left) && !MeterPublish.ShouldPublish(right, Right) && running == EngineRunning) return;
        Left = left; Right = right; EngineRunning = running;
        Updated?.Invoke();
    }
}
