using System.Text.RegularExpressions;

namespace PelvaLia.Core.Captions;

/// Live captions' profanity mask, applied to caption text at display.
///
/// The pattern is word-bounded so that ordinary words merely containing the letters
/// of a listed term are not masked; common inflections are covered as part of the match.
public static partial class ProfanityFilter
{
    [GeneratedRegex(
        @"\b(?:fuck|motherfuck|shit|bullshit|dipshit|bitch|cunt|asshole|dumbass|jackass|goddamn|goddammit|cocksucker|dickhead|douchebag|twat|wanker)(?:er|ers|in|ing|ed|es|s|y)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    /// Masks every whole-word hit (first letter kept, the rest starred), covering the inflections as one masked run.
    public static string Mask(string text) => Pattern().Replace(text, match =>
    {
        // Every alternative has at least three letters, so at least two stars follow the first
        // letter. "Fucking" becomes "F******", and the first letter keeps its case.
        var first = match.Value[0];
        return first + new string('*', match.Value.Length - 1);
    });
}
