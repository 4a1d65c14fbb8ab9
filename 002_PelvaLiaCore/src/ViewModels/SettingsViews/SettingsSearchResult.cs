using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// Represents the result of performing a search operation applied to settings data,
/// including the matched settings entries and any suggested spelling corrections for the query.
/// </summary>
/// <param name="Entries">A read-only list of settings entries that match the search query. Each entry represents a configuration item relevant to the
/// search.</param>
/// <param name="Corrections">A read-only list of spelling corrections suggested for the search query. Each correction is represented as a tuple
/// containing the original word and its recommended replacement. May be empty if no corrections are available.</param>
public sealed record SettingsSearchResult(IReadOnlyList<SettingsSearchEntry> Entries, IReadOnlyList<(string Original, string Corrected)> Corrections)
{
    /// <summary>
    /// Gets a notice indicating which corrected spellings are being displayed, if any.
    /// </summary>
    public string? SpellingNotice => Corrections.Count > 0
        ? Localization.L10n.Get("Showing results for %@", string.Join(", ", Corrections.Select(c => c.Corrected)))
        : null;
}
