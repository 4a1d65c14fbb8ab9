namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// Every companion's Command Deck, the saved layouts (presets) and which layout each device
/// was opened from, with per-device undo and redo. Storage-agnostic: <see cref="Changed"/>
/// tells the owner to persist; <see cref="DeckChanged"/> tells editors which deck to re-read.
/// Devices are keyed by their UUID string, upper-case as the settings file stores them.
/// </summary>
public sealed class CommandDeckStore
{
    /// <summary>How many undo steps each device keeps.</summary>
    public const int UndoLimit = 50;

    private readonly object _gate = new();
    private readonly Dictionary<string, CommandDeckModel> _decks = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<CommandDeckPreset> _presets = [];
    private readonly Dictionary<string, Guid> _links = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<CommandDeckModel?>> _undo = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<CommandDeckModel?>> _redo = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Something to persist changed (not raised by <see cref="Load"/>).</summary>
    public event Action? Changed;
    /// <summary>One device's deck, link or history changed.</summary>
    public event Action<Guid>? DeckChanged;

    private static string Key(Guid deviceId) => deviceId.ToString().ToUpperInvariant();

    public IReadOnlyDictionary<string, CommandDeckModel> AllDecks
    {
        get { lock (_gate) return new Dictionary<string, CommandDeckModel>(_decks, StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>The saved layouts, by name.</summary>
    public IReadOnlyList<CommandDeckPreset> Presets
    {
        get { lock (_gate) return _presets.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList(); }
    }

    /// <summary>Device UUID string → the layout its deck was opened from or saved as.</summary>
    public IReadOnlyDictionary<string, Guid> PresetLinks
    {
        get { lock (_gate) return new Dictionary<string, Guid>(_links, StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>Replaces everything with what was stored; history is cleared and nothing is saved back.</summary>
    public void Load(IReadOnlyDictionary<string, CommandDeckModel> decks, IEnumerable<CommandDeckPreset> presets,
        IReadOnlyDictionary<string, Guid> presetLinks)
    {
        List<Guid> touched;
        lock (_gate)
        {
            var keys = _decks.Keys.Concat(decks.Keys).Concat(_links.Keys).Concat(presetLinks.Keys).ToList();
            _decks.Clear();
            foreach (var (k, d) in decks) _decks[k] = d;
            _presets.Clear();
            // A repeated preset id keeps the last.
            foreach (var p in presets)
            {
                _presets.RemoveAll(x => x.Id == p.Id);
                _presets.Add(p);
            }
            _links.Clear();
            foreach (var (k, id) in presetLinks)
                if (_presets.Any(p => p.Id == id)) _links[k] = id;
            _undo.Clear();
            _redo.Clear();
            touched = keys.Select(k => Guid.TryParse(k, out var g) ? g : Guid.Empty)
                .Where(g => g != Guid.Empty).Distinct().ToList();
        }
        foreach (var id in touched) DeckChanged?.Invoke(id);
    }

    public CommandDeckModel? Deck(Guid deviceId)
    {
        lock (_gate) return _decks.GetValueOrDefault(Key(deviceId));
    }

    /// <summary>Sets a device's deck; with <paramref name="undoable"/> the previous deck can be
    /// restored with <see cref="Undo"/>. A deck equal to the current one changes nothing.</summary>
    public void SetDeck(Guid deviceId, CommandDeckModel deck, bool undoable)
    {
        lock (_gate)
        {
            if (!SetLocked(Key(deviceId), deck, undoable)) return;
        }
        Raise(deviceId);
    }

    private bool SetLocked(string key, CommandDeckModel deck, bool undoable)
    {
        var current = _decks.GetValueOrDefault(key);
        if (current is not null && current.DeepEquals(deck)) return false;
        if (undoable)
        {
            Push(_undo, key, current);
            _redo.Remove(key);
        }
        _decks[key] = deck;
        return true;
    }

    private static void Push(Dictionary<string, List<CommandDeckModel?>> stacks, string key, CommandDeckModel? deck)
    {
        if (!stacks.TryGetValue(key, out var stack)) stacks[key] = stack = [];
        stack.Add(deck);
        if (stack.Count > UndoLimit) stack.RemoveAt(0);
    }

    public bool CanUndo(Guid deviceId) { lock (_gate) return _undo.TryGetValue(Key(deviceId), out var s) && s.Count > 0; }
    public bool CanRedo(Guid deviceId) { lock (_gate) return _redo.TryGetValue(Key(deviceId), out var s) && s.Count > 0; }

    public void Undo(Guid deviceId) => Step(deviceId, _undo, _redo);
    public void Redo(Guid deviceId) => Step(deviceId, _redo, _undo);

    private void Step(Guid deviceId, Dictionary<string, List<CommandDeckModel?>> from,
        Dictionary<string, List<CommandDeckModel?>> to)
    {
        var key = Key(deviceId);
        lock (_gate)
        {
            if (!from.TryGetValue(key, out var stack) || stack.Count == 0) return;
            var target = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            Push(to, key, _decks.GetValueOrDefault(key));
            if (target is null) _decks.Remove(key);
            else _decks[key] = target;
        }
        Raise(deviceId);
    }

    /// <summary>The layout this device's deck came from, if it still exists.</summary>
    public CommandDeckPreset? LinkedPreset(Guid deviceId)
    {
        lock (_gate)
            return _links.TryGetValue(Key(deviceId), out var id) ? _presets.FirstOrDefault(p => p.Id == id) : null;
    }

    /// <summary>True when the device's deck differs from its linked layout.</summary>
    public bool IsEdited(Guid deviceId)
    {
        lock (_gate)
        {
            var key = Key(deviceId);
            if (!_links.TryGetValue(key, out var id) || _presets.FirstOrDefault(p => p.Id == id) is not { } preset)
                return false;
            return !preset.Deck.DeepEquals(_decks.GetValueOrDefault(key) ?? new CommandDeckModel());
        }
    }

    public CommandDeckPreset? PresetNamed(string name)
    {
        var trimmed = name.Trim();
        lock (_gate)
            return _presets.FirstOrDefault(p => string.Equals(p.Name, trimmed, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Replaces the device's deck with a saved layout (undoable) and links it.</summary>
    public void OpenPreset(Guid presetId, Guid deviceId)
    {
        lock (_gate)
        {
            if (_presets.FirstOrDefault(p => p.Id == presetId) is not { } preset) return;
            var key = Key(deviceId);
            SetLocked(key, preset.Deck, true);
            _links[key] = presetId;
        }
        Raise(deviceId);
    }

    /// <summary>Writes the device's deck into its linked layout; false when there is none.</summary>
    public bool SaveLayout(Guid deviceId)
    {
        lock (_gate)
        {
            var key = Key(deviceId);
            if (!_links.TryGetValue(key, out var id)) return false;
            var index = _presets.FindIndex(p => p.Id == id);
            if (index < 0) return false;
            _presets[index] = _presets[index] with
            {
                Deck = _decks.GetValueOrDefault(key) ?? new CommandDeckModel(),
                ModifiedAt = DateTimeOffset.UtcNow,
            };
        }
        Raise(deviceId);
        return true;
    }

    /// <summary>Saves the device's deck under <paramref name="name"/>: a layout of that name is
    /// replaced (keeping its id), otherwise a new one is made. The device is linked to it.</summary>
    public void SaveLayoutAs(Guid deviceId, string name)
    {
        lock (_gate)
        {
            var key = Key(deviceId);
            var deck = _decks.GetValueOrDefault(key) ?? new CommandDeckModel();
            var index = _presets.FindIndex(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
            CommandDeckPreset preset;
            if (index >= 0)
            {
                preset = _presets[index] with { Name = name, Deck = deck, ModifiedAt = DateTimeOffset.UtcNow };
                _presets[index] = preset;
            }
            else
            {
                preset = new CommandDeckPreset(Guid.NewGuid(), name, deck, DateTimeOffset.UtcNow);
                _presets.Add(preset);
            }
            _links[key] = preset.Id;
        }
        Raise(deviceId);
    }

    public void RenamePreset(Guid presetId, string name)
    {
        List<Guid> linked;
        lock (_gate)
        {
            var index = _presets.FindIndex(p => p.Id == presetId);
            if (index < 0 || _presets[index].Name == name) return;
            _presets[index] = _presets[index] with { Name = name, ModifiedAt = DateTimeOffset.UtcNow };
            linked = LinkedDevices(presetId);
        }
        RaiseMany(linked);
    }

    /// <summary>Deletes a layout; devices that used it keep their decks and lose the link.</summary>
    public void DeletePreset(Guid presetId)
    {
        List<Guid> linked;
        lock (_gate)
        {
            if (_presets.RemoveAll(p => p.Id == presetId) == 0) return;
            linked = LinkedDevices(presetId);
            foreach (var key in _links.Where(p => p.Value == presetId).Select(p => p.Key).ToList()) _links.Remove(key);
        }
        RaiseMany(linked);
    }

    /// <summary>Copies the source device's whole deck, and its layout link, to each target (undoable there).</summary>
    public void ApplyDeck(Guid sourceDeviceId, IEnumerable<Guid> targets)
    {
        var changed = new List<Guid>();
        lock (_gate)
        {
            var source = Key(sourceDeviceId);
            var deck = _decks.GetValueOrDefault(source) ?? new CommandDeckModel();
            var hasLink = _links.TryGetValue(source, out var link);
            foreach (var target in targets.Distinct())
            {
                if (target == sourceDeviceId) continue;
                var key = Key(target);
                SetLocked(key, deck, true);
                if (hasLink) _links[key] = link;
                else _links.Remove(key);
                changed.Add(target);
            }
        }
        RaiseMany(changed);
    }

    private List<Guid> LinkedDevices(Guid presetId) =>
        _links.Where(p => p.Value == presetId)
            .Select(p => Guid.TryParse(p.Key, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).ToList();

    private void Raise(Guid deviceId)
    {
        DeckChanged?.Invoke(deviceId);
        Changed?.Invoke();
    }

    private void RaiseMany(IReadOnlyCollection<Guid> devices)
    {
        foreach (var id in devices) DeckChanged?.Invoke(id);
        Changed?.Invoke();
    }
}
