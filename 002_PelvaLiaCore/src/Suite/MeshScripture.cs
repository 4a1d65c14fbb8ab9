/*
 * Holds one scripture passage: its reference, version, text, book, chapter and verse range, with a
 * callout id and a source string.
 */
namespace PelvaLia.Core.Suite;

/// <summary>
/// Create fills CalloutId with an upper-case GUID string, while the positional constructor keeps
/// whatever CalloutId it is given.
/// </summary>
public sealed record MeshScripture(
    string Reference, string Version, string Text,
    string Book, int Chapter, int StartVerse, int EndVerse,
    string CalloutId,
    string Source)
{
    // Mints a fresh calloutId.
    public static MeshScripture Create(string reference, string version, string text,
        string book, int chapter, int startVerse, int endVerse, string source) =>
        new(reference, version, text, book, chapter, startVerse, endVerse,
            Guid.NewGuid().ToString().ToUpperInvariant(), source);
}
