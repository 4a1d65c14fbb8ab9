using System.Collections.Concurrent;

namespace PelvaLia.Core.Suite;

/// <summary>Pairing secrets held in memory for this run only; used when the host's protected store cannot open.</summary>
public sealed class InMemorySuiteSecretStore : ISuiteSecretStore
{
    private readonly ConcurrentDictionary<(string Service, string Account), string> _items = new();

    public string? Get(string service, string account) => _items.TryGetValue((service, account), out var value) ? value : null;

    public bool Set(string value, string service, string account)
    {
        _items[(service, account)] = value;
        return true;
    }

    public void Delete(string service, string account) => _items.TryRemove((service, account), out _);
}
