/*
 * Pure helpers for program transitions. StingerMath picks the scene under a stinger and composites
 * it. TransitionMath turns elapsed time into 0..1 progress and maps progress to direction, blur,
 * exposure and cell sizes. ProgramTransitionClock stores a start and duration and feeds
 * LinearProgress, so Progress reports 1 until Start gets a positive duration.
 */
using System.Globalization;

namespace PelvaLia.Core.Compositing;

public static class StingerMath
{
    public const double DefaultCutPoint = 0.5;

    /// <summary>
    /// The cut is inclusive, so with the default 0.5 a progress of exactly 0.5 already shows the
    /// incoming scene.
    /// </summary>
    public static bool ShowsIncoming(double progress, double cutPoint) => progress >= cutPoint;

    public static Rgba Composite(Rgba from, Rgba to, Rgba sting, double progress,
                                 double cutPoint, bool videoHasAlpha)
    {
        var underlay = ShowsIncoming(progress, cutPoint) ? to : from;
        // Alpha video is laid over the underlay; otherwise the sting's Rec. 709 luminance, clamped
        // to 0..1, is the mix weight between underlay and sting.
        if (videoHasAlpha) return Rgba.Over(sting, underlay);
        var luminance = Math.Clamp(sting.Luminance709, 0, 1);
        return Rgba.Mix(underlay, sting, luminance);
    }

    /// <summary>
    /// A restart is needed when progress moves backwards or a different video is requested than the
    /// one playing.
    /// </summary>
    public static bool Restarts(double progress, double lastProgress, string video,
                                string playingVideo) =>
        progress < lastProgress || video != playingVideo;
}

public static class TransitionMath
{
    public static double ClampProgress(double p) => p < 0 ? 0 : (p > 1 ? 1 : p);

    /// <summary>
    /// A duration of zero or less yields 1 at once, and negative elapsed counts as 0; elapsed 0.3
    /// over 1.2 gives 0.25.
    /// </summary>
    public static double LinearProgress(double elapsed, double duration) =>
        duration <= 0 ? 1 : Math.Min(Math.Max(elapsed, 0) / duration, 1);

    public static double FallbackProgress(double elapsed, double fallbackCrossfadeSeconds) =>
        LinearProgress(elapsed, fallbackCrossfadeSeconds);

    /// <summary>
    /// A global crossfade of exactly 0 forces an instant cut; otherwise a positive auto-scene value
    /// wins, so global 0.5 with auto 0 gives 0.5.
    /// </summary>
    public static double CutDuration(double globalCrossfade, double autoSceneCrossfade) =>
        globalCrossfade == 0 ? 0 : (autoSceneCrossfade > 0 ? autoSceneCrossfade : globalCrossfade);

    public static (ProgramTransitionType type, string? dipColor) ResolveCut(
        ProgramTransitionType sceneType, string? sceneDipColor, bool followsDefault,
        ProgramTransitionType globalType, string? globalDipColor)
    {
        // A scene not following the default keeps its own type and dip color; otherwise the global
        // dip color is kept only for DipToColor.
        if (!followsDefault) return (sceneType, sceneDipColor);
        return (globalType, globalType == ProgramTransitionType.DipToColor ? globalDipColor : null);
    }

    public static (double r, double g, double b) ParseDipColor(string? hex)
    {
        // Null, short or non-hex input gives black. A '#' is stripped and the low 24 bits become
        // red, green and blue over 255, so FF8000 gives (1, 0.502, 0).
        if (hex is null || hex.Length < 6) return (0, 0, 0);
        if (!ulong.TryParse(hex.Replace("#", ""), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out var value))
            return (0, 0, 0);
        return ((value >> 16 & 0xFF) / 255.0, (value >> 8 & 0xFF) / 255.0, (value & 0xFF) / 255.0);
    }

    /// <summary>
    /// Up maps to +y and down to -y; types without a direction get (0, 0).
    /// </summary>
    public static (double x, double y) Direction(ProgramTransitionType t) => t switch
    {
        ProgramTransitionType.PushLeft or ProgramTransitionType.SlideLeft or ProgramTransitionType.WhipLeft => (-1, 0),
        ProgramTransitionType.PushRight or ProgramTransitionType.SlideRight or ProgramTransitionType.WhipRight => (1, 0),
        ProgramTransitionType.PushUp or ProgramTransitionType.WhipUp => (0, 1),
        ProgramTransitionType.PushDown or ProgramTransitionType.WhipDown => (0, -1),
        _ => (0, 0)
    };

    public static double WhipTravel(double p)
    {
        // Smoothstep on clamped progress: 0 and 1 at the ends, 0.5 at the middle, 0.156 at p 0.25.
        var pc = ClampProgress(p);
        return pc * pc * (3 - 2 * pc);
    }

    public static double WhipBlurRadius(double p, double width, double maxRadiusFraction = 0.045, double minMaxRadius = 8)
    {
        // The peak is the larger of minMaxRadius and the width fraction; 4p(1-p) makes it 0 at the
        // ends and full at p 0.5, so width 1920 peaks at 86.4.
        var maxRadius = Math.Max(minMaxRadius, maxRadiusFraction * width);
        return maxRadius * 4 * ClampProgress(p) * (1 - ClampProgress(p));
    }

    /// <summary>
    /// Same parabola, peaking at maxStops when p is 0.5.
    /// </summary>
    public static double WhipExposureEV(double p, double maxStops = 0.3) =>
        4 * ClampProgress(p) * (1 - ClampProgress(p)) * maxStops;

    /// <summary>
    /// A triangle rising to maxCell at p 0.5 and back, never below 1; p 0.25 gives 50. Progress is
    /// not clamped here.
    /// </summary>
    public static double PixelateCell(double p, double maxCell = 100) =>
        p < 0.5 ? Math.Max(1, 2 * p * maxCell) : Math.Max(1, (1 - 2 * (p - 0.5)) * maxCell);

    public static double MosaicCell(double p, double maxCell = 80) =>
        Math.Max(1, Math.Sin(Math.PI * p) * maxCell);

    /// <summary>
    /// Same triangle as PixelateCell but with no floor, so it reaches 0 at the ends; p 0.25 gives
    /// 15.
    /// </summary>
    public static double BlurDissolveRadius(double p, double maxBlur = 30) =>
        p < 0.5 ? 2 * p * maxBlur : (1 - 2 * (p - 0.5)) * maxBlur;

    /// <summary>
    /// Only BlurDissolve and the four whips blur, and BlurDissolve ignores width.
    /// </summary>
    public static double BlurRadius(ProgramTransitionType t, double p, double width) => t switch
    {
        ProgramTransitionType.BlurDissolve => BlurDissolveRadius(p),
        ProgramTransitionType.WhipLeft or ProgramTransitionType.WhipRight or
        ProgramTransitionType.WhipUp or ProgramTransitionType.WhipDown => WhipBlurRadius(p, width),
        _ => 0
    };
}

/// <summary>
/// Tracks one transition from a start time, in whatever time unit the caller uses for now and
/// duration.
/// </summary>
public sealed class ProgramTransitionClock
{
    private double _start;
    private double _duration;
    public bool IsRunning { get; private set; }
    public double Duration => _duration;

    public void Start(double now, double duration)
    {
        // A non-positive duration leaves the clock stopped, so Progress reports 1.
        if (duration <= 0) { IsRunning = false; return; }
        _start = now;
        _duration = duration;
        IsRunning = true;
    }

    public void Cancel() => IsRunning = false;

    public double Progress(double now)
    {
        if (!IsRunning) return 1;
        var p = TransitionMath.LinearProgress(now - _start, _duration);
        // Reaching 1 stops the clock, and later calls return 1 without reading the stored start.
        if (p >= 1) IsRunning = false;
        return p;
    }
}
