using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Ptz;

/// <summary>Frame provider with nothing behind it — tests and headless runs.</summary>
public sealed class NullFrames : IPtzFrameProvider, IFrameRegistration
{
    /// <summary>
    /// With no frames, a settle watch never measures displacement, so it can only time out.
    /// </summary>
    public BgraFrame? RawFrame(Guid sourceId) => null;

    public Task<double?> TranslationMagnitudeAsync(BgraFrame previous, BgraFrame current, CancellationToken ct = default)
        => Task.FromResult<double?>(null);
}
