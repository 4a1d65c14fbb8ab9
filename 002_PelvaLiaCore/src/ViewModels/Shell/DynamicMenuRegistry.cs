namespace PelvaLia.Core.ViewModels.Shell;
 
/// <summary>One row of a dynamic menu panel: a command, a check toggle, or a separator.</summary>
public sealed record DynamicMenuItem(
    string Title,
    Action? Run = null,
    bool? Checked = null,
    bool Enabled = true,
    IReadOnlyList<DynamicMenuItem>? Children = null,
    string? Tooltip = null)
{
    /// <summary>The shared separator row.</summary>
    public static readonly DynamicMenuItem Separator = new("-", Run: null, Checked: null, Enabled: false);

    /// <summary>An in-place section title row (non-interactive, dimmed).</summary>
    public static DynamicMenuItem Header(string title) => new(title, Enabled: false);

    /// <summary>
    /// Only the shared Separator instance counts. A new row with the same values is equal as a
    /// record but is not a separator, because this checks identity.
    /// </summary>
    public bool IsSeparator => ReferenceEquals(this, Separator);
}

/// <summary>
/// The document a dynamic panel resolves to: the rows plus how the *window* behaves. The menu
/// shape belongs to the panel (e.g. the drop-down title strip is a host chrome), so the panel —
/// not a fixed panel-wide rule — declares it.
/// </summary>
public sealed record DynamicMenuContent(
    IReadOnlyList<DynamicMenuItem> Items,
    string? Title = null,
    // The rows merge into the host menubar beside the everyday menus, with a separator — a
    // visual section, still scoped to this go (unlike the legacy combined-menu flag, which
    // exposed every contributor's items across every menu).
    bool Inline = false,
    // The panel appears only when this menu has rows; a go with nothing to say this moment
    // keeps its strip clean.
    bool HideWhenEmpty = false,
    // The panel takes the keyboard while open (arrow keys move between its rows) instead of
    // letting the shell's shortcuts through.
    bool HandlesKeys = false);

/// <summary>
/// One registry per running shell, passed in (never static). Menu builders for Content="Dynamic"
/// panels register here against their panel id or definition id; the shell builds the panel's
/// menu through this registry.
/// </summary>
public sealed class DynamicMenuRegistry
{
    /// <summary>
    /// One builder per id, keyed with the default ordinal, case-sensitive comparer. A later
    /// Register for the same id replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, Func<DynamicMenuContent>> _builders = new();

    /// <summary>Registers the full document for a panel id or definition id (last write wins).</summary>
    public void Register(string id, Func<DynamicMenuContent> build) => _builders[id] = build;

    /// <summary>Convenience: just items, in the single-menu presentation.</summary>
    public void Register(string id, Func<IReadOnlyList<DynamicMenuItem>> items) =>
        _builders[id] = () => new DynamicMenuContent(items());

    /// <summary>
    /// True even if the registered builder would yield no rows.
    /// </summary>
    public bool IsRegistered(string id) => _builders.ContainsKey(id);

    /// <summary>
    /// Builds the document for this id, or null when none is registered.
    /// </summary>
    public DynamicMenuContent? Build(string id) =>
        _builders.TryGetValue(id, out var build) ? build() : null;

    // ── Reusable pieces ──────────────────────────────────────────────────────

    /// <summary>Radio-style choices from a value set: one row per value, the current one checked.</summary>
    public static IReadOnlyList<DynamicMenuItem> Choices<T>(
        IEnumerable<T> values,
        Func<T, string> title,
        Func<T, bool> isOn,
        Action<T> choose) =>
        values.Select(v => new DynamicMenuItem(title(v), () => choose(v), isOn(v))).ToList();
}
