using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PelvaLia.Core.Suite;

/// <summary>Holds this studio's pairings with SnapPresenter computers: the token and PIN of each instance
/// in the secret store, the paired list and the address-to-instance map in preferences.</summary>
public sealed class SnapPresenterPairing
{
    /// <summary>
    /// Token and PIN share this service. The PIN's account is the instance id prefixed "pin:",
    /// which keeps it apart from the token's.
    /// </summary>
    public const string Service = "com.ixdenia.pelvalia.presenter-bridge";
    private const string ClientIdKey = "snapPBClientId";
    private const string AddressMapKey = "snapPBInstanceByAddress";
    private const string PairedKey = "snapPBPairedInstances";

    private readonly ISuitePreferences _prefs;
    private readonly ISuiteSecretStore _secrets;

    public SnapPresenterPairing(ISuitePreferences prefs, ISuiteSecretStore secrets)
    {
        _prefs = prefs;
        _secrets = secrets;
    }

    /// <summary>This studio's identity to every SnapPresenter it pairs with: random once, kept.</summary>
    public string ClientId
    {
        get
        {
            // An empty stored id counts as none and is replaced by a fresh uppercase GUID.
            if (_prefs.GetString(ClientIdKey) is { Length: > 0 } existing)
            {
                return existing;
            }
            var fresh = Guid.NewGuid().ToString().ToUpperInvariant();
            _prefs.SetString(ClientIdKey, fresh);
            return fresh;
        }
    }

    /// <summary>The name a fresh pairing request labels this computer with.</summary>
    public static string ComputerName => Environment.MachineName;

    /// <summary>The token held for a SnapPresenter instance, or null when never paired.</summary>
    public string? Token(string instanceId) => _secrets.Get(Service, instanceId);

    /// <summary>Drops a token and takes the instance off the paired list.</summary>
    public void ForgetToken(string instanceId)
    {
        _secrets.Delete(Service, instanceId);
        Unlist(instanceId);
    }

    /// <summary>The SnapPresenter PIN held beside the token, or null when none was ever saved.</summary>
    public string? Pin(string instanceId) => _secrets.Get(Service, "pin:" + instanceId);

    /// <summary>Drops the held PIN.</summary>
    public void ForgetPin(string instanceId) => _secrets.Delete(Service, "pin:" + instanceId);

    /// <summary>Keeps a token and PIN and lists the instance under its name, so a computer can be
    /// labelled without asking it.</summary>
    public void SavePairing(string instanceId, string token, string pin, string name)
    {
        // The stored value comes first, then service and account.
        _secrets.Set(token, Service, instanceId);
        _secrets.Set(pin, Service, "pin:" + instanceId);
        // Paired is read-only, so a mutable copy is rewritten. Pairing again under a new name
        // replaces the old label.
        var listed = Paired.ToDictionary(p => p.Key, p => p.Value); listed[instanceId] = name;
        _prefs.SetString(PairedKey, JsonSerializer.Serialize(listed));
    }

    /// <summary>The computers this studio is paired with, instance id to last seen name.</summary>
    public IReadOnlyDictionary<string, string> Paired => Read(PairedKey);

    private void Unlist(string instanceId)
    {
        var listed = Paired.ToDictionary(p => p.Key, p => p.Value);
        if (listed.Remove(instanceId))
        {
            _prefs.SetString(PairedKey, JsonSerializer.Serialize(listed));
        }
    }

    /// <summary>Forgets everything about one computer: its token, its listing and its PIN.</summary>
    public void RemovePairing(string instanceId)
    {
        // ForgetToken already takes the instance off the list; the PIN is dropped separately.
        ForgetToken(instanceId);
        ForgetPin(instanceId);
    }

    private Dictionary<string, string> Read(string key)
    {
        try
        {
            // A missing, empty or unreadable value reads as an empty map, so the next save
            // overwrites a corrupt one.
            return _prefs.GetString(key) is { Length: > 0 } json
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new()
                : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Addresses are keyed trimmed and lowercased, as Remember stores them, so " Host.Local" and
    /// "host.local" share one entry.
    /// </summary>
    public string? InstanceIdForAddress(string address)
        => Read(AddressMapKey).GetValueOrDefault(address.Trim().ToLowerInvariant());

    public void Remember(string instanceId, string address)
    {
        var map = Read(AddressMapKey);
        map[address.Trim().ToLowerInvariant()] = instanceId;
        _prefs.SetString(AddressMapKey, JsonSerializer.Serialize(map));
    }

    /// <summary>Whether a host names this machine's loopback: "::1", "localhost" or a 127.x address.</summary>
    public static bool IsLoopbackHost(string host)
    {
        var h = host.Trim().ToLowerInvariant();
        if (h == "::1" || h == "[::1]")
        {
            return true;
        }
        var bare = h.Split(':')[0]; // "localhost:8501" -> "localhost"; an IPv6 literal's first group is hex, never "127."
        return bare == "localhost" || bare.StartsWith("127.", StringComparison.Ordinal);
    }

    /// <summary>Splits a typed address into host and port: a bare host takes the default port, as does a
    /// bare IPv6 literal; bracketed and host:port forms take theirs. Null when there is no host or the
    /// port is out of range.</summary>
    public static (string Host, int Port)? ParseAddress(string raw, int defaultPort)
    {
        var s = raw.Trim();
        if (s.Length == 0)
        {
            return null;
        }
        var host = s;
        var port = defaultPort;
        // Only a leading '[' starts the bracketed form. Index 0 is the '[', so the ']' must come
        // later: "[::1]:8501" gives ("::1", 8501).
        var close = s.StartsWith('[') ? s.IndexOf(']') : -1;
        if (close > 0)
        {
            host = s[1..close];
            var rest = s[(close + 1)..];
            // A missing or unreadable port after the bracket keeps the default.
            if (rest.StartsWith(':') && int.TryParse(rest[1..], out var p)) { port = p; }
        }
        else if (s.Count(c => c == ':') == 1 && int.TryParse(s[(s.LastIndexOf(':') + 1)..], out var p))
        {
            host = s[..s.LastIndexOf(':')]; port = p;
        }
        // ":8501" leaves an empty host. Ports 0, negative or above 65535 are refused.
        if (host.Length == 0 || port <= 0 || port > 65535)
        {
            return null;
        }
        return (host, port);
    }
}
