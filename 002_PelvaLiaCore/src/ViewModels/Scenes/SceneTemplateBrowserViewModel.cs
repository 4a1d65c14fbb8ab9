/*
 * Backs the template gallery. The constructor restores the theme category, audience and look from
 * preferences, and the generated change hooks write each one back whenever it changes. Theme tiles
 * and audience template tiles are rebuilt from TemplateCatalog on every read, and template tiles
 * are marked locked using the injected module check. AddAsync passes a clicked tile and any chosen
 * look to the installer, and IsAdding makes it refuse a second add while one is still being
 * awaited.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Scenes.Templates;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>The template gallery: scene templates by audience and themes by category.</summary>
public sealed partial class SceneTemplateBrowserViewModel : ObservableObject
{
    /// <summary>
    /// Category and audience are stored in lowercase, and the constructor parses them ignoring
    /// case, so the stored values read back correctly.
    /// </summary>
    public const string CategoryKey = "sceneThemeBrowserCategory";
    public const string AudienceKey = "sceneTemplateBrowserAudience";
    public const string LookKey = "sceneTemplateBrowserLook";

    private readonly Studio _studio;
    private readonly SceneTemplateInstaller _installer;
    private readonly IPreferences _prefs;
    /// <summary>
    /// Takes a module name ("ministry", "sports", "creators" or "cinematic") and returns true when
    /// that module is unlocked.
    /// </summary>
    private readonly Func<string, bool> _moduleUnlocked;

    public SceneTemplateBrowserViewModel(Studio studio, SceneTemplateInstaller installer,
                                         Func<string, bool> moduleUnlocked)
    {
        _studio = studio;
        _installer = installer;
        _prefs = studio.Preferences;
        _moduleUnlocked = moduleUnlocked;
        // A missing or unparseable value falls back to the enum default. Setting the backing
        // fields directly means the OnChanged hooks do not fire, so construction never rewrites
        // preferences.
        _category = Enum.TryParse<SceneThemeCategory>(_prefs.GetString(CategoryKey), true, out var c)
            ? c : default;
        _audience = Enum.TryParse<SceneTemplateAudience>(_prefs.GetString(AudienceKey), true, out var a)
            ? a : default;
        // A stored id is kept only when it names a theme. Otherwise the look is the empty string,
        // which means the template keeps its own look.
        _lookId = TemplateCatalog.ById(_prefs.GetString(LookKey))?.Group.IsTheme == true
            ? TemplateCatalog.ById(_prefs.GetString(LookKey)).Id : "";
    }

    [ObservableProperty] private SceneThemeCategory _category;
    [ObservableProperty] private SceneTemplateAudience _audience;
    [ObservableProperty] private string _lookId;
    [ObservableProperty] private bool _isAdding;

    /// <summary>
    /// For example, Sports is stored as "sports".
    /// </summary>
    partial void OnCategoryChanged(SceneThemeCategory value)
        => _prefs.SetString(CategoryKey, value.ToString().ToLowerInvariant());
    partial void OnAudienceChanged(SceneTemplateAudience value)
        => _prefs.SetString(AudienceKey, value.ToString().ToLowerInvariant());
    /// <summary>
    /// Clearing the look stores the empty string, and the constructor reads that back as no look.
    /// </summary>
    partial void OnLookIdChanged(string value) => _prefs.SetString(LookKey, value);

    public static string Title(SceneThemeCategory c) => L10n.Get(c.ToString());
    public static string Title(SceneTemplateAudience a) => L10n.Get(a.ToString());

    public string ThemesSubtitle => L10n.Get(
        "Holiday, birthday, city, day, night, fun and travel looks. Click one to add it as a new scene");
    public string TemplatesSubtitle => L10n.Get(
        "Ready-made layouts for ministry, creators and sports. Click one to add it as a new scene");
    public string ThemesSummary => L10n.Get("%lld themes", TemplateCatalog.Themes.Count);
    public string TemplatesSummary
        => L10n.Get("%lld templates", TemplateCatalog.All.Count(t => !t.Group.IsTheme));

    // ----- Locking --------------------------------------------------------------------------

    /// <summary>
    /// Ministry and Sports tie to their own pack; every other audience unlocks with either the creators or the
    /// cinematic module.
    /// </summary>
    public bool IsLocked(SceneTemplateAudience a) => a switch
    {
        SceneTemplateAudience.Ministry => !_moduleUnlocked("ministry"),
        SceneTemplateAudience.Sports => !_moduleUnlocked("sports"),
        _ => !_moduleUnlocked("creators") && !_moduleUnlocked("cinematic"),
    };

    public bool AudienceLocked => IsLocked(Audience);

    public string IncludedIn => L10n.Get("Included in %@", PackName(Audience));
    public string IncludedInTooltip => L10n.Get("Open Feature Packs to unlock these templates");

    public static string PackName(SceneTemplateAudience a) => a switch
    {
        SceneTemplateAudience.Ministry => L10n.Get("Ministry Pack"),
        SceneTemplateAudience.Sports => L10n.Get("Sports Pack"),
        _ => L10n.Get("Creators Pack"),
    };

    // ----- Lists ----------------------------------------------------------------------------

    public string LookTooltip => L10n.Get(
        "Dress the template in a theme's colors, pattern, font, corners and borders");
    /// <summary>
    /// An empty or unknown id has no catalog entry, so the label falls back to "Template's Own".
    /// </summary>
    public string LookLabel => TemplateCatalog.ById(LookId)?.Name ?? L10n.Get("Template's Own");

    /// <summary>Every theme, grouped by category.</summary>
    public IReadOnlyList<(SceneThemeCategory Category, IReadOnlyList<SceneTemplate> Looks)> LookMenu
        => Enum.GetValues<SceneThemeCategory>().Select(c => (c, TemplateCatalog.Themed(c))).ToList();

    /// <summary>The themes of the active category, as tiles.</summary>
    public IReadOnlyList<TemplateTile> ThemeTiles => TemplateCatalog.Themed(Category)
        .Select(t => new TemplateTile(t, false, L10n.Get("Add %@ as a new scene", t.Name))).ToList();

    public IReadOnlyList<TemplateTile> Popular => Tiles(false);
    public IReadOnlyList<TemplateTile> Unique => Tiles(true);

    /// <summary>
    /// The lock state is read once, so every tile in the list gets the same IsLocked value; only
    /// the tooltip wording depends on it.
    /// </summary>
    private IReadOnlyList<TemplateTile> Tiles(bool unique)
    {
        var locked = AudienceLocked;
        return TemplateCatalog.Templates(Audience, unique).Select(t => new TemplateTile(t, locked,
                locked ? L10n.Get("%@ — unlock to add this scene", t.Name)
                       : L10n.Get("Add %@ as a new scene", t.Name))).ToList();
    }

    public string PopularHeading => L10n.Get("Popular").ToUpperInvariant();
    public string UniqueHeading => L10n.Get("Unique").ToUpperInvariant();

    // ----- Adding ---------------------------------------------------------------------------

    /// <summary>Adds the clicked tile as a new scene and returns it; null when the tile is locked or an add is running.</summary>
    public async Task<StudioScene?> AddAsync(TemplateTile tile)
    {
        // A locked tile or an add already in progress returns null without calling the installer.
        if (tile.IsLocked || IsAdding) return null;
        IsAdding = true;
        try
        {
            // A look is passed only when the clicked tile is a template, not a theme, and a look
            // is chosen. Themes are added as they are.
            SceneTemplate? look = !tile.Template.Group.IsTheme && LookId.Length > 0
                ? TemplateCatalog.ById(LookId) : null;
            return await _installer.AddSceneAsync(tile.Template, look);
        }
        finally
        {
            // Runs even if the installer throws, so a failed add does not leave the gallery
            // refusing every later add.
            IsAdding = false;
        }
    }
}
