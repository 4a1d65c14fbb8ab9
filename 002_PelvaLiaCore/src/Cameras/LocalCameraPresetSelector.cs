namespace PelvaLia.Core.Cameras;

/// <summary>
/// Picks the most ambitious capture preset a device reports support for, descending
/// 4K → 1080p → 720p → High (recommended). Mirrors the macOS AVFoundation discovery
/// fallback chain across platform virtual-camera APIs.
/// </summary>
public static class LocalCameraPresetSelector {
    public static readonly CapturePreset[] PreferenceOrder = [
        CapturePreset.Uhd4K,
        CapturePreset.Hd1080,
        CapturePreset.Hd720,
        CapturePreset.High,
    ];

    /// <summary>
    /// The nullable cast makes "none supported" come out as null rather than the enum's default, so
    /// the result is High even when supported(High) is false.
    /// </summary>
    public static CapturePreset Choose(Func<CapturePreset, bool> supported) =>
        PreferenceOrder.Where(supported).Cast<CapturePreset?>().FirstOrDefault() ?? CapturePreset.High;

    /// <summary>The concrete pixel size a preset maps to; <c>High</c> defers to device recommendation.</summary>
    public static (int Width, int Height)? Size(CapturePreset p) => p switch {
        CapturePreset.Uhd4K => (3840, 2160),
        CapturePreset.Hd1080 => (1920, 1080),
        CapturePreset.Hd720 => (1280, 720),
        _ => null,
    };
}
