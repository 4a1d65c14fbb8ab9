using Makaretu.Dns;

namespace PelvaLia.Core.Net;

/// <summary>
/// Advertises this machine as a service instance over mDNS, with TXT key/value pairs.
/// </summary>
public sealed class MdnsAdvertiser : IMdnsAdvertiser, System.IDisposable
{
    public string ServiceType { get; }
    public string InstanceName { get; }
    public int Port { get; }

    private readonly ServiceDiscovery _discovery;
    private readonly ServiceProfile _profile;
    private bool _disposed;

    /// <param name="serviceType">e.g. "_pelvalia._tcp" (the .local suffix is appended by the client).</param>
    /// <param name="instanceName">This machine's display name.</param>
    /// <param name="port">The TCP port the service listens on.</param>
    /// <param name="txt">Optional TXT key/value pairs (version, hostname, …).</param>
    public MdnsAdvertiser(string serviceType, string instanceName, int port,
        IReadOnlyDictionary<string, string>? txt = null)
    {
        ServiceType = serviceType;
        InstanceName = instanceName;
        Port = port;

        // TXT properties are added before advertising, so the first announcement already carries
        // them.
        _profile = new ServiceProfile(instanceName, serviceType, (ushort)port);
        if (txt != null)
            foreach (var kv in txt)
                _profile.AddProperty(kv.Key, kv.Value);

        _discovery = new ServiceDiscovery();
        // Advertise makes the instance answer queries. Announce also sends it unprompted, so peers
        // that are already listening see it without asking.
        _discovery.Advertise(_profile);
        _discovery.Announce(_profile);
    }

    public void Dispose()
    {
        // Dispose is idempotent, so a second call does nothing.
        if (_disposed)
            return;
        _disposed = true;
        // SAFETY: Unadvertising can race with shutdown; best-effort cleanup.
        try { _discovery.Unadvertise(_profile); } catch { }
        // Disposed only after Unadvertise, which needs the discovery object to send its goodbye.
        _discovery.Dispose();
    }
}
