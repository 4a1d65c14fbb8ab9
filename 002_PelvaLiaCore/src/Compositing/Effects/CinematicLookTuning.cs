/*
 * Holds duration settings in seconds for aspect changes, light leaks, crash zooms and hero moves,
 * plus a minimum shutter output frame rate. Parse builds an instance from an optional JSON
 * element, passing each camel-case key to J.Num with a fallback equal to that property's
 * initializer.
 */
namespace PelvaLia.Core.Compositing.Effects;
using System.Text.Json;
/// <summary>Shared cinematic shape from bundle settings.</summary>
public sealed record CinematicLookTuning
{
    public double AspectChangeSeconds { get; init; } = 1.2;
    public double LightLeakRampSeconds { get; init; } = 0.6;
    public double LightLeakHoldSeconds { get; init; } = 1;
    public double LightLeakFadeSeconds { get; init; } = 1.5;
    public double CrashZoomInSeconds { get; init; } = 0.15;
    public double CrashZoomHoldSeconds { get; init; } = 1.5;
    public double CrashZoomOutSeconds { get; init; } = 0.5;
    public double HeroPushSeconds { get; init; } = 3;
    public double HeroHoldSeconds { get; init; } = 2;
    public double HeroReleaseSeconds { get; init; } = 1.5;
    /// <summary>
    /// Parse floors this at 1 rather than 0, so a parsed value of 0 or -3 becomes 1.
    /// </summary>
    public double ShutterMinOutputFps { get; init; } = 12;

    /// <summary>
    /// Each duration is clamped with Math.Max(0, …), so a result of -0.5 becomes 0. The element is
    /// nullable and is handed to J.Num unchanged.
    /// </summary>
    public static CinematicLookTuning Parse(JsonElement? e) => new()
    {
        AspectChangeSeconds = Math.Max(0, J.Num(e, "aspectChangeSeconds", 1.2)),
        LightLeakRampSeconds = Math.Max(0, J.Num(e, "lightLeakRampSeconds", 0.6)),
        LightLeakHoldSeconds = Math.Max(0, J.Num(e, "lightLeakHoldSeconds", 1)),
        LightLeakFadeSeconds = Math.Max(0, J.Num(e, "lightLeakFadeSeconds", 1.5)),
        CrashZoomInSeconds = Math.Max(0, J.Num(e, "crashZoomInSeconds", 0.15)),
        CrashZoomHoldSeconds = Math.Max(0, J.Num(e, "crashZoomHoldSeconds", 1.5)),
        CrashZoomOutSeconds = Math.Max(0, J.Num(e, "crashZoomOutSeconds", 0.5)),
        HeroPushSeconds = Math.Max(0, J.Num(e, "heroPushSeconds", 3)),
        HeroHoldSeconds = Math.Max(0, J.Num(e, "heroHoldSeconds", 2)),
        HeroReleaseSeconds = Math.Max(0, J.Num(e, "heroReleaseSeconds", 1.5)),
        ShutterMinOutputFps = Math.Max(1, J.Num(e, "shutterMinOutputFps", 12)),
    };
}
