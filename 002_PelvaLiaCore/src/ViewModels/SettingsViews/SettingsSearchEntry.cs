using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// One setting's place in the searchable index — the panes describe themselves,
/// so a setting added to a pane is found by typing its name with no second
/// list to keep in step.
/// </summary>
public sealed record SettingsSearchEntry(
    string PaneId,
    string Label,
    string Group,
    IReadOnlyList<string> Keywords,
    string Blurb,
    bool IsRow = false)
{
    /// <summary>Stable per label within its pane, which any one pane's labels are by construction.</summary>
    public string Id => $"{PaneId}::{Group}::{Label}";

    /// <summary>
    /// Where it is, in the reading order the panes use elsewhere — for the
    /// window's search line, so a setting is reported with its section rather
    /// than alone.
    /// </summary>
    public string Location
    {
        get
        {
            // An entry whose PaneId matches no pane falls back to the raw id.
            var pane = SettingsPanes.All.FirstOrDefault(p => p.Id == PaneId);
            // Title, not Id — the Id is a stable key, not the rendered name.
            var name = pane is null ? PaneId : L10n.Get(pane.Title);
            // An empty group gives the pane's name alone. Otherwise both parts are joined, as in
            // "General › Appearance".
            return Group.Length == 0 ? name : $"{name} › {L10n.Get(Group)}";
        }
    }

    /// <summary>
    /// The setting itself, for the line that names the best match, rather than
    /// its section, whose neighbours may all plausibly match too.
    /// </summary>
    public string Target => L10n.Get(Label);

    // — Search matching —

    /// <summary>Everything a search is matched against. Group is in neither Blurb
    /// nor Keywords, but a volunteer searching "location" should find the section.</summary>
    internal IEnumerable<string> Words =>
        new[] { L10n.Get(Label), Label, L10n.Get(Blurb), Blurb, Location, Group }
            .Concat(Keywords).Where(s => s.Length > 0);

    /// <summary>The entry's section, as the search line shows it.</summary>
    internal string Section => Location;

    /// <summary>
    /// A case-insensitive substring test, so "port" matches both "Port" and "Support".
    /// </summary>
    internal bool MatchesLiteral(string term) =>
        Words.Any(w => w.Contains(term, StringComparison.OrdinalIgnoreCase));
}
