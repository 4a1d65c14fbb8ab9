namespace PelvaLia.Core.Companion.Link;

/// Where the ready set survives a relaunch. The protocol layer holds the set in memory and
/// asks the store at admit time, so persistence stays optional. These are sets, so a device
/// id appears at most once in what is saved or loaded.
public interface ICompanionReadyStore {
    /// What the host last recorded.
    IReadOnlySet<Guid> Load();
    /// Records the set.
    void Save(IReadOnlySet<Guid> ready);
}

/// <summary>
/// Load and Save both copy, so later changes to a caller's set never reach the stored one; nothing
/// outlives the process.
/// </summary>
public sealed class InMemoryCompanionReadyStore : ICompanionReadyStore {
    HashSet<Guid> _set = [];
    public IReadOnlySet<Guid> Load() => _set.ToHashSet();
    public void Save(IReadOnlySet<Guid> ready) => _set = [.. ready];
}
