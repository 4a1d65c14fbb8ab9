/*
 * Builds the ordered result list for the command palette from caller-supplied scenes, cameras,
 * overlays, an action-visibility predicate and an optional settings lookup. Each result carries a
 * kind, a title, a subtitle and an identifier string. The identifier is a GUID for scenes, cameras
 * and overlays, the action's enum name for actions, or a settings path. Both the empty-query and
 * non-empty paths truncate to MaxResults.
 */
namespace PelvaLia.Core.ViewModels.Shell;

public sealed record PaletteScene(Guid Id, string Name, bool IsAutoScene);
public sealed record PaletteCamera(Guid Id, string DisplayName, string SourceName);
public sealed record PaletteOverlay(Guid Id, string Name);

/// <summary>Command-palette search: case-insensitive substring match over settings, scenes, cameras, overlays and visible
/// actions, in that order; an empty query shows the visible actions, then the first five scenes.</summary>
public static class CommandPaletteSearch
{
    /// <summary>
    /// This cap is applied once, after every category is appended, so earlier categories can crowd
    /// out later ones: 38 scene matches leave room for only two camera, overlay or action hits.
    /// </summary>
    public const int MaxResults = 40;
    public const int MaxSettingsHits = 10;
    public const int EmptyQueryScenes = 5;

    /// <summary><paramref name="settingsHits"/> is supplied by the platform layer as pairs of <c>(Title, Path)</c>.</summary>
    public static IReadOnlyList<PaletteResult> Search(string query, IEnumerable<PaletteScene> scenes, IEnumerable<PaletteCamera> cameras, IEnumerable<PaletteOverlay> overlays, Func<PaletteAction, bool> actionVisible, Func<string, IEnumerable<(string Title, string Path)>>? settingsHits = null)
    {
        // Trimming sends a whitespace-only query down the empty-query path, and the local Contains
        // always tests against the trimmed text.
        var q = query.Trim();
        bool Contains(string? s) => s != null && s.Contains(q, StringComparison.OrdinalIgnoreCase);
        var results = new List<PaletteResult>();
        var visibleActions = PaletteActions.All.Where(a => actionVisible(a.Action)).ToList();
        if (q.Length == 0)
        {
            results.AddRange(visibleActions.Select(a => new PaletteResult(PaletteResultKind.Action, Localization.L10n.Get(a.Title), Localization.L10n.Get(a.Subtitle), a.Action.ToString())));
            results.AddRange(scenes.Take(EmptyQueryScenes).Select(SceneResult));
            return results.Take(MaxResults).ToList();
        }
        if (settingsHits != null)
            results.AddRange(settingsHits(q).Take(MaxSettingsHits).Select(h => new PaletteResult(PaletteResultKind.Setting, h.Title, Localization.L10n.Get("Settings · %@", h.Title), h.Path)));
        results.AddRange(scenes.Where(s => Contains(s.Name)).Select(SceneResult));
        results.AddRange(cameras.Where(c => Contains(c.DisplayName) || Contains(c.SourceName)).Select(c => new PaletteResult(PaletteResultKind.Camera, c.DisplayName, "Camera · Put On Air", c.Id.ToString())));
        results.AddRange(overlays.Where(o => Contains(o.Name)).Select(o => new PaletteResult(PaletteResultKind.Overlay, o.Name, $"Overlay · {o.Name} · Toggle", o.Id.ToString())));
        // Matching uses the localized title and subtitle, so the same query can hit different
        // actions in different languages.
        results.AddRange(visibleActions.Where(a => Contains(Localization.L10n.Get(a.Title)) || Contains(Localization.L10n.Get(a.Subtitle))).Select(a => new PaletteResult(PaletteResultKind.Action, Localization.L10n.Get(a.Title), Localization.L10n.Get(a.Subtitle), a.Action.ToString())));
        return results.Take(MaxResults).ToList();
    }

    private static PaletteResult SceneResult(PaletteScene s) => new(PaletteResultKind.Scene, s.Name, s.IsAutoScene ? "Scene · AutoScene" : "Scene", s.Id.ToString());
}
