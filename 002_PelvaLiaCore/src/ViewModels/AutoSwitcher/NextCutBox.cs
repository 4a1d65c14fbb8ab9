namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>
/// The next-cut summary box: a title, an "in" line, the reason for the cut,
/// and a countdown ring with its progress and text.
/// </summary>
public sealed record NextCutBox(
    string Title, string InText, string Reason, double RingProgress, string RingText);
