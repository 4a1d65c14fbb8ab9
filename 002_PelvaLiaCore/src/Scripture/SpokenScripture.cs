using System.Text;
using System.Text.Unicode;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// Tokenizers for speech-engine transcripts and written scripture references.
/// </summary>
public static class SpokenScripture
{
    /// <summary>Speech-time words — lowercased letter runs; apostrophes are dropped without splitting, so "don't" stays one word.</summary>
    public static List<string> Words(string text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        foreach (var character in text.ToLowerInvariant())
        {
            // Digits are not letters, so Words drops them entirely: "verse 16" gives only "verse".
            if (char.IsLetter(character)) { current.Append(character); continue; }
            // Both the straight and the curly apostrophe are dropped without ending the word.
            if (character is '\'' or '\u2019') { continue; }
            if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
        }
        // The final run has no separator after it, so it is flushed here.
        if (current.Length > 0) { tokens.Add(current.ToString()); }
        return tokens;
    }

    /// <summary>Tokens of a written reference: lowercased letter runs and digit runs, split where one turns into the other
    /// ("1john3" → "1", "john", "3"); apostrophes are dropped and any other character separates tokens.</summary>
    public static List<string> RefTokens(string text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var currentIsNumber = false;
        var scriptureRef = text.ToLowerInvariant();
        for (var index = 0; index < scriptureRef.Length; index++)
        {
            var character = scriptureRef[index];
            if (char.IsLetter(character))
            {
                // Switching from digits to letters closes the digit run, which gives "1john" →
                // "1", "john".
                if (currentIsNumber && current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
                currentIsNumber = false;
                current.Append(character);
            }
            else if (char.IsNumber(character))
            {
                if (!currentIsNumber && current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
                currentIsNumber = true;
                current.Append(character);
            }
            else
            {
                // Dropping apostrophes joins what surrounds them, so "john's" becomes "johns".
                if (character is '\'' or '\u2019') { continue; }
                if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
            }
        }
        if (current.Length > 0) { tokens.Add(current.ToString()); }
        return tokens;
    }
}
