namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// Maps menu command ids (the <c>command:</c> hrefs in the reference menu data) to real
/// actions. A command with nothing registered is shown but disabled, which is how the UI
/// layer stays honest about what works today.
/// </summary>
public sealed class ShellCommandRouter
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive string comparison, so ids must match the menu
    /// data exactly.
    /// </summary>
    private readonly Dictionary<string, Handler> _handlers = [];

    /// <summary>
    /// Raised when a registration changes (a command became available or disabled) so a forms
    /// host can refresh its menu. Never touches platform toolkit types.
    /// </summary>
    public event Action? Changed;

    public void Register(
        string id,
        Action execute,
        Func<bool>? canExecute = null,
        Func<bool>? isChecked = null)
    {
        // Registering an existing id replaces its handler instead of throwing, and still raises
        // Changed.
        _handlers[id] = new Handler(execute, canExecute, isChecked);
        Changed?.Invoke();
    }

    public bool IsRegistered(string id) => _handlers.ContainsKey(id);

    /// <summary>
    /// With no predicate, a registered command can run; unregistered ids are never runnable.
    /// </summary>
    public bool CanExecute(string id) =>
        _handlers.TryGetValue(id, out var h) && (h.CanExecute?.Invoke() ?? true);

    public bool IsChecked(string id) =>
        _handlers.TryGetValue(id, out var h) && (h.IsChecked?.Invoke() ?? false);

    /// <summary>Runs the command; returns false if it isn't registered or can't run.</summary>
    public bool Execute(string id)
    {
        // This guard also rejects unregistered ids, so the indexer below cannot throw for a
        // missing key.
        if (!CanExecute(id)) return false;
        _handlers[id].Execute();
        return true;
    }

    /// <summary>
    /// Raises <see cref="Changed"/> so hosts re-evaluate every availability and checkmark
    /// predicate without re-registering commands.
    /// </summary>
    public void Invalidate() => Changed?.Invoke();

    /// <summary>
    /// Ids of item-style commands that have not been registered yet.
    /// </summary>
    public IEnumerable<string> Unimplemented() =>
        MenuModel.Flatten().Where(e => e.Kind is
                MenuKind.Item or MenuKind.Command or MenuKind.Toggle or MenuKind.Checkbox
                && !IsRegistered(e.Id))
            .Select(e => e.Id);

    private sealed record Handler(Action Execute, Func<bool>? CanExecute, Func<bool>? IsChecked);
}
