using System;
using System.Linq;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Recording tab's "Quality" slider ([[recording-pipeline]]) — one 0.35..1.0 operating point from "smaller files" to "higher quality", with a word-scale label.
/// </summary>
public static class RecordingQualityRange
{
    public const double Minimum = 0.35;
    public const double Maximum = 1.0;
    public const double DefaultLevel = 0.75;

    /// <summary>Slider increment.</summary>
    public const double Step = 0.05;

    /// <summary>Clamps `v` into [Minimum, Maximum] — defends against an out-of-range value from stale or migrated settings.</summary>
    public static double Clamp(double v) => Math.Min(Maximum, Math.Max(Minimum, v));

    /// <summary>Word-scale label shown beside the row.</summary>
    public static string Label(double v)
    {
        // The label is chosen from the clamped value, so 0.2 reads "Smaller files" and 1.4 reads
        // "Archive".
        double c = Clamp(v);
        // Each band includes its lower bound, so 0.5 is "Balanced", 0.9 is "Archive", and the 0.75
        // default reads "High".
        return c switch
        {
            < 0.5 => "Smaller files",
            < 0.7 => "Balanced",
            < 0.9 => "High",
            _ => "Archive",
        };
    }
}
