using PelvaLia.Core.Audio;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.State;

/// <summary>
/// The <see cref="AudioMixer"/> → overlay-playback seam. The decoded guest audio is parked on a
/// <c>Main</c> bus <see cref="AudioSource"/> (keyed by overlay id). This bridge only finds / lazily
/// registers the per-overlay source the overlay host needs.
/// </summary>
public sealed class OverlayAudioMixerBridge(Func<AudioMixer?> mixer) : IOverlayAudioOutput
{
    private readonly Func<AudioMixer?> _mixer = mixer;

    private static string Key(Guid id) => "overlay:" + id.ToString("D").ToUpperInvariant();

    public int SampleRate => _mixer()?.SampleRate ?? 48000;

    public int BufferedFrames(Guid id) => _mixer()?.Source(Key(id))?.BufferedFrames ?? 0;

    public void Write(Guid id, ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        // Resolved once so the lookup and the registration hit the same mixer.
        AudioMixer? m = _mixer();
        // Without a mixer the samples are dropped, not queued.
        if (m is null) return;
        // Main bus: the overlay's audio rides alongside the selected camera's into the program
        // track.
        MixerSource src = m.Source(Key(id)) ?? m.AddSource(Key(id), SourceKind.VideoOverlay, MixerBus.Main, 0.25, 0d);
        src.Write(left, right);
    }

    /// <summary>
    /// Clear keeps the source registered; Close removes it, so a later Write registers it afresh.
    /// </summary>
    public void Clear(Guid id) => _mixer()?.Source(Key(id))?.Ring.Reset();

    public void Close(Guid id) => _mixer()?.RemoveSource(Key(id));
}
