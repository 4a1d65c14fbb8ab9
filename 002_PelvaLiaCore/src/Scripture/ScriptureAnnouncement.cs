namespace PelvaLia.Core.Scripture;

/// <summary>
/// A re-displayable scripture callout announcement. Two announcements are the
/// same callout when their Ids match.
/// </summary>
public sealed record ScriptureAnnouncement(
    Guid Id,
    string Reference,
    string Version,
    string Text,
    string Book,
    int Chapter,
    int StartVerse,
    int EndVerse,
    string Source = "WordOnTap")
{
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Identity is the Id alone, so == and != also ignore Timestamp, text and source.
    /// </summary>
    public bool Equals(ScriptureAnnouncement? other) => other is not null && other.Id == Id;

    public override int GetHashCode() => Id.GetHashCode();
}
