using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

public sealed class DirectorStyleViewModel
{
    /// <summary>
    /// Current is read from the editor on each access, so this view model keeps no copy of the
    /// selection; null means no style is picked and every property below falls back.
    /// </summary>
    public DirectorStyle? Current => _editor.Style;

    public string Summary => Current is { } s
        ? DirectorStyleCatalog.Info(s).RawValue
        : L10n.Get("Pick a Director Style to start");

    /// <summary>Selected-state name for the picker chips.</summary>
    public string Name => Current is { } s
        ? DirectorStyleCatalog.Info(s).RawValue
        : L10n.Get("AutoSwitcher");

    /// <summary>Selected-state subtitle for the picker chips.</summary>
    public string Subtitle => Current is { } s
        ? L10n.Get(DirectorStyleCatalog.Info(s).Subtitle)
        : L10n.Get("Pick a Director Style to start");

    /// <summary>
    /// Localized highlights for the current style; an empty list when no style
    /// is selected.
    /// </summary>
    public IReadOnlyList<string> Highlights => Current is { } s
        ? DirectorStyleCatalog.Info(s).Highlights.Select(h => L10n.Get(h)).ToList()
        : new List<string>();

    /// <summary>
    /// Highlight grid columns: 2 when the detail pane is wide enough, otherwise 1.
    /// </summary>
    public const double TwoColumnWidth = 260;

    /// <summary>
    /// Exactly 260 already gives two columns; 259.9 gives one.
    /// </summary>
    public static int HighlightColumns(double paneWidth) => paneWidth >= TwoColumnWidth ? 2 : 1;

    /// <summary>
    /// Group-mix line for the current style; empty when no style is selected.
    /// </summary>
    public string GroupMixPreset => Current is { } s
        ? L10n.Get("Group mix preset: %@", DirectorStyleCatalog.GroupMixPreview(s))
        : "";

    /// <summary>Accent for the header pill and the selected preset: (r, g, b).</summary>
    public (double R, double G, double B) Accent => Current is { } s
        ? (DirectorStyleCatalog.Info(s).AccentR, DirectorStyleCatalog.Info(s).AccentG, DirectorStyleCatalog.Info(s).AccentB)
        : (0.0, 0.55, 0.67);

    /// <summary>
    /// Picker categories in display order with localized headers; each chip
    /// carries its style, display name, subtitle, and selected-state.
    /// </summary>
    public IReadOnlyList<StyleCategoryGroup> Categories()
    {
        var groups = new List<StyleCategoryGroup>();
        // This array fixes the display order, Talks then Concerts; a category not listed here is
        // never shown.
        foreach (var cat in new[] { DirectorStyleCategory.Talks, DirectorStyleCategory.Concerts })
        {
            // Chips keep catalog order within a category. Only Anchor's subtitle is prefixed with
            // its display name, as "Name — Subtitle". No chip is selected while Current is null.
            var chips = DirectorStyleCatalog.All
                .Where(i => i.Category == cat)
                .Select(i => new StyleChip(
                    i.Style,
                    L10n.Get(i.DisplayName),
                    i.Style == DirectorStyle.Anchor ? i.DisplayName + " — " + i.Subtitle : i.Subtitle,
                    i.Style == Current))
                .ToList();
            // Invariant upper-casing keeps headers independent of the current culture.
            groups.Add(new StyleCategoryGroup(L10n.Get(DirectorStyleCatalog.CategoryLabel(cat)).ToUpperInvariant(), chips));
        }
        return groups;
    }

    public void Apply(DirectorStyle style) => _editor.ApplyStyle(style);

    private readonly AutoSwitcherSettingsEditor _editor;

    public DirectorStyleViewModel(AutoSwitcherSettingsEditor editor)
    {
        _editor = editor;
    }
}
