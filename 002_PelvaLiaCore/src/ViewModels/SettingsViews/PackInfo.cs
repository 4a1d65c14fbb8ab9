using System.Collections.Generic;

namespace PelvaLia.Core.ViewModels.SettingsViews
{
    /// <summary>
    /// One of the product's packs: its id, display name, summary, glyph and the modules it holds.
    /// </summary>
    public sealed record PackInfo(string Id, string DisplayName, string Summary, string Glyph, IReadOnlyList<ModuleInfo> Modules);
}
