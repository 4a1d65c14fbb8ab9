using System.Collections.Concurrent;
using Makaretu.Dns;

namespace PelvaLia.Core.Net;

/// <summary>
/// Discovers service instances of a type on the local network, keeping a live set keyed by instance
/// name (discovered on first sight, lost on shutdown).
/// </summary>
public sealed class MdnsBrowser : IMdnsBrowser, System.IDisposable
{
    public string ServiceType { get; }

    public event System.Action<MdnsServiceInfo>? ServiceFound;
    public event System.Action<MdnsServiceInfo>? ServiceLost;

    private readonly ServiceDiscovery _discovery = new();
    private readonly ConcurrentDictionary<string, MdnsServiceInfo> _known = new();
    private readonly string _suffix; // e.g. "._pelvalia._tcp.local"
    private bool _started;
    private bool _disposed;

    public MdnsBrowser(string serviceType)
    {
        ServiceType = serviceType;
        // The trailing dot is trimmed, so "_pelvalia._tcp." and "_pelvalia._tcp" both give
        // "._pelvalia._tcp.local".
        _suffix = "." + serviceType.TrimEnd('.') + ".local";
    }

    public void Start()
    {
        // Guarded so a second Start cannot subscribe the handlers twice and raise every event
        // twice.
        if (_started)
            return;
        _started = true;
        _discovery.ServiceInstanceDiscovered += OnDiscovered;
        _discovery.ServiceInstanceShutdown += OnShutdown;
        // Every answer seen on the network is absorbed, not only replies to our own query,
        // so a peer that announced before we subscribed is still picked up.
        _discovery.Mdns.AnswerReceived += OnAnswer;
        // The query is sent only after the handlers are attached, so early replies are not lost.
        Refresh();
    }

    /// <summary>Query again for instances of the service type.</summary>
    public void Refresh()
    {
        _discovery.QueryServiceInstances(ServiceType);
    }

    private void OnDiscovered(object? sender, ServiceInstanceDiscoveryEventArgs e)
    {
        Absorb(e.Message);

        // Ask for the instance's SRV and TXT records explicitly, so its address, port
        // and properties arrive even when the discovery message did not carry them.
        _discovery.Mdns.SendQuery(e.ServiceInstanceName, DnsClass.IN, DnsType.SRV);
        _discovery.Mdns.SendQuery(e.ServiceInstanceName, DnsClass.IN, DnsType.TXT);
    }

    private void OnAnswer(object? sender, MessageEventArgs e) => Absorb(e.Message);

    private void OnShutdown(object? sender, ServiceInstanceShutdownEventArgs e)
    {
        // This key has to match the one Absorb stores under; both come from the full instance
        // name's ToString.
        var key = e.ServiceInstanceName.ToString();
        if (_known.TryRemove(key, out var info))
            ServiceLost?.Invoke(info);
    }

    private void Absorb(Message message)
    {
        // SRV, TXT and address records may arrive in either section, so both are searched
        // together.
        var records = message.Answers.Concat(message.AdditionalRecords).ToList();

        foreach (var srv in records.OfType<SRVRecord>())
        {
            var instance = srv.Name.ToString();
            // This skips SRV records belonging to other service types.
            if (!instance.EndsWith(_suffix, System.StringComparison.OrdinalIgnoreCase))
                continue;

            // The first label is the display name. For example, "Studio A._pelvalia._tcp.local"
            // gives "Studio A".
            var instanceName = srv.Name.Labels.Count > 0 ? srv.Name.Labels[0] : instance;

            var txt = new Dictionary<string, string>();
            foreach (var t in records.OfType<TXTRecord>().Where(r => r.Name == srv.Name))
                foreach (var s in t.Strings)
                {
                    // Text before the first '=' is the key and the rest is the value. A string
                    // with no key part is stored whole with an empty value. A repeated key keeps
                    // its last value.
                    var eq = s.IndexOf('=');
                    if (eq > 0)
                        txt[s[..eq]] = s[(eq + 1)..];
                    else if (s.Length > 0)
                        txt[s] = string.Empty;
                }

            // Addresses are matched to the SRV target host, not the instance name. The list is
            // empty when this message held no address records for it.
            var addresses = records.OfType<AddressRecord>()
                .Where(r => r.Name == srv.Target)
                .Select(r => r.Address.ToString())
                .Distinct()
                .ToList();

            var info = new MdnsServiceInfo(
                ServiceType, instanceName, srv.Target.ToString().TrimEnd('.'),
                addresses, srv.Port, txt);

            // Every sighting replaces the stored info, so later answers update the address and TXT
            // data, but ServiceFound fires only on first sight.
            var isNew = !_known.ContainsKey(instance);
            _known[instance] = info;
            if (isNew)
                ServiceFound?.Invoke(info);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _discovery.Dispose();
    }
}
