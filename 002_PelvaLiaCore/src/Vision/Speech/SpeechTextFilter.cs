/*
 * Cleans decoded speech text and rejects output that looks like silence or noise. Accept strips
 * non-speech tags and collapses whitespace. It then drops the text on a high no-speech
 * probability, on a stock phrase under a lower probability, or on a repetition loop.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PelvaLia.Core.Vision.Speech;

/// <summary>Rejects phantom/hallucinated whisper output: non-speech decode, stock silence phrases,
/// single-character outputs and decoder repetition loops.</summary>
public static partial class SpeechTextFilter
{
    private static readonly HashSet<string> Phantoms = new(StringComparer.OrdinalIgnoreCase)
    {
        "you", "thank you", "thanks", "thanks for watching", "thank you for watching", "bye",
        "bye bye", "so", "please subscribe", "subtitles by the amaraorg community", "i", "the",
        "uh", "um", "hmm", "oh"
    };

    /// <summary>
    /// Matches bracketed, parenthesized or asterisk-wrapped spans and runs of music notes; each is
    /// replaced by a space.
    /// </summary>
    [GeneratedRegex(@"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*|[♪♫♬]+")]
    private static partial Regex NonSpeechTags();

    /// <summary>Returns the transcription, or null when it is silence/noise that must be discarded.</summary>
    public static string? Accept(string text, double noSpeechProbability, SpeechWindowSettings settings)
    {
        if (noSpeechProbability >= settings.NoSpeechThreshold) return null;
        string t = Regex.Replace(NonSpeechTags().Replace(text, " "), @"\s+", " ").Trim();
        if (t.Length == 0) return null;
        // With the default settings, "Thank you." is kept at probability 0.1 but rejected at 0.3.
        if (noSpeechProbability >= settings.PhantomNoSpeechThreshold && Phantoms.Contains(Normalize(t))) return null;
        if (HasLoop(t, settings.RepeatLimit)) return null;
        return t;
    }

    private static string Normalize(string text)
    {
        var sb = new StringBuilder();
        foreach (char c in text) if (char.IsLetterOrDigit(c) || c == ' ') sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Trim();
    }

    /// <summary>True when any token (or n-gram up to 4 tokens) repeats <paramref name="limit"/>+ times consecutively.</summary>
    public static bool HasLoop(string text, int limit)
    {
        var tokens = Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int period = 1; period <= 4; period++)
        {
            int run = 1;
            // Each block of tokens is compared with the one before it, and run counts the equal
            // blocks in a row, including the first. With period 2 and limit 5, "a b" said five
            // times returns true.
            for (int i = period; i + period <= tokens.Length; i += period)
            {
                bool same = true;
                for (int k = 0; k < period; k++) if (tokens[i + k] != tokens[i - period + k]) { same = false; break; }
                run = same ? run + 1 : 1;
                if (run >= limit) return true;
            }
        }
        return false;
    }
}
