namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// One bucket of the Command Palette's left-hand list, as the UI needs it: its id, title, collapsed state,
/// the <see cref="PaletteItem"/> entries it holds and the text to show when it has none.
/// </summary>
public sealed record PaletteGroup(string Id, string Title, bool Collapsed, IReadOnlyList<PaletteItem> Items,
	string EmptyText);
