namespace PelvaLia.Core.Scripture;

/// <summary>
/// A parsed scripture reference (e.g. "John 3:16-17 KJV") resolved to a
/// specific book, chapter, and verse range.
/// </summary>
public sealed record ScriptureReference(
    string BookName,
    string BookAbbreviation,
    int Chapter,
    int StartVerse,
    int EndVerse,
    string Version)
{
    /// <summary>
    /// Always includes the range, even for one verse, as in "John 3:16-16 KJV", with the version
    /// upper-cased.
    /// </summary>
    public string Id => $"{BookName} {Chapter}:{StartVerse}-{EndVerse} {Version.ToUpperInvariant()}";

    /// <summary>
    /// A single verse drops the range, as in "John 3:16".
    /// </summary>
    public string DisplayReference => StartVerse == EndVerse
        ? $"{BookName} {Chapter}:{StartVerse}"
        : $"{BookName} {Chapter}:{StartVerse}-{EndVerse}";

    public string ShortReference => StartVerse == EndVerse
        ? $"{BookAbbreviation} {Chapter}:{StartVerse}"
        : $"{BookAbbreviation} {Chapter}:{StartVerse}-{EndVerse}";
}
