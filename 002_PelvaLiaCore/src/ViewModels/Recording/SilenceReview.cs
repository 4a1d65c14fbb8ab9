// Pure logic behind the silence review, with no knowledge of any UI so a test
// can drive the presentation directly.

using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;

namespace PelvaLia.Core.ViewModels.Recording
{
    /// <summary>
    /// Quiet stretches are safe cuts and every other stretch is a bookmark, so each stretch lands
    /// in exactly one list.
    /// </summary>
    public static class SilenceReview
    {
        /// Only the quiet stretches of the report are a safe default cut. The
        /// rest are shown as bookmarks for context.
        public static IReadOnlyList<RecordingSilence.Stretch> Safe(SilenceReport r)
            => r.Stretches.Where(s => s.Confidence == RecordingSilence.Confidence.Quiet).ToList();

        public static IReadOnlyList<RecordingSilence.Stretch> Bookmarks(SilenceReport r)
            => r.Stretches.Where(s => s.Confidence != RecordingSilence.Confidence.Quiet).ToList();

        public static string Range(RecordingSilence.Stretch s) => $"{Clock(s.Start)} – {Clock(s.End)}";

        public static string Clock(double seconds)
        {
            // Truncates rather than rounds, so 125.9 shows as "2:05". Minutes never roll into
            // hours: 3725 shows as "62:05".
            var whole = (int)seconds;
            return $"{whole / 60}:{whole % 60:00}";
        }

        public static string Duration(double seconds)
        {
            // Rounds first, so 59.6 becomes "1m 0s", not "59s".
            var whole = (int)Math.Round(seconds);
            return whole < 60 ? $"{whole}s" : $"{whole / 60}m {whole % 60}s";
        }

        /// <summary>
        /// Without a quiet stretch, only the name is shown.
        /// </summary>
        public static string Subtitle(SilenceReport r, string name)
            => Safe(r).Count > 0
                ? L10n.Get("%@ could be cut from %@",
                    Duration(RecordingSilence.TimeSaved(r.Stretches, RecordingSilence.Confidence.Quiet)), name)
                : name;
    }
}
