// One entry in the clock source's mode menu.
namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// A record, so entries with equal fields compare as equal.
/// </summary>
public sealed record ClockMode(string Raw, string Label, string Glyph,
    bool IsCountdown, bool IsRunMode);
