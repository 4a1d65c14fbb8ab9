/*
 * Turns stream quality settings into concrete numbers and display labels: frame size, video and
 * audio bitrate, frame rate and a sort rank.
 */
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Streaming;

// Streaming quality presets. Resolution and bitrate scale together.
public static class StreamSettingsExtensions
{
    /// <summary>
    /// Any value other than Low or Medium, including an undefined cast integer, falls through to
    /// 1080p, as in the label and bitrate switches.
    /// </summary>
    public static (int Width, int Height) Resolution(this StreamSize s)
        => s switch { StreamSize.Low => (854, 480), StreamSize.Medium => (1280, 720), _ => (1920, 1080) };

    public static string DisplayName(this StreamSize s)
        => s switch { StreamSize.Low => "Low (480p)", StreamSize.Medium => "Med (720p)", _ => "High (1080p)" };

    public static int VideoBitrateKbps(this StreamSize s)
        => s switch { StreamSize.Low => 1500, StreamSize.Medium => 3000, _ => 6000 };

    /// <summary>
    /// Orders sizes for comparison: Low 0, Medium 1, anything else 2.
    /// </summary>
    public static int Rank(this StreamSize s) => s == StreamSize.Low ? 0 : s == StreamSize.Medium ? 1 : 2;

    public static int BitrateKbps(this StreamAudioQuality q) => q == StreamAudioQuality.High ? 256 : 128;

    public static string DisplayName(this StreamAudioQuality q)
        => q == StreamAudioQuality.High ? "High (256 kbps)" : "Standard (128 kbps)";

    /// <summary>
    /// Any rate other than Fps30 gives 25.
    /// </summary>
    public static int Fps(this StreamFrameRate r) => r == StreamFrameRate.Fps30 ? 30 : 25;
}
