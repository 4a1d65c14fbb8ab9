using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelvaLia.Core.Recording;

/// <summary>What a recording could be called, from its transcript.</summary>
public static class RecordingNameSuggestion
{
  /// <summary>
  /// The openings of a worship service's own first words: the words a person is least likely to speak as a
  /// song or a message.
  /// </summary>
  public static readonly string[] GreetingPrefixes =
  [
    "good morning",
    "good evening",
    "good afternoon",
    "welcome back",
    "welcome everyone",
    "welcome everybody",
    "hello and welcome",
    "let us pray",
    "please stand",
    "please be seated",
  ];

  /// <summary>
  /// Whether a line is one of those greetings, so a name is not suggested out of a welcome but out of what
  /// followed it.
  /// </summary>
  public static bool IsGreeting(string text) =>
    GreetingPrefixes.Any(p => text.ToLowerInvariant().StartsWith(p, StringComparison.Ordinal));

  /// <summary>
  /// The line a recording is named for: the first row, in the given order, whose trimmed text has at least
  /// <paramref name="minimumWords"/> words and is not a greeting.
  /// </summary>
  public static string? Subject(IEnumerable<TranscriptRow> rows, int minimumWords = 3) =>
    rows
      .Select(row => row.Text.Trim())
      .FirstOrDefault(text =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= minimumWords && !IsGreeting(text));

  /// <summary>
  /// The file stems to offer, from the subject's opening words and the date, each made unique against the
  /// names already in use.
  /// </summary>
  public static IReadOnlyList<string> Candidates(
    IReadOnlyList<TranscriptRow> rows,
    DateTime localDate,
    ISet<string>? existing = null,
    int wordLimit = 8,
    string? fileExtension = null)
  {
    // With no names supplied, uniqueness is checked against an empty set.
    existing ??= new HashSet<string>();
    // When no row has three words and is free of a greeting, there is no subject and the date and
    // the "Service" fallback carry the name. A found subject is never empty, so it never becomes
    // "Untitled".
    var subject = Subject(rows) is { } text ? RecordingChapters.Title(text, wordLimit) : null;
    // The invariant culture keeps the digits and dashes of the date the same whatever the
    // machine's culture is.
    var day = localDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    return ExportFilename.Candidates(subject, day, null, "Service")
      .Select(candidate => ExportFilename.SafeUniqueName(candidate, fileExtension, existing, "Service", 200))
      .ToList();
  }
}
