namespace PelvaLia.Core.ViewModels.Sports;

/// One option in the region chooser.
public sealed record SportsCard(string Id, string Title, string Subtitle);
