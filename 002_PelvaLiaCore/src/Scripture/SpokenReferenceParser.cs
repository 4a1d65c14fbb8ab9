using System.Globalization;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// Parses spoken scripture references out of speech-engine transcripts: book names (with their common mishearings),
/// spoken and written numbers, "verse n" cues and spoken requests to skip to a verse.
/// </summary>
public sealed class SpokenReferenceParser
{
    /// <summary>
    /// Cardinal number words; each table holds single words only, so spoken multi-word numbers are
    /// built up by ParseNumber.
    /// </summary>
    static readonly Dictionary<string, int> Ones = new()
    {
        ["one"]=1,["two"]=2,["three"]=3,["four"]=4,["five"]=5,["six"]=6,["seven"]=7,["eight"]=8,["nine"]=9
    };

    /// <summary>Homophones the speech engine writes for number words: "to"→2, "won"→1, "for"→4, "ate"→8.
    /// Accepted only where a verse number is expected.</summary>
    static readonly Dictionary<string, int> NumberHomophones = new()
    {
        ["to"]=2,["too"]=2,["won"]=1,["for"]=4,["fore"]=4,["ate"]=8
    };
    static readonly Dictionary<string, int> Teens = new()
    {
        ["ten"]=10,["eleven"]=11,["twelve"]=12,["thirteen"]=13,["fourteen"]=14,["fifteen"]=15,["sixteen"]=16,["seventeen"]=17,["eighteen"]=18,["nineteen"]=19
    };
    static readonly Dictionary<string, int> Tens = new()
    {
        ["twenty"]=20,["thirty"]=30,["forty"]=40,["fifty"]=50,["sixty"]=60,["seventy"]=70,["eighty"]=80,["ninety"]=90
    };
    static readonly Dictionary<string, int> OrdinalOnes = new()
    {
        ["first"]=1,["second"]=2,["third"]=3,["fourth"]=4,["fifth"]=5,["sixth"]=6,["seventh"]=7,["eighth"]=8,["ninth"]=9
    };
    static readonly Dictionary<string, int> OrdinalTeens = new()
    {
        ["tenth"]=10,["eleventh"]=11,["twelfth"]=12,["thirteenth"]=13,["fourteenth"]=14,
        ["fifteenth"]=15,["sixteenth"]=16,["seventeenth"]=17,["eighteenth"]=18,["nineteenth"]=19
    };
    static readonly Dictionary<string, int> OrdinalTens = new()
    {
        ["twentieth"]=20,["thirtieth"]=30,["fortieth"]=40,["fiftieth"]=50
    };

    static readonly HashSet<string> VerseFillers = new()
    { "verse","verses","v","and","beginning","starting","at","in","number","the","down","to","from","with","reading" };

    // Soundalike spellings of "verses" that the speech engine produces; applied to every token.
    static readonly Dictionary<string, string> TokenAliases = new()
    {
        ["versus"] = "verses",
        ["vs"] = "verses",
    };

    /// <summary>Spoken phrases for each book, mapped to the book: its canonical name and aliases, spoken leads for
    /// numbered books ("first", "1st", "one", "i"), Spanish phrases, and common mishearings. Keys are lowercased and
    /// trimmed.</summary>
    static Dictionary<string, BibleBook> BuildBookPhrases()
    {
        var map = new Dictionary<string, BibleBook>();

        void add(string phrase, BibleBook book)
        {
            // Only spaces and tabs are trimmed; a phrase that trims to nothing is never added.
            var key = phrase.ToLowerInvariant().Trim(' ', '\t');
            // Later adds overwrite earlier ones, so a collision is won by whatever is added last:
            // variants beat Spanish phrases, which beat canonical names and aliases.
            if (key.Length > 0) { map[key] = book; }
        }

        // Adds spoken variants for a book found by its canonical name; an unknown name adds nothing.
        void addVariants(string name, string[] variants)
        {
            // An unrecognised canonical name is skipped silently, so a misspelt name here just
            // loses its variants.
            if (BibleData.BookByName(name) is not { } book) { return; }
            foreach (var variant in variants) { add(variant, book); }
        }

        // 1. The canonical names and every alias, plus the spoken leads of a numbered book's name.
        foreach (var book in BibleData.Books)
        {
            add(book.Name, book);
            foreach (var alias in book.Aliases) { add(alias, book); }

            // Leads apply only when the lowercased name starts with a digit and a space; "1 john"
            // also yields "first john", "1st john", "one john" and "i john".
            var folded = book.Name.ToLowerInvariant();
            (string prefix, string[] spokenLeads)[] leads =
            {
                ("1 ", ["first ", "1st ", "one ", "i "]),
                ("2 ", ["second ", "2nd ", "two ", "ii "]),
                ("3 ", ["third ", "3rd ", "three ", "iii "]),
            };
            foreach (var (prefix, spokenLeads) in leads)
            {
                if (!folded.StartsWith(prefix, StringComparison.Ordinal)) { continue; }
                var tail = folded.Substring(prefix.Length);
                foreach (var lead in spokenLeads) { add(lead + tail, book); }
            }
        }

        // 2. Spanish book names.
        foreach (var (phrase, book) in BibleData.SpanishPhrases()) { add(phrase, book); }

        // 3. English variants and mishearings.
        addVariants("Psalms", ["psalm"]);
        addVariants("Revelation", ["revelations"]);
        addVariants("Song of Solomon", ["song of songs", "canticles"]);
        addVariants("Micah", ["michael"]);
        addVariants("Acts", ["act", "ax", "axe", "x"]);
        addVariants("Mark", ["marc"]);
        addVariants("Romans", ["roman"]);
        addVariants("Hebrews", ["hebrew"]);
        addVariants("Philippians", ["philippines"]);
        addVariants("Colossians", ["collisions"]);
        addVariants("Proverbs", ["proverb"]);
        addVariants("Ecclesiastes", ["ecclesiastics"]);
        addVariants("Lamentations", ["lamentation"]);
        addVariants("Job", ["jobe", "jove"]);
        addVariants("Joel", ["joe"]);
        addVariants("Hosea", ["hoseah", "hosiah", "oseah", "oshea", "o'shea", "joseah", "josiah", "jose ah", "hose a", "ho say a", "ho sea"]);
        addVariants("Joel", ["joelle", "jo el"]);
        addVariants("Amos", ["amus", "aymos"]);
        addVariants("Obadiah", ["obadia", "abadiah", "obidiah", "oh by diah"]);
        addVariants("Jonah", ["jonas", "jona", "joana"]);
        addVariants("Micah", ["mica", "mika", "mike ah"]);
        addVariants("Nahum", ["nahoom", "naham", "nay um", "nah hum"]);
        addVariants("Habakkuk", ["habakuk", "habacuc", "habbakuk", "habakook", "have a cook"]);
        addVariants("Zephaniah", ["zephania", "sephaniah", "zephanaiah", "stephania"]);
        addVariants("Haggai", ["hagai", "haggi", "haggie", "hag eye", "hi guy"]);
        addVariants("Zechariah", ["zachariah", "zecharia", "zakaria", "zachary ah"]);
        addVariants("Malachi", ["malachy", "malakai", "malaki", "malarkey"]);
        addVariants("Nehemiah", ["nehemia", "nehimiah", "nehamiah"]);
        addVariants("Ezekiel", ["ezekial", "ezeekiel", "ezeekial"]);
        addVariants("Isaiah", ["isaia", "esaiah", "i sayah"]);
        addVariants("Jeremiah", ["jeremia", "jermiah", "jerimiah"]);
        addVariants("Deuteronomy", ["deuteronamy", "deuteronomi"]);
        addVariants("Leviticus", ["leviticas", "leveticus"]);
        addVariants("Galatians", ["galatian", "galations", "galatia"]);
        addVariants("Ephesians", ["ephesian", "ephesia", "ephessians"]);
        addVariants("Colossians", ["colossian", "colatians", "colossions"]);
        addVariants("Philippians", ["philippian", "philipians", "phillipians"]);
        addVariants("Philemon", ["filemon", "fillaman", "philemmon", "fill a mon"]);
        addVariants("Titus", ["tightus", "tite us"]);

        return map;
    }

    /// <summary>
    /// Built once at type initialisation; it reads only BibleData, so field order in this class
    /// does not matter.
    /// </summary>
    static readonly Dictionary<string, BibleBook> BookPhrases = BuildBookPhrases();

    /// <summary>Every book-name phrase the parser recognises, lowercased, each mapped to its book. Exposed so a host can
    /// check its own book-name patterns against this single vocabulary.</summary>
    public static IReadOnlyDictionary<string, BibleBook> KnownBookPhrases => BookPhrases;

    /// <summary>
    /// HasExplicitVerse tells a spoken verse apart from Verse being filled in by default.
    /// </summary>
    public sealed record Parsed(BibleBook Book, int Chapter, int Verse, bool HasExplicitVerse);

    /// <summary>
    /// Tokens are folded before alias lookup, so TokenAliases keys must already be in folded form.
    /// </summary>
    static List<string> Normalized(IEnumerable<string> tokens) =>
        tokens.Select(t => BibleData.Fold(t)).Select(t => TokenAliases.TryGetValue(t, out var canon) ? canon : t).ToList();

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "-3" and "1,000" fail, as does a
    /// value that overflows int.
    /// </summary>
    static bool TryInt(string t, out int v) => int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out v);
    static bool AllDigits(string s) => s.Length > 0 && s.All(char.IsNumber);

    /// <summary>Parses "fifteenth" or "twenty third" into 15 or 23 — a spoken verse ordinal rather than a digit run.</summary>
    static int? ParseOrdinal(List<string> tokens, ref int i)
    {
        if (i >= tokens.Count) { return null; }
        var t = tokens[i];
        // Whole-word ordinals are tried before the compound form; "twenty third" is 20 + 3 = 23.
        // Ordinal tens stop at fiftieth.
        if (OrdinalTeens.TryGetValue(t, out var teen)) { i++; return teen; }
        if (OrdinalTens.TryGetValue(t, out var tenth)) { i++; return tenth; }
        if (OrdinalOnes.TryGetValue(t, out var one)) { i++; return one; }
        // A bare "twenty" with no ordinal after it returns null and leaves i unchanged.
        if (Tens.TryGetValue(t, out var ten) && i + 1 < tokens.Count &&
            OrdinalOnes.TryGetValue(tokens[i + 1], out var rest)) { i += 2; return ten + rest; }
        return null;
    }

    /// <summary>Parses a spoken number: "16", "sixteen", "twenty one", "one hundred nine". Returns the value and advances.
    /// Number homophones ("to", "for") count only when <paramref name="allowHomophones"/> is set.</summary>
    static int? ParseNumber(List<string> tokens, ref int i, bool allowHomophones = false)
    {
        if (i >= tokens.Count) { return null; }
        var t = tokens[i];
        // Digit runs are tried first, so homophones and words only apply to non-numeric tokens.
        if (TryInt(t, out var digits)) { i++; return digits; }
        if (allowHomophones && NumberHomophones.TryGetValue(t, out var homophone)) { i++; return homophone; }
        if (Ones.TryGetValue(t, out var one))
        {
            i++;
            // "one hundred nine" → 109, "two hundred fifty three" → 253, "one hundred twelve" →
            // 112. Any other word after "hundred" is left unconsumed.
            if (i < tokens.Count && tokens[i] == "hundred")
            {
                i++;
                var v = one * 100;
                if (i < tokens.Count && Tens.TryGetValue(tokens[i], out var t2)) { i++; v += t2; if (i < tokens.Count && Ones.TryGetValue(tokens[i], out var o)) { i++; v += o; } }
                else if (i < tokens.Count && Teens.TryGetValue(tokens[i], out var tn)) { i++; v += tn; }
                else if (i < tokens.Count && Ones.TryGetValue(tokens[i], out var ones)) { i++; v += ones; }
                return v;
            }
            return one;
        }
        if (Teens.TryGetValue(t, out var teen)) { i++; return teen; }
        // "twenty one" → 21; "twenty" alone → 20.
        if (Tens.TryGetValue(t, out var ten)) { i++; var v = ten; if (i < tokens.Count && Ones.TryGetValue(tokens[i], out var o)) { i++; v += o; } return v; }
        // A bare "hundred" counts as 100.
        if (t == "hundred") { i++; return 100; }
        return null;
    }

    /// <summary>Tries to match a known book-name phrase at position <paramref name="i"/> — longest phrase first,
    /// up to four tokens.</summary>
    static (BibleBook Book, int Consumed)? MatchBook(List<string> tokens, int i)
    {
        // Longest first, so "song of solomon" wins over any shorter phrase. Math.Min stops the
        // window at the end of the list, and a start past the end runs no iterations.
        for (var length = Math.Min(4, tokens.Count - i); length >= 1; length--)
        {
            var phrase = string.Join(' ', tokens.Skip(i).Take(length));
            // Consumed is the index just past the match (i + length), not the number of tokens
            // matched.
            if (BookPhrases.TryGetValue(phrase, out var book)) { return (book, i + length); }
        }
        return null;
    }

    /// <summary>Transcript words as the parser reads them: folded, edge punctuation dropped, and a
    /// written "3:16" split into its two numbers.</summary>
    static List<string> Words(IEnumerable<string> rawTokens)
    {
        var words = new List<string>();
        foreach (var token in Normalized(rawTokens))
        {
            foreach (var part in token.Split(':', StringSplitOptions.RemoveEmptyEntries))
            {
                var word = part.Trim('.', ',', ';', '!', '?', '"', '\'', '(', ')', '\u201C', '\u201D');
                if (word.Length > 0) { words.Add(word); }
            }
        }
        return words;
    }

    /// <summary>The most recent spoken reference in a window of transcript tokens: a book name followed by a
    /// chapter ("john three", "psalm 23", "john chapter 3") and, when one follows, a verse ("john three
    /// sixteen", "john 3 verse 16", "John 3:16"). For a one-chapter book a single number is the verse
    /// ("jude 3"). Numbers outside the book are not a reference. Null when the window names none.</summary>
    public Parsed? ParseLatest(IEnumerable<string> rawTokens)
    {
        var tokens = Words(rawTokens);
        Parsed? latest = null;
        for (var i = 0; i < tokens.Count; i++)
        {
            if (MatchBook(tokens, i) is not { } match) { continue; }
            var book = match.Book;
            var j = match.Consumed;
            if (j < tokens.Count && tokens[j] is "chapter" or "chapters" or "capitulo") { j++; }
            if (ParseNumber(tokens, ref j) is not { } first) { continue; }
            if (book.ChapterCount == 1 && first > 1)
            {
                // "Jude 3": a one-chapter book is cited by verse alone.
                if (first <= book.VerseCount(1)) { latest = new Parsed(book, 1, first, true); i = j - 1; }
                continue;
            }
            if (first < 1 || first > book.ChapterCount) { continue; }
            var parsed = new Parsed(book, first, 1, false);
            var k = j;
            var skipped = 0;
            while (k < tokens.Count && skipped < 2 && tokens[k] is "verse" or "verses" or "v" or "colon" or "and" or "versiculo")
            { k++; skipped++; }
            if (ParseNumber(tokens, ref k, allowHomophones: skipped > 0) is { } verse && verse >= 1 && verse <= book.VerseCount(first))
            {
                parsed = new Parsed(book, first, verse, true);
                j = k;
            }
            latest = parsed;
            i = j - 1;
        }
        return latest;
    }

    /// <summary>The last "verse {n}" / "verse number {n}" / "{ordinal} verse" cue in a batch of raw transcript tokens,
    /// scanning from <paramref name="start"/>; null when there is none.</summary>
    public int? LastStandaloneVerseCue(IEnumerable<string> rawTokens, int start = 0)
    {
        var tokens = Normalized(rawTokens);
        int? verse = null;
        // Start is clamped to zero, so a negative start scans the whole batch.
        for (var i = Math.Max(0, start); i < tokens.Count; i++)
        {
            if (tokens[i] is "verse" or "verses")
            {
                var j = i + 1; var idle = 0;
                // Up to two "number" or "the" words may sit between the cue and the number: "verse
                // number 5", "verse the 5".
                while (j < tokens.Count && idle < 2 && tokens[j] is "number" or "the") { j++; idle++; }
                var numberIndex = j;
                // Homophones are allowed here, so "verse to" reads as 2. Resuming at numberIndex
                // means the next cue is searched after the number, and later cues overwrite
                // earlier ones.
                if (ParseNumber(tokens, ref numberIndex, allowHomophones: true) is { } accepted) { verse = accepted; i = numberIndex - 1; continue; }
            }
            var cursor = tokens[i] == "the" ? i + 1 : i;
            // "fifth verse" and "the fifth verse" both count; the ordinal has to be followed
            // directly by "verse".
            if (ParseOrdinal(tokens, ref cursor) is { } spoken && cursor < tokens.Count && tokens[cursor] is "verse" or "verses")
            { verse = spoken; i = cursor; continue; }
        }
        return verse;
    }

    /// <summary>Reads a spoken verse request: "skip to verse n", "jump to 14", "drop down to verse 20",
    /// "down to verse eleven". Returns the last requested verse, or null when there is none.</summary>
    public int? ParseSkipTarget(IReadOnlyList<string> tokens)
    {
        int? target = null;
        for (var start = 0; start < tokens.Count; start++)
        {
            // A bare "down" is a trigger only when "to" follows it; the "to" is then skipped as
            // filler.
            if (tokens[start] is not ("skip" or "jump" or "drop")
                && !(tokens[start] == "down" && start + 1 < tokens.Count && tokens[start + 1] == "to")) { continue; }
            var index = start + 1; var burn = 0;
            // ParseNumber takes a List, so other list types are copied; a List is used as it is.
            var speech = tokens as List<string> ?? tokens.ToList();
            // Up to five filler words may come before the number. Any other word ends the request,
            // and "to" is read as filler, never as 2.
            while (index < tokens.Count && burn < 5)
            {
                var word = tokens[index];
                if (word is "verse" or "to" or "down" or "the" or "ahead" or "and") { index++; burn++; continue; }
                var after = index;
                if (ParseNumber(speech, ref after) is not { } number) { break; }
                // Scanning resumes after the number, so the last request in the text wins.
                target = number; start = after - 1; break;
            }
        }
        return target;
    }
}
