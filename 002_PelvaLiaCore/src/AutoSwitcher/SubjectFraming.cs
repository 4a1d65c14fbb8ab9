namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Live attribution of a source framing a zone, with the matched name if any.
/// </summary>
public readonly record struct SubjectFraming(Guid SourceId, Guid ZoneId, string? MatchedName);
