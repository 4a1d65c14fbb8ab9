/*
 * Holds the canon table and turns typed or spoken book names and references into books and checked
 * verse ranges. Every lookup passes through Fold and Key, so accents, letter case and runs of
 * spaces never matter. Both lookup maps are built from Books once, when the class is first used.
 * ParseReference and ParseQuickInput share Parse; they differ only in the regex and in whether a
 * unique name prefix is enough. Parse uses the per-chapter verse counts to reject or clip ranges.
 * SpanishPhrases pairs Spanish names with Books by position.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PelvaLia.Core.Scripture;

/// <summary>A reference read from typed text: book, chapter and a verse range (a single verse has
/// <see cref="EndVerse"/> equal to <see cref="Verse"/>).</summary>
public sealed record ParsedReference(BibleBook Book, int Chapter, int Verse, int EndVerse);

/// <summary>
/// The 66 books of the Protestant canon with their KJV versification (verses per chapter), the
/// short abbreviations verse files key on ("Gen 1:1"), common aliases and Spanish names, and the
/// parsers for typed references.
/// </summary>
public static partial class BibleData
{
    /// <summary>
    /// Builds a book from a comma list of verse counts, one per chapter in order, so "22,23,18,22"
    /// gives four chapters. A malformed entry throws in int.Parse during static initialization,
    /// after which every use of BibleData fails with TypeInitializationException.
    /// </summary>
    private static BibleBook B(int id, string name, string abbreviation, string[] aliases, string verses) =>
        new(id, name, abbreviation, aliases,
            verses.Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray());

    /// <summary>Genesis to Revelation, Ids 1 to 66.</summary>
    public static readonly IReadOnlyList<BibleBook> Books =
    [
        B(1, "Genesis", "Gen", ["gn", "ge"], "31,25,24,26,32,22,24,22,29,32,32,20,18,24,21,16,27,33,38,18,34,24,20,67,34,35,46,22,35,43,55,32,20,31,29,43,36,30,23,23,57,38,34,34,28,34,31,22,33,26"),
        B(2, "Exodus", "Exo", ["ex", "exod"], "22,25,22,31,23,30,25,32,35,29,10,51,22,31,27,36,16,27,25,26,36,31,33,18,40,37,21,43,46,38,18,35,23,35,35,38,29,31,43,38"),
        B(3, "Leviticus", "Lev", ["lv", "le"], "17,16,17,35,19,30,38,36,24,20,47,8,59,57,33,34,16,30,37,27,24,33,44,23,55,46,34"),
        B(4, "Numbers", "Num", ["nm", "nu", "numb"], "54,34,51,49,31,27,89,26,23,36,35,16,33,45,41,50,13,32,22,29,35,41,30,25,18,65,23,31,40,16,54,42,56,29,34,13"),
        B(5, "Deuteronomy", "Deu", ["dt", "deut"], "46,37,29,49,33,25,26,20,29,22,32,32,18,29,23,22,20,22,21,20,23,30,25,22,19,19,26,68,29,20,30,52,29,12"),
        B(6, "Joshua", "Jos", ["josh"], "18,24,17,24,15,27,26,35,27,43,23,24,33,15,63,10,18,28,51,9,45,34,16,33"),
        B(7, "Judges", "Jdg", ["jg", "judg"], "36,23,31,24,31,40,25,35,57,18,40,15,25,20,20,31,13,31,30,48,25"),
        B(8, "Ruth", "Rut", ["ru", "rth"], "22,23,18,22"),
        B(9, "1 Samuel", "1Sa", ["1 sam", "1sam", "1 sa", "1s"], "28,36,21,22,12,21,17,22,27,27,15,25,23,52,35,23,58,30,24,42,15,23,29,22,44,25,12,25,11,31,13"),
        B(10, "2 Samuel", "2Sa", ["2 sam", "2sam", "2 sa", "2s"], "27,32,39,12,25,23,29,18,13,19,27,31,39,33,37,23,29,33,43,26,22,51,39,25"),
        B(11, "1 Kings", "1Ki", ["1 kgs", "1kgs", "1 ki"], "53,46,28,34,18,38,51,66,28,29,43,33,34,31,34,34,24,46,21,43,29,53"),
        B(12, "2 Kings", "2Ki", ["2 kgs", "2kgs", "2 ki"], "18,25,27,44,27,33,20,29,37,36,21,21,25,29,38,20,41,37,37,21,26,20,37,20,30"),
        B(13, "1 Chronicles", "1Ch", ["1 chr", "1chr", "1 ch"], "54,55,24,43,26,81,40,40,44,14,47,40,14,17,29,43,27,17,19,8,30,19,32,31,31,32,34,21,30"),
        B(14, "2 Chronicles", "2Ch", ["2 chr", "2chr", "2 ch"], "17,18,17,22,14,42,22,18,31,19,23,16,22,15,19,14,19,34,11,37,20,12,21,27,28,23,9,27,36,27,21,33,25,33,27,23"),
        B(15, "Ezra", "Ezr", ["ezr"], "11,70,13,24,17,22,28,36,15,44"),
        B(16, "Nehemiah", "Neh", ["ne"], "11,20,32,23,19,19,73,18,38,39,36,47,31"),
        B(17, "Esther", "Est", ["es", "esth"], "22,23,15,17,14,14,10,17,32,3"),
        B(18, "Job", "Job", ["jb"], "22,13,26,21,27,30,21,22,35,22,20,25,28,22,35,22,16,21,29,29,34,30,17,25,6,14,23,28,25,31,40,22,33,37,16,33,24,41,30,24,34,17"),
        B(19, "Psalms", "Psa", ["ps", "psalm", "pss", "psa"], "6,12,8,8,12,10,17,9,20,18,7,8,6,7,5,11,15,50,14,9,13,31,6,10,22,12,14,9,11,12,24,11,22,22,28,12,40,22,13,17,13,11,5,26,17,11,9,14,20,23,19,9,6,7,23,13,11,11,17,12,8,12,11,10,13,20,7,35,36,5,24,20,28,23,10,12,20,72,13,19,16,8,18,12,13,17,7,18,52,17,16,15,5,23,11,13,12,9,9,5,8,28,22,35,45,48,43,13,31,7,10,10,9,8,18,19,2,29,176,7,8,9,4,8,5,6,5,6,8,8,3,18,3,3,21,26,9,8,24,13,10,7,12,15,21,10,20,14,9,6"),
        B(20, "Proverbs", "Pro", ["pr", "prov", "prv"], "33,22,35,27,23,35,27,36,18,32,31,28,25,35,33,33,28,24,29,30,31,29,35,34,28,28,27,28,27,33,31"),
        B(21, "Ecclesiastes", "Ecc", ["eccl", "qoh"], "18,26,22,16,20,12,29,17,18,20,10,14"),
        B(22, "Song of Solomon", "Son", ["song", "sos", "song of songs", "sg"], "17,17,11,16,16,13,13,14"),
        B(23, "Isaiah", "Isa", ["is"], "31,22,26,6,30,13,25,22,21,34,16,6,22,32,9,14,14,7,25,6,17,25,18,23,12,21,13,29,24,33,9,20,24,17,10,22,38,22,8,31,29,25,28,28,25,13,15,22,26,11,23,15,12,17,13,12,21,14,21,22,11,12,19,12,25,24"),
        B(24, "Jeremiah", "Jer", ["je", "jr"], "19,37,25,31,31,30,34,22,26,25,23,17,27,22,21,21,27,23,15,18,14,30,40,10,38,24,22,17,32,24,40,44,26,22,19,32,21,28,18,16,18,22,13,30,5,28,7,47,39,46,64,34"),
        B(25, "Lamentations", "Lam", ["la"], "22,22,66,22,22"),
        B(26, "Ezekiel", "Eze", ["ezek", "ezk"], "28,10,27,17,17,14,27,18,11,22,25,28,23,23,8,63,24,32,14,49,32,31,49,27,17,21,36,26,21,26,18,32,33,31,15,38,28,23,29,49,26,20,27,31,25,24,23,35"),
        B(27, "Daniel", "Dan", ["dn", "da"], "21,49,30,37,31,28,28,27,27,21,45,13"),
        B(28, "Hosea", "Hos", ["ho"], "11,23,5,19,15,11,16,14,17,15,12,14,16,9"),
        B(29, "Joel", "Joe", ["jl"], "20,32,21"),
        B(30, "Amos", "Amo", ["am"], "15,16,15,13,27,14,17,14,15"),
        B(31, "Obadiah", "Oba", ["ob", "obad"], "21"),
        B(32, "Jonah", "Jon", ["jnh"], "17,10,10,11"),
        B(33, "Micah", "Mic", ["mi"], "16,13,12,13,15,16,20"),
        B(34, "Nahum", "Nah", ["na"], "15,13,19"),
        B(35, "Habakkuk", "Hab", ["hb"], "17,20,19"),
        B(36, "Zephaniah", "Zep", ["zp", "zeph"], "18,15,20"),
        B(37, "Haggai", "Hag", ["hg"], "15,23"),
        B(38, "Zechariah", "Zec", ["zc", "zech"], "21,13,10,14,11,15,14,23,17,12,17,14,9,21"),
        B(39, "Malachi", "Mal", ["ml"], "14,17,18,6"),
        B(40, "Matthew", "Mat", ["mt", "matt"], "25,23,17,25,48,34,29,34,38,42,30,50,58,36,39,28,27,35,30,34,46,46,39,51,46,75,66,20"),
        B(41, "Mark", "Mar", ["mk", "mrk"], "45,28,35,41,43,56,37,38,50,52,33,44,37,72,47,20"),
        B(42, "Luke", "Luk", ["lk"], "80,52,38,44,39,49,50,56,62,42,54,59,35,35,32,31,37,43,48,47,38,71,56,53"),
        B(43, "John", "Joh", ["jn", "jhn"], "51,25,36,54,47,71,53,59,41,42,57,50,38,31,27,33,26,40,42,31,25"),
        B(44, "Acts", "Act", ["ac"], "26,47,26,37,42,15,60,40,43,48,30,25,52,28,41,40,34,28,41,38,40,30,35,27,27,32,44,31"),
        B(45, "Romans", "Rom", ["rm", "ro"], "32,29,31,25,21,23,25,39,33,21,36,21,14,23,33,27"),
        B(46, "1 Corinthians", "1Co", ["1 cor", "1cor", "1 co"], "31,16,23,21,13,20,40,13,27,33,34,31,13,40,58,24"),
        B(47, "2 Corinthians", "2Co", ["2 cor", "2cor", "2 co"], "24,17,18,18,21,18,16,24,15,18,33,21,14"),
        B(48, "Galatians", "Gal", ["ga"], "24,21,29,31,26,18"),
        B(49, "Ephesians", "Eph", ["ephes"], "23,22,21,32,33,24"),
        B(50, "Philippians", "Phi", ["php", "phil"], "30,30,21,23"),
        B(51, "Colossians", "Col", ["co"], "29,23,25,18"),
        B(52, "1 Thessalonians", "1Th", ["1 thess", "1thess", "1 th"], "10,20,13,18,28"),
        B(53, "2 Thessalonians", "2Th", ["2 thess", "2thess", "2 th"], "12,17,18"),
        B(54, "1 Timothy", "1Ti", ["1 tim", "1tim", "1 ti"], "20,15,16,16,25,21"),
        B(55, "2 Timothy", "2Ti", ["2 tim", "2tim", "2 ti"], "18,26,17,22"),
        B(56, "Titus", "Tit", ["ti"], "16,15,15"),
        B(57, "Philemon", "Phm", ["philem", "phm", "pm"], "25"),
        B(58, "Hebrews", "Heb", ["he"], "14,18,19,16,14,20,28,13,28,39,40,29,25"),
        B(59, "James", "Jam", ["jas", "jm"], "27,26,18,17,20"),
        B(60, "1 Peter", "1Pe", ["1 pet", "1pet", "1 pe", "1pt"], "25,25,22,19,14"),
        B(61, "2 Peter", "2Pe", ["2 pet", "2pet", "2 pe", "2pt"], "21,22,18"),
        B(62, "1 John", "1Jo", ["1 jn", "1jn", "1 jo"], "10,29,24,21,21"),
        B(63, "2 John", "2Jo", ["2 jn", "2jn", "2 jo"], "13"),
        B(64, "3 John", "3Jo", ["3 jn", "3jn", "3 jo"], "14"),
        B(65, "Jude", "Jud", ["jd"], "25"),
        B(66, "Revelation", "Rev", ["rv", "re", "apocalypse"], "20,29,22,11,14,17,17,13,21,11,19,17,18,20,8,21,18,24,21,15,27,21"),
    ];

    /// <summary>Lower case without accents, so "Génesis" and "genesis" compare equal.</summary>
    public static string Fold(string text)
    {
        // FormD splits an accented letter into its base letter and a combining mark. Dropping the
        // NonSpacingMark characters removes the accent, so "año" becomes "ano". FormC then
        // recomposes whatever remains.
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Key is the form every map and comparison uses: the text is folded, trimmed, and each run of
    /// whitespace is reduced to one space, so "  1   Cor " becomes "1 cor".
    /// </summary>
    private static string Key(string text) => Regex.Replace(Fold(text).Trim(), @"\s+", " ");

    /// <summary>
    /// ToDictionary throws on a repeated key, so abbreviations must stay distinct after Key; the
    /// resulting keys contain no spaces, as in "1co".
    /// </summary>
    private static readonly Dictionary<string, BibleBook> ByAbbreviation =
        Books.ToDictionary(b => Key(b.Abbreviation), b => b);

    private static readonly Dictionary<string, BibleBook> ByName = BuildNames();

    /// <summary>
    /// TryAdd keeps the first book that claims a key, so the earlier book in canon order wins a
    /// shared form, and each book's name goes in before its aliases. Every name and alias is added
    /// twice, as written and without spaces, so "1 cor" and "1cor" both reach 1 Corinthians.
    /// </summary>
    private static Dictionary<string, BibleBook> BuildNames()
    {
        var map = new Dictionary<string, BibleBook>();
        foreach (var book in Books)
        {
            map.TryAdd(Key(book.Name), book);
            // "1 John" is also written "1John".
            map.TryAdd(Key(book.Name).Replace(" ", ""), book);
            foreach (var alias in book.Aliases)
            {
                map.TryAdd(Key(alias), book);
                map.TryAdd(Key(alias).Replace(" ", ""), book);
            }
        }
        return map;
    }

    /// <summary>The book with this verse-file abbreviation ("Gen", "1Co"), ignoring case.</summary>
    public static BibleBook? BookByAbbreviation(string? abbreviation) =>
        abbreviation is null ? null
        : ByAbbreviation.GetValueOrDefault(Key(abbreviation).Replace(" ", ""))
          ?? (Key(abbreviation) == "due" ? ByAbbreviation["deu"] : null);

    /// <summary>The book with this name or alias ("Psalms", "ps", "1 Cor"), ignoring case and accents.</summary>
    public static BibleBook? BookByName(string? name) =>
        name is null ? null : ByName.GetValueOrDefault(Key(name)) ?? ByName.GetValueOrDefault(Key(name).Replace(" ", ""));

    /// <summary>Name, alias or abbreviation, then a prefix of exactly one book's name.</summary>
    private static BibleBook? Lookup(string text, bool allowPrefix)
    {
        // Trailing dots are dropped so "gen." and "jn." reach the exact maps. An exact name, alias
        // or abbreviation is always preferred over the prefix search.
        var key = Key(text).TrimEnd('.');
        if (key.Length == 0) return null;
        if ((BookByName(key) ?? BookByAbbreviation(key)) is { } exact) return exact;
        if (!allowPrefix) return null;
        // The prefix search compares without spaces and needs exactly one hit. "phile" starts only
        // Philemon's name, while "jo" starts several names and gives null.
        var compact = key.Replace(" ", "");
        var matches = Books.Where(b => Key(b.Name).Replace(" ", "").StartsWith(compact, StringComparison.Ordinal)).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// The book group is an optional 1 to 3 with spaces, then a character that is neither digit nor
    /// space, then lazily more non-digits. After that come an optional dot and a chapter, then
    /// optionally ":" or "." with a verse, and a hyphen, en dash or em dash with an end verse. Each
    /// number has 1 to 3 digits. "1 cor 13:4" gives book "1 cor", chapter 13 and verse 4.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<book>(?:[1-3]\s*)?[^\d\s][^\d]*?)\.?\s*(?<chapter>\d{1,3})(?:\s*[:.]\s*(?<verse>\d{1,3})(?:\s*[-–—]\s*(?<end>\d{1,3}))?)?\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex StrictRegex();

    /// <summary>
    /// This matches the strict pattern, except a space may also separate chapter from verse and
    /// verse from end, so "jn 3 16 18" reads as John 3:16-18.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<book>(?:[1-3]\s*)?[^\d\s][^\d]*?)\.?\s*(?<chapter>\d{1,3})(?:\s*[:., ]\s*(?<verse>\d{1,3})(?:\s*[-–— ]\s*(?<end>\d{1,3}))?)?\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex QuickRegex();

    /// <summary>A written reference: "John 3:16", "Jn 3:16-18", "1 Cor 13:4", "Romans 8" (verse 1).
    /// Null when the book is unknown or a number is out of range.</summary>
    public static ParsedReference? ParseReference(string? text) => Parse(text, StrictRegex(), allowPrefix: false);

    /// <summary>The quick-entry box's looser reading: spaces may separate the numbers ("jn 3 16"),
    /// and a prefix naming exactly one book is enough ("phile 1 4").</summary>
    public static ParsedReference? ParseQuickInput(string? text) => Parse(text, QuickRegex(), allowPrefix: true);

    private static ParsedReference? Parse(string? text, Regex regex, bool allowPrefix)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Folding happens before matching, so the book group arrives already lower-case and
        // without accents.
        var match = regex.Match(Fold(text));
        if (!match.Success || Lookup(match.Groups["book"].Value, allowPrefix) is not { } book) return null;
        var chapter = int.Parse(match.Groups["chapter"].Value, CultureInfo.InvariantCulture);
        var verse = match.Groups["verse"].Success ? int.Parse(match.Groups["verse"].Value, CultureInfo.InvariantCulture) : 1;
        // A one-chapter book is cited by verse alone: "Jude 3".
        if (book.ChapterCount == 1 && !match.Groups["verse"].Success && chapter > 1) (chapter, verse) = (1, chapter);
        // After the swap, "Jude 3" is chapter 1, verse 3, while "Jude 1" skips the swap and stays
        // 1:1. Chapter 0, or a chapter past the book's last, is rejected here.
        if (chapter < 1 || chapter > book.ChapterCount) return null;
        var end = match.Groups["end"].Success ? int.Parse(match.Groups["end"].Value, CultureInfo.InvariantCulture) : verse;
        // A start verse past the chapter's end, or an end before the start, rejects the whole
        // reference.
        if (verse < 1 || verse > book.VerseCount(chapter) || end < verse) return null;
        // An end past the chapter's last verse is only clipped, so "jn 3:16-99" ends at the last
        // verse of John 3.
        return new ParsedReference(book, chapter, verse, Math.Min(end, book.VerseCount(chapter)));
    }

    /// <summary>Books whose name starts with the typed word (or whose alias or abbreviation it is),
    /// in canon order, at most <paramref name="max"/>.</summary>
    public static IReadOnlyList<BibleBook> Suggestions(string input, int max)
    {
        // Takes the book part before the first digit, in the same shape the reference regexes use,
        // so "1 co 13" gives "1 co". When nothing matches, the group is empty and an empty list is
        // returned.
        var word = Regex.Match(Fold(input), @"^\s*((?:[1-3]\s*)?[^\d\s][^\d]*?)\s*(\d|$)").Groups[1].Value.Trim();
        if (word.Length == 0 || max <= 0) return [];
        var compact = word.Replace(" ", "");
        // A book qualifies if Matches accepts the word or if its space-free name starts with it;
        // "1co" is a prefix of "1corinthians". Results follow Books order and stop after max.
        return Books.Where(b => b.Matches(word) || Key(b.Name).Replace(" ", "").StartsWith(compact, StringComparison.Ordinal))
            .Take(max).ToList();
    }

    /// <summary>
    /// These names are stored already folded so they compare directly with Fold output. Entry i
    /// pairs with Books[i], so the list must keep canon order.
    /// </summary>
    private static readonly string[] SpanishNames =
    [
        "genesis", "exodo", "levitico", "numeros", "deuteronomio", "josue", "jueces", "rut",
        "1 samuel", "2 samuel", "1 reyes", "2 reyes", "1 cronicas", "2 cronicas", "esdras", "nehemias",
        "ester", "job", "salmos", "proverbios", "eclesiastes", "cantares", "isaias", "jeremias",
        "lamentaciones", "ezequiel", "daniel", "oseas", "joel", "amos", "abdias", "jonas", "miqueas",
        "nahum", "habacuc", "sofonias", "hageo", "zacarias", "malaquias", "mateo", "marcos", "lucas",
        "juan", "hechos", "romanos", "1 corintios", "2 corintios", "galatas", "efesios", "filipenses",
        "colosenses", "1 tesalonicenses", "2 tesalonicenses", "1 timoteo", "2 timoteo", "tito", "filemon",
        "hebreos", "santiago", "1 pedro", "2 pedro", "1 juan", "2 juan", "3 juan", "judas", "apocalipsis",
    ];

    /// <summary>
    /// Each lead ends in a space, so swapping it for the "1 " of "1 corintios" gives "primera
    /// corintios".
    /// </summary>
    private static readonly (string Prefix, string[] Leads)[] SpanishLeads =
    [
        ("1 ", ["primero ", "primer ", "primera "]),
        ("2 ", ["segundo ", "segunda "]),
        ("3 ", ["tercero ", "tercer ", "tercera "]),
    ];

    /// <summary>Spanish book names, folded (no accents, lower case), with spoken ordinals for the
    /// numbered books ("primera corintios") and a few common forms ("salmo", "cantar de los cantares").</summary>
    public static IEnumerable<(string Phrase, BibleBook Book)> SpanishPhrases()
    {
        // Yields lazily, and every enumeration produces the same sequence: each plain name
        // followed by its ordinal forms, then three extra phrases.
        for (var i = 0; i < SpanishNames.Length; i++)
        {
            var name = SpanishNames[i];
            var book = Books[i];
            yield return (name, book);
            foreach (var (prefix, leads) in SpanishLeads)
            {
                if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // name[prefix.Length..] drops the digit and its space, so "2 reyes" yields
                // "segundo reyes" and "segunda reyes".
                foreach (var lead in leads) yield return (lead + name[prefix.Length..], book);
            }
        }
        // List index is Id minus one, so Books[18] is Psalms and Books[21] is Song of Solomon.
        yield return ("salmo", Books[18]);
        yield return ("cantar de los cantares", Books[21]);
        yield return ("el cantar de los cantares", Books[21]);
    }
}
