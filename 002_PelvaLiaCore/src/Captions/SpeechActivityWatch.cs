using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelvaLia.Core.Captions;

/// The presenter watch — pure detection over timing and text:
/// dead air during a live program, and stumbles in committed lines.
public static class SpeechActivityWatch
{
    /// Elapsed quiet, or null when no speech has started.
    public static double? SilenceDuration(DateTimeOffset? lastSpeechAt, DateTimeOffset now) =>
        lastSpeechAt is { } last ? Math.Max(0, (now - last).TotalSeconds) : null;
    /// <summary>
    /// A threshold of zero or less disables the check. With no speech yet there is never dead air,
    /// and a future lastSpeechAt counts as a zero gap.
    /// </summary>
    public static bool IsDeadAir(DateTimeOffset? lastSpeechAt, DateTimeOffset now, double threshold, bool isLive) =>
        isLive && threshold > 0 && SilenceDuration(lastSpeechAt, now) is { } gap && gap >= threshold;

    /// One stumble found in a committed line, with the evidence.
    public sealed record Stumble(StumbleKind Kind, string Word, int Count, string Text);

    public enum StumbleKind { RepeatedWord, FillerRun }

    /// Fillers, matched as whole words:
    public static readonly IReadOnlySet<string> Fillers = new HashSet<string> { "um", "uh", "er", "erm", "ah", "like", "you know" };

    /// Repeats of these are legitimate English, never a stumble
    public static readonly IReadOnlySet<string> LegitimateDoubles = new HashSet<string> { "had", "that", "is", "do", "very", "no" };

    public static List<Stumble> Stumbles(string line, int minimumFillerRun = 2)
    {
        // Punctuation and case aside; apostrophes kept so contractions stay whole.
        var words = new List<string>();
        var current = new System.Text.StringBuilder();
        // Any other character splits words, so "well-known" becomes two words, "don't" stays one,
        // and digits are dropped.
        foreach (var ch in line.ToLowerInvariant())
        {
            if (char.IsLetter(ch) || ch == '\'') current.Append(ch);
            else if (current.Length > 0) { words.Add(current.ToString()); current.Clear(); }
        }
        if (current.Length > 0) words.Add(current.ToString());

        var found = new List<Stumble>();
        // A single-word line returns nothing, even when minimumFillerRun is 1.
        if (words.Count <= 1) return found;

        int fillerStart = 0, fillerCount = 0;
        for (int i = 0; i < words.Count; i++)
        {
            var word = words[i];
            // Each adjacent equal pair is reported on its own, so "the the the" gives two
            // stumbles. A doubled filler such as "um um" is also part of a filler run.
            if (i > 0 && word == words[i - 1] && !LegitimateDoubles.Contains(word))
                found.Add(new Stumble(StumbleKind.RepeatedWord, word, 2, $"{word} {word}"));
            if (Fillers.Contains(word))
            {
                if (fillerCount == 0) fillerStart = i;
                fillerCount++;
            }
            else
            {
                // The first non-filler closes the run, and the Take covers exactly the run's
                // words.
                if (fillerCount >= minimumFillerRun)
                    found.Add(new Stumble(StumbleKind.FillerRun, "", fillerCount, string.Join(' ', words.Skip(fillerStart).Take(i - fillerStart))));
                fillerCount = 0;
            }
        }
        // A run that reaches the end of the line is closed here.
        if (fillerCount >= minimumFillerRun)
            found.Add(new Stumble(StumbleKind.FillerRun, "", fillerCount, string.Join(' ', words.Skip(fillerStart))));
        return found;
    }

    /// Banner copy
    public static string? Warning(double? deadAirForSeconds)
    {
        if (deadAirForSeconds is not { } quiet || quiet <= 0) return null;
        // Rounding comes before the minute split. 59.5s becomes 60 and shows as 1 min, and 119s
        // also shows as 1 min because the minutes truncate.
        int seconds = (int)Math.Round(quiet, MidpointRounding.AwayFromZero);
        return seconds >= 60
            ? string.Create(CultureInfo.InvariantCulture, $"No one has spoken for {seconds / 60} min. The program is still live.")
            : string.Create(CultureInfo.InvariantCulture, $"No one has spoken for {seconds}s. The program is still live.");
    }
}
