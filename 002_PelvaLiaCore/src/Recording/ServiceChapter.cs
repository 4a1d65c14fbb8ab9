namespace PelvaLia.Core.Recording;

/// <summary>A chapter of a recorded service: the programme time, in seconds, it opens at and its title.</summary>
public sealed record ServiceChapter(double Start, string Title);
