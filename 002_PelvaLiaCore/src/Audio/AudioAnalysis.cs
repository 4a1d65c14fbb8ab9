/*
 * Stores measurements of a vocal take as an immutable record whose defaults describe a near-silent
 * take, and maps raw decibel figures to Good, Moderate or High severities through fixed
 * thresholds. Each severity is computed on read from the stored numbers, so a copy made with
 * `with` gets re-rated automatically. Findings gathers these ratings into labelled display rows.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PelvaLia.Core.Audio;

/// <summary>Objective measurements of a vocal take, computed by <see cref="VocalAnalyzer"/>.</summary>
public sealed record AudioAnalysis
{
    public double RmsDB { get; init; } = -60.0;
    public double PeakDB { get; init; } = -60.0;
    public double IntersamplePeakDB { get; init; } = -60.0;

    public double LoudnessLUFS { get; init; } = -60.0;

    /// <summary>Peak level above RMS — high values indicate a spiky, transient-rich vocal.</summary>
    public double CrestFactorDB { get; init; }

    public double NoiseFloorDB { get; init; } = -80.0;

    public double DynamicRangeDB { get; init; }

    /// <summary>Attack-like onsets per second.</summary>
    public double TransientDensity { get; init; }

    public double RumbleDB { get; init; }

    public double? ResonantFrequency { get; init; }
    public double ResonanceExcessDB { get; init; }
    public double LowMidExcessDB { get; init; }
    public double HarshnessExcessDB { get; init; }
    public double SibilanceExcessDB { get; init; }
    public int ClippedSamples { get; init; }

    /// <summary>+1 = mono, 0 = uncorrelated, -1 = out of phase.</summary>
    public double StereoCorrelation { get; init; } = 1.0;
    public bool IsUsable { get; init; }
    public double Duration { get; init; }

    // MARK: - Severities

    public Severity DynamicRange => DynamicRangeDB switch
    {
        < 8 => Severity.Good,
        < 18 => Severity.Moderate,
        _ => Severity.High,
    };

    public Severity NoiseFloor
    {
        get
        {
            // Gap between programme loudness and noise; e.g. -20 LUFS over a -45 dB floor gives 25
            // dB.
            var headroom = LoudnessLUFS - NoiseFloorDB;

            // High is tested first because the Moderate conditions are looser; either a loud floor
            // or a small gap alone triggers it. For -20 LUFS and -45 dB, neither holds here, but
            // -45 ≥ -55 then yields Moderate.
            if (NoiseFloorDB >= -40 || headroom < 12)
            {
                return Severity.High;
            }

            if (NoiseFloorDB >= -55 || headroom < 20)
            {
                return Severity.Moderate;
            }

            return Severity.Good;
        }
    }

    /// <summary>
    /// Used for rumble; tolerates up to 8 dB before High, while Tilt below switches to High at 6
    /// dB.
    /// </summary>
    private static Severity Band(double db) => db switch
    {
        < 3 => Severity.Good,
        < 8 => Severity.Moderate,
        _ => Severity.High,
    };

    private static Severity Tilt(double db) => db switch
    {
        < 3 => Severity.Good,
        < 6 => Severity.Moderate,
        _ => Severity.High,
    };

    public Severity Rumble => Band(RumbleDB);
    public Severity Harshness => Tilt(HarshnessExcessDB);
    public Severity Sibilance => Tilt(SibilanceExcessDB);
    public Severity LowMid => Tilt(LowMidExcessDB);

    /// <summary>
    /// Any clipped sample forces High whatever the peak level; otherwise -0.4 dB is High, -1 dB
    /// Moderate and -4 dB Good.
    /// </summary>
    public Severity PeakRisk =>
        ClippedSamples > 0 || IntersamplePeakDB > -0.5 ? Severity.High :
        IntersamplePeakDB > -3 ? Severity.Moderate : Severity.Good;

    /// <summary>The resonance frequency in kHz, falling back to a typical harsh-zone frequency.</summary>
    public double HarshFrequencyKHz => ResonantFrequency is { } f && f is >= 2000 and <= 5000 ? f / 1000 : 3.5;

    /// <summary>Labeled findings for display.</summary>
    public IReadOnlyList<(string Category, string Value, Severity Severity)> Findings
    {
        get
        {
            // Invariant formatting keeps a period as the decimal separator on every locale.
            var culture = CultureInfo.InvariantCulture;
            // Loudness is shown as a value with a fixed Good rating; the other rows carry their
            // computed severity.
            var findings = new List<(string, string, Severity)>
            {
                ("Loudness", $"{LoudnessLUFS.ToString("0.0", culture)} LUFS", Severity.Good),
                ("Dynamic Range", DynamicRange.Raw(), DynamicRange),
                ("Noise Floor", NoiseFloor.Raw(), NoiseFloor),
                ("Low-End Rumble", Rumble.Raw(), Rumble),
            };

            // A resonance row appears only when a frequency was found and exceeds by 3 dB or more;
            // 6 dB or more rates High.
            if (ResonantFrequency is { } freq && ResonanceExcessDB >= 3)
            {
                findings.Add(("Resonance", $"{freq.ToString("0", culture)} Hz",
                    ResonanceExcessDB >= 6 ? Severity.High : Severity.Moderate));
            }

            // When not Good, the text is a frequency instead; 2800 Hz shows "2.8 kHz", while 6000
            // Hz, outside 2–5 kHz, falls back to "3.5 kHz".
            findings.Add(("Harshness", Harshness == Severity.Good ? Severity.Good.Raw() : $"{(HarshFrequencyKHz).ToString("0.0", culture)} kHz", Harshness));
            findings.Add(("Sibilance", Sibilance.Raw(), Sibilance));
            findings.Add(("Peak Risk", PeakRisk.Raw(), PeakRisk));
            return findings;
        }
    }
}
