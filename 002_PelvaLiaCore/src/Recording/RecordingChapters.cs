using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Derives chapters from the spacing of transcript line starts when a recording carries none.
/// </summary>
public static class RecordingChapters
{
  /// <summary>The median of the positive values, or null when there are none.</summary>
  public static double? Median(IEnumerable<double> values)
  {
    var sorted = values.Where(v => v > 0).OrderBy(v => v).ToList();
    // With an even count this takes the upper middle value instead of averaging, so [1,2,3,4]
    // gives 3.
    return sorted.Count == 0 ? null : sorted[sorted.Count / 2];
  }

  /// <summary>
  /// The lower gap at which a pause is believed to be a new item: the median gap times
  /// <paramref name="multiplier"/>, once there are at least three positive gaps to take a median of.
  /// </summary>
  public static double? BreakThreshold(IReadOnlyList<double> gaps, double multiplier = 4)
  {
    // Only positive gaps count, so lines that share a start, or go back in time, do not make up
    // the three.
    if (gaps.Count(g => g > 0) < 3)
    {
      return null;
    }

    var typical = Median(gaps);
    return typical is { } t ? t * multiplier : null;
  }

  /// <summary>
  /// Chapters for a recording that has none of its own: one at the start, and one wherever the gap between
  /// two lines' starts reaches the break threshold. A programme whose speech runs straight through gets one
  /// chapter.
  /// </summary>
  public static IReadOnlyList<ServiceChapter> Chapters(
    IReadOnlyList<TranscriptRow> rows, double multiplier = 4, int titleWordLimit = 8)
  {
    if (rows.Count == 0)
    {
      return Array.Empty<ServiceChapter>();
    }

    // Gives one gap per consecutive pair, so n rows give n - 1 gaps.
    var gaps = rows.Zip(rows.Skip(1), (a, b) => b.Start - a.Start).ToList();
    // The first chapter opens at 0, not at the first line's own start.
    var chapters = new List<ServiceChapter> { new(0, Title(rows[0].Text, titleWordLimit)) };
    if (BreakThreshold(gaps, multiplier) is not { } threshold)
    {
      return chapters;
    }

    for (var i = 0; i < gaps.Count; i++)
    {
      // A gap equal to the threshold still breaks. Gaps 2, 2, 2, 10 give median 2 and threshold 8,
      // so only the 10 opens a chapter.
      if (gaps[i] >= threshold)
      {
        chapters.Add(new ServiceChapter(rows[i + 1].Start, Title(rows[i + 1].Text, titleWordLimit)));
      }
    }

    return chapters;
  }

  /// <summary>
  /// A chapter's title: the opening words of the line, so a chapter reads as what came next.
  /// </summary>
  public static string Title(string text, int wordLimit = 8)
  {
    var words = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Words split on spaces only, so tabs and newlines stay inside a word. A limit below 1 still
    // keeps one word.
    return words.Length == 0 ? "Untitled" : string.Join(" ", words.Take(Math.Max(1, wordLimit)));
  }

  /// <summary>
  /// The chapters as a description block, one per line: the stamp of its start, then its title.
  /// </summary>
  public static string DescriptionBlock(IEnumerable<ServiceChapter> chapters) =>
    string.Join("\n", chapters.Select(c => RecordingMarkerService.Stamp(Math.Floor(c.Start)) + " " + c.Title));
}
