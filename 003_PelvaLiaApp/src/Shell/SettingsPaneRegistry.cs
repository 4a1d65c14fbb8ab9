using System.Collections.Concurrent;

namespace PelvaLia.App.Shell;

/// <summary>
/// Settings sections, one module per file instead of all of them pasted into
/// <see cref="PelvaLia.App.Views.SettingsView"/>. A section is a named factory that builds its own content.
///
/// <para>Order is ordinal by id, so a new section slots in without editing a central list.</para>
/// </summary>
public static class SettingsPaneRegistry
{
    private static readonly ConcurrentDictionary<string, Func<PelvaLia.Core.ViewModels.Shell.ShellViewModel, Microsoft.UI.Xaml.UIElement?>>
        Factories = new();

    /// <summary>
    /// Registering an existing id replaces the earlier factory; the last registration wins.
    /// </summary>
    public static void Register(string paneId, Func<PelvaLia.Core.ViewModels.Shell.ShellViewModel, Microsoft.UI.Xaml.UIElement?> factory)
        => Factories[paneId] = factory;

    /// <summary>
    /// Ordinal compares code points, not culture, so an uppercase "Z" id sorts before a lowercase
    /// "a" one.
    /// </summary>
    internal static IReadOnlyList<string> Ids => Factories.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

    /// <summary>
    /// An unknown id yields null, and so can a registered factory; callers must handle both.
    /// </summary>
    public static Microsoft.UI.Xaml.UIElement? Create(string paneId, PelvaLia.Core.ViewModels.Shell.ShellViewModel shell)
        => Factories.TryGetValue(paneId, out var f) ? f(shell) : null;
}
