using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Cameras;

/// The label text beside each device's colored dot.
public readonly record struct ChipReading(int Percent, ChipColor Color);

public static class HealthChip
{
    /// Null until the source's minimum FPS is known.
    public static ChipReading? FpsStability(double fps, double minimumFps)
    {
        if (minimumFps <= 0) return null;
        // The ratio is capped at 100% and then truncated. For example, 27 fps against a minimum of
        // 30 gives 90, which is yellow, and 28.5 against 30 gives 95, which is green.
        int percent = (int)(Math.Min(1.0, fps / minimumFps) * 100.0);
        return new ChipReading(
            percent,
            percent >= 95 ? ChipColor.Green : (percent >= 70 ? ChipColor.Yellow : ChipColor.Red));
    }

    /// Null until a frame-quality sample exists.
    public static ChipReading? FrameQuality(double? qualityScore)
    {
        if (qualityScore is not double q) return null;
        // The score is treated as a 0–1 fraction and is not clamped. For example, 0.555 gives 55,
        // which is yellow.
        int percent = (int)(q * 100.0);
        return new ChipReading(
            percent,
            percent >= 70 ? ChipColor.Green : (percent >= 40 ? ChipColor.Yellow : ChipColor.Red));
    }

    /// Never null; a disconnected source is red 0.
    public static ChipReading ConnectionSignal(bool connected, double fps)
    {
        // A source that is connected but reports 0 fps shows yellow 50 rather than red.
        if (connected && fps > 0) return new ChipReading(100, ChipColor.Green);
        if (connected) return new ChipReading(50, ChipColor.Yellow);
        return new ChipReading(0, ChipColor.Red);
    }

    /// Null until a sample exists.
    public static ChipReading? OpticalQuality(int? score)
    {
        // The integer score is used directly as the percent, with its own thresholds of 70 and 45.
        if (score is not int s) return null;
        return new ChipReading(
            s,
            s >= 70 ? ChipColor.Green : (s >= 45 ? ChipColor.Yellow : ChipColor.Red));
    }

    /// "<leadingNote> · <percent>% · <fps>fps", omitting any part whose value isn't known.
    public static string Text(ChipReading? reading, double fps, string? leadingNote = null)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(leadingNote)) parts.Add(leadingNote);
        if (reading is ChipReading r) parts.Add($"{r.Percent}%");
        // fps is truncated, so any rate below 1 is left out of the label.
        if ((int)fps > 0) parts.Add($"{(int)fps}fps");
        return string.Join(" · ", parts);
    }
}
