namespace PelvaLia.Media.Compositor;

/// <summary>
/// The renderer's internals: scratch sizes, shader blur radii and thresholds.
/// </summary>
public sealed record RendererOptions
{
    /// <summary>Blur radius of the letterbox backdrop.</summary>
    public double LetterboxBlurRadius { get; init; } = 30;

    /// <summary>Blur radius of privacy blur.</summary>
    public double PrivacyBlurRadius { get; init; } = 40;

    /// <summary>Blur radius of the green-screen background fill.</summary>
    public double GreenScreenBackgroundBlurRadius { get; init; } = 20;

    /// <summary>The scratch render targets' downscale factor for blurring.</summary>
    public int BlurDownscale { get; init; } = 4;

    /// <summary>The edge length of the chroma key's 3D lookup cube.</summary>
    public int ChromaCubeSize { get; init; } = 64;

    /// <summary>The edge threshold for focus peaking.</summary>
    public double PeakingThreshold { get; init; } = 0.12;
}
