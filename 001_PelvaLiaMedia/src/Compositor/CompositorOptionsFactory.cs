/*
 * Maps application settings onto compositor and renderer options, with the frame rate and clock
 * taken from EngineSettings.
 */
using PelvaLia.Core.Settings;

namespace PelvaLia.Media.Compositor;

public static class CompositorOptionsFactory
{
    /// <summary>
    /// A maximum below the minimum is raised to it, so a minimum of 4 and a maximum of 2 give a
    /// pool of 4 to 4.
    /// </summary>
    public static CompositorOptions FromSettings(AppSettings s) => new()
    {
        Fps = EngineSettings.ProgramFps(s),
        Clock = EngineSettings.Clock(s),
        MinPoolSize = s.CompositorMinPoolSize,
        MaxPoolSize = Math.Max(s.CompositorMinPoolSize, s.CompositorMaxPoolSize),
        Renderer = new RendererOptions
        {
            LetterboxBlurRadius = s.LetterboxBlurRadius,
            PrivacyBlurRadius = s.PrivacyBlurRadius,
            GreenScreenBackgroundBlurRadius = s.GreenScreenBackgroundBlurRadius,
            BlurDownscale = s.CompositorBlurDownscale
        }
    };
}
