using System.Collections.Concurrent;

namespace PelvaLia.Core.Platform;

/// <summary>Saved secrets (stream keys, tokens) by key.</summary>
public interface ISecretStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Remove(string key);
}

/// <summary>Secrets held in memory for this run only; used when no protected store is handed in.</summary>
public sealed class InMemorySecretStore : ISecretStore
{
    private readonly ConcurrentDictionary<string, string> _items = new(StringComparer.Ordinal);

    public string? Get(string key) => _items.TryGetValue(key, out var value) ? value : null;
    public void Set(string key, string value) => _items[key] = value;
    public void Remove(string key) => _items.TryRemove(key, out _);
}
