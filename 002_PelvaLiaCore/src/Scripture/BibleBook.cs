/*
 * Holds one book's id, names and per-chapter verse counts, read by 1-based chapter number with 0
 * for any chapter out of range; equality and hashing use Id alone.
 */
namespace PelvaLia.Core.Scripture;

public sealed record BibleBook(int Id, string Name, string Abbreviation, string[] Aliases, int[] Chapters)
{
    public int ChapterCount => Chapters.Length;
    
    public int VerseCount(int chapter)
    {
        if (chapter <= 0 || chapter > Chapters.Length)
            return 0;
        return Chapters[chapter - 1];
    }
    
    /// <summary>
    /// Matches a prefix of Name, or the whole Abbreviation or any whole alias, all lowercased
    /// invariantly; an empty term matches every book.
    /// </summary>
    public bool Matches(string searchTerm)
    {
        var term = searchTerm.ToLowerInvariant();
        return Name.ToLowerInvariant().StartsWith(term, StringComparison.Ordinal) ||
               Abbreviation.ToLowerInvariant() == term ||
               Aliases.Any(a => a.ToLowerInvariant() == term);
    }

    public bool Equals(BibleBook? other) => other is not null && other.Id == Id;

    public override int GetHashCode() => Id;
}
