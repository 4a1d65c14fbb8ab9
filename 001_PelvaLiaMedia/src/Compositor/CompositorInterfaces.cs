using PelvaLia.Core.Compositing;

namespace PelvaLia.Media.Compositor;

/// <summary>A monotonic clock in seconds; the compositor's single time base.</summary>
public interface IMonotonicClock
{
    double Now { get; }
}

/// <summary>Finds the GPU texture for a layer's source key.</summary>
public interface ICompositorTextureResolver
{
    bool TryResolve(LayerKind kind, string key, out SourceTexture texture);
}

/// <summary>
/// Receives each composited frame of the target it is registered for. The frame is valid for the
/// call only; a sink that keeps it must AddRef it and Release it later.
/// </summary>
public interface IProgramFrameSink
{
    void OnProgramFrame(ProgramFrame frame);
}

/// <summary>The texture of a picture file (or an "overlay:" key), or null when there is none.</summary>
public delegate SourceTexture? PictureLookup(string path);
