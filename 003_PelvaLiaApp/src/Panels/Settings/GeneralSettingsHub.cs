using Microsoft.UI.Xaml;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Settings
{
  // Other features may add their own General sections. A section is a value, not an edit
  // to this file: call GeneralSettingsHub.Add to register it. General knows nothing about
  // what is plugged in -- it only lays the sections out.
  /// <summary>The extra sections shown on the General settings page.</summary>
  public static class GeneralSettingsHub
  {
    /// <summary>
    /// Registrations may come from any thread, so every access locks this list.
    /// </summary>
    private static readonly List<Section> Sections = [];

    /// <summary>Add a General section, or replace one already added under the same Id.</summary>
    public static void Add(Section section)
    {
      lock (Sections)
      {
        // Dropping the old entry first keeps Ids unique; a replaced section moves to the end,
        // behind others with the same Order.
        Sections.RemoveAll(s => s.Id == section.Id);
        Sections.Add(section);
      }
    }

    /// <summary>Every section, in display order.</summary>
    internal static IReadOnlyList<Section> All()
    {
      // The sorted copy is taken under the lock, and equal Orders keep registration order.
      lock (Sections) return [.. Sections.OrderBy(s => s.Order)];
    }

    /// <summary>
    ///   One extra General section. An Order below 100 places it before the built-in
    ///   sections, 100 and above after them. MinLevel is the lowest level that shows it.
    ///   Build returns the whole section, header included -- this file supplies none, so
    ///   an extra section chooses its own shape.
    /// </summary>
    public sealed record Section(string Id, int Order, ControlLevel MinLevel,
                                 Func<ShellViewModel, Microsoft.UI.Xaml.UIElement> Build);
  }
}
