using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Ptz;

/// <summary>Measures how far the picture moved between two frames of one camera.</summary>
public interface IFrameRegistration
{
    /// <summary>The displacement in pixels, or null when it cannot be told.</summary>
    Task<double?> TranslationMagnitudeAsync(BgraFrame previous, BgraFrame current, CancellationToken ct = default);
}
