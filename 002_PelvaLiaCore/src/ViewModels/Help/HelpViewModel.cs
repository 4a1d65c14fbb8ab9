using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Help;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Help;

/// <summary>The Help window's model – search, navigation, and targeted links.</summary>
public sealed class HelpViewModel
{
    /// <summary>
    /// Never null: the Query setter coerces null to empty, so the Trim and Split calls below can
    /// rely on it.
    /// </summary>
    private string _query = "";

    public HelpViewModel(string? initialTopic = null)
    {
        // An empty query yields the full table of contents, and Selected falls back to Getting
        // Started whenever Find returns null for the initial topic.
        Results = HelpSearchIndex.Results("");
        Selected = HelpLibrary.Find(initialTopic) ?? HelpLibrary.GettingStarted;
    }

    /// <summary>"help.&lt;topic&gt;" surface ids open that topic;
    /// "help" / "help.default" leave the caller's topic alone.</summary>
    public static string? TopicFromSurfaceId(string id)
        => id.StartsWith("help.", System.StringComparison.Ordinal)
           && id[5..] is { Length: > 0 } topic and not "default" ? topic : null;

    /// <summary>The content list. Starts as the full table of contents; a query
    /// replaces it with ranked matches.</summary>
    public IReadOnlyList<HelpSearchResult> Results { get; private set; }

    /// <summary>The open topic. Kept consistent with <see cref="Results"/>: it
    /// always appears there (the best match while searching), so the sidebar
    /// and content list never diverge.</summary>
    public HelpTopic? Selected { get; set; }

    /// <summary>The search text – this is what the view's field binds to.</summary>
    public string Query
    {
        get => _query;
        set
        {
            _query = value ?? "";
            Results = HelpSearchIndex.Results(_query);
            // Keep the open topic if the new results still contain it, so refining a search does
            // not jump away from what is being read.
            if (Selected is { } current && Results.Any(r => r.Topic == current)) return;
            // Otherwise take the first result. With no results, Selected becomes null.
            Selected = Results.FirstOrDefault()?.Topic;
        }
    }
    /// <summary>
    /// A whitespace-only query such as "  " counts as not searching, so it never shows the
    /// no-results message.
    /// </summary>
    public bool IsSearching => _query.Trim().Length > 0;
    public bool ShowsNoResults => IsSearching && Results.Count == 0;

    // View actions — UI-free so the behaviour is testable.

    /// <summary>Confirm the first visible result (what Return does in the search
    /// field). No visible results, nothing happens.</summary>
    public void Submit()
    {
        if (Results.FirstOrDefault() is { } first) Selected = first.Topic;
    }

    /// <summary>Navigate by name — in-help links. Clears any search so the
    /// target is visible; an unknown name leaves the current topic untouched.</summary>
    public bool Navigate(string name)
    {
        if (HelpLibrary.Find(name) is not { } topic) return false;
        // The query must be cleared first, because its setter may reassign Selected. Setting the
        // topic afterwards keeps it from being overwritten.
        Query = "";
        Selected = topic;
        return true;
    }

    /// <summary>The content section a search selection scrolls to — the topic's
    /// best-match heading, when it has one (null otherwise).</summary>
    public int? ScrollSection
        => Selected is { } topic
            ? Results.FirstOrDefault(r => r.Topic == topic)?.BestSectionIndex
            : null;

    public string ResultsHeader => L10n.Get("%lld topics", Results.Count);

    public static string MatchesText(HelpSearchResult r)
        => L10n.Get("%lld matches", r.MatchingSectionCount);

    /// <summary>A result row's secondary line: the matching section when there is
    /// one, else the matching sentence.</summary>
    public static string Subtitle(HelpSearchResult r)
        => r.BestSectionHeading ?? r.Snippet;

    public string NoResultsText => L10n.Get("No help topics match “%@”.", _query.Trim());
    public static string NoResultsHint => L10n.Get(
        "Try a shorter phrase, or a single word such as “camera”, “record” or “scripture”.");

    /// <summary>Words from the query, for highlighting hits in the content.</summary>
    public IReadOnlyList<string> HighlightTokens
        => _query.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);

    public static readonly IReadOnlyList<(string icon, string topic)> QuickLinks =
    [
        ("star.fill",     "Getting Started"),
        ("keyboard.fill", "Keyboard Shortcuts"),
        ("wrench.fill",   "Troubleshooting"),
    ];
}
