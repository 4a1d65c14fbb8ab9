/*
 * Declares the contracts overlay code uses to drive outside playback and capture: video players,
 * NDI and window sources, texture rasterizing and credits music. It also gives a no-op
 * implementation of each for hosts without that feature. A video player is started or reconfigured
 * from an immutable spec snapshot of an overlay, then addressed by the spec's Guid. It reports
 * back through a state record and a finished event. Static helpers turn a Guid into string keys
 * prefixed by kind.
 */
using System;
using System.Collections.Generic;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

public sealed record VideoPlayerSpec(
    Guid Id,
    string Path,
    VideoLoopMode Loop,
    double LoopCrossfade,
    bool PlayAudio,
    double Volume,
    bool LowCut,
    float LowCutHz,
    bool HighCut,
    float HighCutHz,
    bool Compressor,
    bool DeEsser,
    bool NoiseGate,
    float NoiseGateDb)
{
    /// <summary>
    /// Copies the overlay's video and audio-filter settings into a spec. idOverride lets those
    /// settings run under a different Guid, and a null VideoPath becomes an empty string, so specs
    /// built here never carry a null path.
    /// </summary>
    public static VideoPlayerSpec FromOverlay(Overlay o, Guid? idOverride = null) =>
        new VideoPlayerSpec(
            idOverride ?? o.Id,
            o.VideoPath ?? "",
            o.VideoLoopMode,
            o.VideoLoopCrossfade,
            o.VideoPlayAudio,
            o.VideoVolume,
            o.VideoLowCutEnabled,
            o.VideoLowCutFrequency,
            o.VideoHighCutEnabled,
            o.VideoHighCutFrequency,
            o.VideoCompressorEnabled,
            o.VideoDeEsserEnabled,
            o.VideoNoiseGateEnabled,
            o.VideoNoiseGateThreshold);
}

public sealed record VideoPlayerState(
    bool IsPlaying,
    bool Failed,
    bool Finished,
    double PositionSeconds,
    double DurationSeconds);

/// <summary>
/// Methods that start or reconfigure a player take the whole spec, while those acting on an
/// existing player take only its Guid, which matches the spec's Id.
/// </summary>
public interface IVideoOverlayHost
{
    void Preload(VideoPlayerSpec spec);
    void EnsurePlaying(VideoPlayerSpec spec);
    void Restart(VideoPlayerSpec spec);
    void Stop(Guid id);
    void Update(VideoPlayerSpec spec);
    void TogglePause(Guid id);
    void Seek(Guid id, double deltaSeconds);
    VideoPlayerState State(Guid id);
    event Action<Guid> VideoFinished;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. The "vid:" prefix keeps these keys apart
    /// from the "ndi:" and "win:" keys built from the same kind of Guid.
    /// </summary>
    public static string Key(Guid id) => "vid:" + id.ToString("N");
}

public interface IOverlaySourceHost
{
    void StartNdi(Guid sourceId);
    void StopNdi(Guid sourceId);
    void StartWindow(Guid sourceId);
    void StopWindow(Guid sourceId);

    public static string NdiKey(Guid id) => "ndi:" + id.ToString("N");
    public static string WindowKey(Guid id) => "win:" + id.ToString("N");
}

public sealed class NullVideoOverlayHost : IVideoOverlayHost
{
    public void Preload(VideoPlayerSpec spec) { }
    public void EnsurePlaying(VideoPlayerSpec spec) { }
    public void Restart(VideoPlayerSpec spec) { }
    public void Stop(Guid id) { }
    public void Update(VideoPlayerSpec spec) { }
    public void TogglePause(Guid id) { }
    public void Seek(Guid id, double deltaSeconds) { }
    /// <summary>
    /// Reports no player by returning null instead of a state record.
    /// </summary>
    public VideoPlayerState State(Guid id) => null;

    /// <summary>
    /// The empty accessors drop every subscriber, so this event is never raised.
    /// </summary>
    public event Action<Guid> VideoFinished
    {
        add { }
        remove { }
    }
}

public sealed class NullOverlaySourceHost : IOverlaySourceHost
{
    public void StartNdi(Guid sourceId) { }
    public void StopNdi(Guid sourceId) { }
    public void StartWindow(Guid sourceId) { }
    public void StopWindow(Guid sourceId) { }
}

/// <summary>
/// Holds no textures, so Prepare and Retain have nothing to create or free.
/// </summary>
public sealed class NullOverlayRasterizer : IOverlayRasterizer
{
    public void Prepare(OverlayContent content) { }
    public void Retain(IReadOnlySet<string> activeSlots) { }
}

/// <summary>No-op — the default for hosts that don't need source-music playback.</summary>
public sealed class NullCreditsMusicHost : ICreditsMusicHost
{
    public void Start(Guid overlayId, IReadOnlyList<string> trackPaths) { }
    public void Stop(Guid overlayId) { }
}

/// <summary>Turns overlay content into textures the compositor can draw.</summary>
public interface IOverlayRasterizer
{
    /// <summary>Rasterizes (or reuses) the texture of one overlay slot.</summary>
    void Prepare(OverlayContent content);
    /// <summary>Frees the textures of every slot not in <paramref name="activeSlots"/>.</summary>
    void Retain(IReadOnlySet<string> activeSlots);
}

/// <summary>Plays the music tracks that run under rolling credits.</summary>
public interface ICreditsMusicHost
{
    void Start(Guid overlayId, IReadOnlyList<string> trackPaths);
    void Stop(Guid overlayId);
}
