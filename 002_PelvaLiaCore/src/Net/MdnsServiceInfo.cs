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
