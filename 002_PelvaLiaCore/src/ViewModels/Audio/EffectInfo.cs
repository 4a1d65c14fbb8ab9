namespace PelvaLia.Core.ViewModels.Audio;

using PelvaLia.Core.Audio;

// A chain effect: its titles plus the device profile settings its controls map onto.

/// <summary>One adjustable setting of an effect (an EQ band, the gate threshold, a button choice, ...).</summary>
public sealed record EffectParameter(string Label, double Min, double Max, double Step, string Unit,
    double Default, Func<DeviceAudioProfile, double?> Read, Func<DeviceAudioProfile, double, DeviceAudioProfile> Write,
    IReadOnlyList<(string Label, int Value)>? Choices = null)
{
    /// <summary>True when the screen should show these as button choices, not a slider.</summary>
    public bool IsChoice => Choices is not null;
}

/// <summary>
/// Pairs a ChainEffect with its display text and its settings. Each parameter reads and writes
/// through a DeviceAudioProfile, so the effect itself holds no setting values.
/// </summary>
public sealed record EffectInfo(
    ChainEffect Effect,
    string Title,
    string Chip,
    string Subtitle,
    string Description,
    string Explanation,
    IReadOnlyList<EffectParameter> Parameters);
