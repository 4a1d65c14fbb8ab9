namespace PelvaLia.Core.Net;

/// <summary>
/// A discovered or advertised service instance, in plain form (the TXT key/value pairs plus as much
/// addressing as was seen).
/// </summary>
public sealed record MdnsServiceInfo(
    string ServiceType,
    string InstanceName,
    string Host,
    IReadOnlyList<string> Addresses,
    int Port,
    IReadOnlyDictionary<string, string> Txt);

/// <summary>Announces one service on the local network until disposed.</summary>
public interface IMdnsAdvertiser : IDisposable
{
    string ServiceType { get; }
    string InstanceName { get; }
    int Port { get; }
}

/// <summary>Watches the local network for instances of one service type.</summary>
public interface IMdnsBrowser : IDisposable
{
    string ServiceType { get; }
    event Action<MdnsServiceInfo>? ServiceFound;
    event Action<MdnsServiceInfo>? ServiceLost;
    void Start();
    /// <summary>Queries the network again now.</summary>
    void Refresh();
}
