using System.Text;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// Matches spoken words exactly or by a coarse sound key, so that mishearings of long words still
/// match.
/// </summary>
public static class SpokenWordMatch
{
    /// <summary>Words at or beyond this length may match by sound; shorter words match exactly only.</summary>
    public const int PhoneticMinimumLength = 7;

    /// <summary>Soundalike class per Latin letter — b/f/p/v, c/g/j/k/q/s/x/z, d/t, l, m/n, r. Vowels, h, w and all other
    /// characters have no class.</summary>
    static char? Group(char c) => c switch
    {
        'b' or 'f' or 'p' or 'v' => '1',
        'c' or 'g' or 'j' or 'k' or 'q' or 's' or 'x' or 'z' => '2',
        'd' or 't' => '3',
        'l' => '4',
        'm' or 'n' => '5',
        'r' => '6',
        _ => null,
    };

    /// <summary>The first letter followed by the sound classes of the remaining letters, with consecutive letters of the same
    /// class collapsed to one. A letter without a class is left out and breaks the run.</summary>
    public static string PhoneticKey(string word)
    {
        var key = new StringBuilder();
        char? previous = null;
        for (var i = 0; i < word.Length; i++)
        {
            var c = word[i];
            // The first letter is kept as written, not as its class, so keys match only for input
            // that is already lowercased. Its class still seeds the run, so a second letter of the
            // same class adds nothing.
            if (i == 0) { key.Append(c); previous = Group(c); continue; }
            var sound = Group(c);
            if (sound is not null)
            {
                // A vowel between two letters of one class resets the run, so "tt" gives one 3 and
                // "tat" gives two.
                if (sound != previous) { key.Append(sound); }
                previous = sound;
            }
            else { previous = null; }
        }
        // "colossians" and "collisions" both give "c4252", so they match. An empty word gives an
        // empty key.
        return key.ToString();
    }

    /// <summary>Two spoken words name the same thing: exact, or, when both have at least seven letters, equal phonetic keys.</summary>
    public static bool Matches(string a, string b)
    {
        // An exact match is checked first, so short words still match themselves.
        if (a == b) { return true; }
        // Both words must reach the minimum length; one short word is enough to rule out a
        // phonetic match.
        if (a.Length < PhoneticMinimumLength || b.Length < PhoneticMinimumLength) { return false; }
        return PhoneticKey(a) == PhoneticKey(b);
    }
}
