using System.Collections.Concurrent;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Shell;

/// <summary>
/// What a tray panel IS, kept out of the tray itself: each registration carries the panel's
/// factory, its title, and whether it owns its header, so a new panel is one registration.
///
/// Keyed by <see cref="PelvaLia.Core.ViewModels.Shell.TraySurface.Id"/> first, then by panel,
/// then by kind, so one kind can carry several panels without colliding.
/// </summary>
public static class TrayPanelRegistry
{
    /// <summary>
    /// Three independent maps; each registration replaces any earlier entry under the same key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Registration> ById = new();
    private static readonly ConcurrentDictionary<TraySurfaceKind, Registration> ByKind = new();
    private static readonly ConcurrentDictionary<PanelType, Registration> ByPanel = new();

    /// <summary>
    /// Two tiers, because they mean different things. <paramref name="surfaceId"/> binds one
    /// surface; the kind overload binds a feature wherever it appears.
    /// </summary>
    public static void Register(string surfaceId, Func<PelvaLia.Core.ViewModels.Shell.ShellViewModel, Microsoft.UI.Xaml.UIElement> factory,
        string? title = null, bool ownsHeader = false)
        => ById[surfaceId] = new Registration(factory, title, ownsHeader);

    /// <summary>
    /// The last registration for a kind replaces any earlier one for that kind.
    /// </summary>
    public static void Register(TraySurfaceKind kind, Func<PelvaLia.Core.ViewModels.Shell.ShellViewModel, Microsoft.UI.Xaml.UIElement> factory,
        string? title = null, bool ownsHeader = false,
        // The title can depend on the surface's ARGS — one kind may carry different named panels.
        Func<PelvaLia.Core.ViewModels.Shell.ShellViewModel, PelvaLia.Core.ViewModels.Shell.TraySurface, string>? titleOf = null)
        => ByKind[kind] = new Registration(factory, title, ownsHeader, titleOf);

    /// <summary>Register a feature's panel WITHOUT the button it lives in, so a surface that names
    /// the panel resolves to it directly.</summary>
    public static void RegisterPanel(PanelType panel, Func<PelvaLia.Core.ViewModels.Shell.ShellViewModel, Microsoft.UI.Xaml.UIElement> factory, bool ownsHeader = false)
        => ByPanel[panel] = new Registration(factory, PelvaLia.Core.ViewModels.Shell.PanelTypes.Title(panel), ownsHeader);

    /// <summary>Resolve a surface to its registration by id, then panel, then kind; anything
    /// unregistered gets a placeholder naming the surface.</summary>
    public static Registration Resolve(TraySurface surface)
    {
        // Id beats panel beats kind, so binding one surface overrides the feature-wide
        // registration for its kind.
        if (ById.TryGetValue(surface.Id, out var r)) return r;
        // Surfaces that classify by panel rather than by kind resolve here.
        if (surface.AsPanel is { } panel && ByPanel.TryGetValue(panel, out var p)) return p;
        if (ByKind.TryGetValue(surface.Kind, out r)) return r;
        // Nothing registered: a new placeholder on every resolve, not stored, with no title and
        // the tray drawing the header.
        return new Registration(_ => new PlaceholderPane(Describe(surface)));
    }

    /// <summary>The panel's display name — a name from the surface's args wins, then a registered
    /// title; the panel and kind maps are fallbacks. Localized at read, not stored, so it follows a
    /// language change made later in the same run.</summary>
    public static string TitleFor(TraySurface surface, Registration r)
    {
        // A surface's own args outrank the registration, when they carry a name.
        if (r.TitleOf is { } of && ShellSlots.Shell is { } shell
                                 && of(shell, surface) is { Length: > 0 } named) return named;
        // Reached also when TitleOf returns null or empty, or before ShellSlots.Shell is set. A
        // registered title beats the panel name, which beats the kind table; unlisted kinds show
        // their enum name.
        var name = r.Title ?? (surface.AsPanel is { } p
            ? PanelTypes.Title(p)
            : surface.Kind switch
            {
                TraySurfaceKind.Settings => "Settings",
                TraySurfaceKind.Help => "PelvaLia Help",
                TraySurfaceKind.About => "About PelvaLia",
                TraySurfaceKind.AudioMixer => "Audio Mixer",
                TraySurfaceKind.Profiles => "Profiles",
                TraySurfaceKind.GetReadyChecklist => "Get Ready Checklist…",
                TraySurfaceKind.RecordingArchive => "Find a Recording...",
                TraySurfaceKind.TakeComparison => "Compare Takes...",
                TraySurfaceKind.MetricsCharts => "Health Charts...",
                TraySurfaceKind.QuickScripture => "Quick Scripture Entry…",
                TraySurfaceKind.Ministry => "Ministry",
                TraySurfaceKind.Creators => "Creators",
                TraySurfaceKind.Sports => "Sports",
                _ => surface.Kind.ToString(),
            });
        // The English names serve as lookup keys; translating here rather than at registration
        // picks up a later language change.
        return PelvaLia.Core.Localization.L10n.Get(name);
    }

    /// <summary>
    /// Only the kind name is given, so the placeholder's second line always shows its default text.
    /// </summary>
    private static string Describe(PelvaLia.Core.ViewModels.Shell.TraySurface s) => s.Kind.ToString();

    /// <summary>
    /// OwnsHeader defaults to false, meaning the tray draws the header itself.
    /// </summary>
    public sealed record Registration(
        Func<PelvaLia.Core.ViewModels.Shell.ShellViewModel, Microsoft.UI.Xaml.UIElement> Factory,
        string? Title = null, bool OwnsHeader = false,
        Func<PelvaLia.Core.ViewModels.Shell.ShellViewModel, PelvaLia.Core.ViewModels.Shell.TraySurface, string>? TitleOf = null);
}
