namespace PelvaLia.Core.AutoSwitcher;

/// <summary>One guest's speech state.</summary>
public readonly record struct GuestSpeechReport(
    Guid Id,
    bool IsAnchor,
    double SecondsSinceSpoke);
