using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// What each fixed single key already does, and whether the thing bound to it also stops
/// competing with the key. Lives away from <c>MainViewModel</c> so it can be tested without
/// building the whole shell.
/// </summary>
public static class ReservedShortcuts
{
	/// <summary>
	/// What a key is fixed to. Purpose is the English string; the caller runs it through
	/// <c>L10n.Get</c>.
	/// </summary>
	public sealed record Reserved(string Key, string Purpose, bool OnlyWhileScripture = false);

	/// <summary>
	/// Everything claimed before a user scene is tried, so a press lands on the fixed one and
	/// never on a scene.
	/// </summary>
	public static IReadOnlyList<Reserved> All { get; } = new Reserved[]
	{
		new(",", "Previous scripture verse", OnlyWhileScripture: true),
		new(".", "Next scripture verse", OnlyWhileScripture: true),
		new("N", "Put another camera on deck"),
		new("[", "Mark Start"),
		new("]", "Mark End"),
	}.Concat(Enumerable.Range(1, 9)
		.Select(i => new Reserved(i.ToString(), "Number shortcut %lld (cameras, zones and guests)")))
	.ToArray();

	/// <summary>
	/// The key is trimmed and compared case-insensitively, so " n" finds "N". Only 1 to 9 are
	/// reserved, so "0" finds nothing.
	/// </summary>
	private static Reserved? Find(string raw) =>
		All.FirstOrDefault(r => string.Equals(r.Key, raw.Trim(), StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// What the fixed behaviour on a raw key string is, localised. Null on a key nothing
	/// else owns, for which the caller has no warning either.
	/// </summary>
	public static string? Purpose(string raw)
	{
		var r = Find(raw);
		return r is null ? null : PurposeText(r);
	}

	/// <summary>The warning printed beside <c>Purpose</c>, or null on a key nothing else owns.</summary>
	public static string? Warning(string raw)
	{
		var r = Find(raw);
		if (r is null) return null;
		// A scripture key only competes while scripture is on screen, so that scene can still fire
		// at other times. Every other reserved key is claimed before scenes, so the scene never
		// fires from the keyboard.
		return r.OnlyWhileScripture
			? L10n.Get("This key already does something: %@. Pick another, or that scene will only fire when scripture is not on screen.", PurposeText(r))
			: L10n.Get("This key already does something: %@. Pick another; a scene on this key will never fire from the keyboard.", PurposeText(r));
	}

	// Only the number keys carry a %lld, so only they get the key as a number argument.
	private static string PurposeText(Reserved r) =>
		r.Key.Length == 1 && char.IsDigit(r.Key[0])
			? L10n.Get(r.Purpose, (long)int.Parse(r.Key))
			: L10n.Get(r.Purpose);
}
