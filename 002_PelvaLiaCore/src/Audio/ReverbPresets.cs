/*
 * Holds the fixed table of thirteen reverb voicings that Reverb reads through Voicing, plus two
 * label-to-index lists: the dropdown choices, and imported labels paired with the index they carry
 * and the voicing that index names here.
 */
using System;

namespace PelvaLia.Core.Audio;

/// <summary>Room-sim voicings (authoritative Appendix A; SRS AUX-3.4).</summary>
public readonly record struct ReverbVoicing(string Name, float RoomSize, float Damping, float Width, float DelayScale, float PreDelayMs);

public static class ReverbPresets
{
    /// <summary>
    /// Must match the table's entry count, since both Reverb and Voicing clamp against it.
    /// </summary>
    public const int Count = 13;
    public const int DefaultPreset = 1; // Medium Room

    // Appendix A, index 0..12, verbatim.
    private static readonly ReverbVoicing[] Table =
    {
        new("Small Room", 0.40f, 0.55f, 0.80f, 0.55f, 0f),
        new("Medium Room", 0.55f, 0.50f, 0.90f, 0.75f, 0f),
        new("Large Room", 0.68f, 0.45f, 1.00f, 1.00f, 5f),
        new("Medium Hall", 0.78f, 0.40f, 1.00f, 1.10f, 10f),
        new("Large Hall", 0.88f, 0.35f, 1.00f, 1.30f, 18f),
        new("Plate", 0.72f, 0.15f, 1.00f, 0.90f, 0f),
        new("Medium Chamber", 0.62f, 0.60f, 0.90f, 0.85f, 6f),
        new("Large Chamber", 0.80f, 0.55f, 1.00f, 1.15f, 12f),
        new("Cathedral", 0.94f, 0.30f, 1.00f, 1.60f, 30f),
        new("Large Room 2", 0.72f, 0.40f, 1.00f, 1.05f, 6f),
        new("Medium Hall 2", 0.80f, 0.38f, 1.00f, 1.15f, 12f),
        new("Medium Hall 3", 0.82f, 0.42f, 1.00f, 1.20f, 14f),
        new("Large Hall 2", 0.90f, 0.33f, 1.00f, 1.35f, 22f)
    };

    /// <summary>In-app reverb dropdown order, with Mac-stale preset words normalised (Appendix A.5).</summary>
    public static readonly (string Label, int Preset)[] UiChoices =
    {
        ("Small Room", 0), ("Medium Room", 1), ("Large Room", 2), ("Hall", 3), ("Cathedral", 8), ("Plate", 5)
    };

    /// <summary>Appendix A.4: Mac's label for each index, for on-import comparison (FLAW 7).</summary>
    public static readonly (string Label, int Preset, string MeaningInV12)[] MacMislabeled =
    {
        ("Large Room", 8, "Cathedral"), ("Hall", 3, "Medium Hall"), ("Cathedral", 7, "Large Chamber"), ("Plate", 4, "Large Hall")
    };

    /// <summary>
    /// Out-of-range indices clamp to the ends, so -1 yields Small Room and 20 yields Large Hall 2.
    /// </summary>
    public static ReverbVoicing Voicing(int preset) => Table[Math.Clamp(preset, 0, Count - 1)];
}
