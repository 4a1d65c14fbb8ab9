using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.Settings;

namespace PelvaLia.App.Panels.Settings;

/// <summary>
/// The Video settings pane's sub-section registry. Sub-sections register themselves with the `ControlLevel` they gate on,
/// instead of the pane hard-coding each one.
/// </summary>
public static class VideoSettingsHub
{
    /// <summary>`Id` orders nothing by itself; `Order` sets the stack order. Registering an existing `Id` again replaces it.</summary>
    public sealed record Section(string Id, int Order, ControlLevel MinLevel, Func<ShellViewModel, Microsoft.UI.Xaml.UIElement> Build);

    /// <summary>
    /// Shared static list. Every read and write takes a lock on it.
    /// </summary>
    private static readonly List<Section> Sections = [];

    public static void Add(Section section)
    {
        lock (Sections)
        {
            // Removing first leaves at most one entry per Id, so re-adding replaces instead of
            // duplicating.
            Sections.RemoveAll(s => s.Id == section.Id);
            Sections.Add(section);
        }
    }

    internal static IReadOnlyList<Section> All()
    {
        // Returns a sorted copy that callers can enumerate without the lock. OrderBy is stable, so
        // equal Orders keep their add order.
        lock (Sections) return Sections.OrderBy(s => s.Order).ToList();
    }
}
