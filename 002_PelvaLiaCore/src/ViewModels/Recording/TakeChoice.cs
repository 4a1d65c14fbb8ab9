using static PelvaLia.Core.Recording.TakeComparison;

namespace PelvaLia.Core.ViewModels.Recording;

/// <summary>A take offered for comparison, with its name, date and label.</summary>
public sealed record TakeChoice(string Name, System.DateTime Date, string Label, Take Take);
