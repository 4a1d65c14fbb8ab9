namespace PelvaLia.Core.Help;

/// <summary>
/// One hit from a help search: the topic, its place in the library, its score,
/// the best-matching section and a snippet of the matching text.
/// </summary>
public sealed record HelpSearchResult(
    HelpTopic Topic,
    int LibraryIndex,
    int Score,
    int? BestSectionIndex,
    string? BestSectionHeading,
    int MatchingSectionCount,
    string Snippet);
