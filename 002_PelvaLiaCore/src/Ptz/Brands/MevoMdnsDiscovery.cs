/*
 * Runs one mDNS browser per Mevo service type and keeps the cameras found in a map keyed by an id
 * built from service type and instance name. Browser found and lost callbacks update that map
 * under the lock and raise Changed. Start does nothing while browsers exist; Stop unhooks and
 * disposes them and empties the map.
 */
using PelvaLia.Core.Net;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// mDNS discovery on top of the shared own-responder browser
/// (<see cref="MdnsBrowser"/>) — the service types live in
/// <see cref="MevoProtocol.ServiceTypes"/>.
/// </summary>
public sealed class MevoMdnsDiscovery : IMevoDiscovery, IDisposable
{
    private readonly Func<string, IMdnsBrowser> _factory;
    private readonly object _gate = new();
    private readonly Dictionary<string, MevoDiscoveredCamera> _cameras = new();
    private List<IMdnsBrowser>? _browsers;

    public MevoMdnsDiscovery(Func<string, IMdnsBrowser>? browserFactory = null)
    {
        _factory = browserFactory ?? (type => new MdnsBrowser(type));
    }

    /// <summary>
    /// Fires on every change, on a background thread — marshal to the UI thread if
    /// consumers need it.
    /// </summary>
    public event Action? Changed;

    public IReadOnlyList<MevoDiscoveredCamera> Cameras
    {
        // Returns a new sorted list, so callers can enumerate it while callbacks keep changing the
        // map.
        get { lock (_gate) return _cameras.Values.OrderBy(c => c.Id, StringComparer.Ordinal).ToList(); }
    }

    public void Start()
    {
        lock (_gate)
        {
            // Claiming _browsers inside the lock makes a second Start return early; browsers are
            // then built and started outside it.
            if (_browsers != null) return;
            _browsers = new List<IMdnsBrowser>();
        }
        foreach (var type in MevoProtocol.ServiceTypes)
        {
            var browser = _factory(type);
            browser.ServiceFound += OnFound;
            browser.ServiceLost += OnLost;
            lock (_gate) _browsers.Add(browser);
            browser.Start();
        }
    }

    public void Stop()
    {
        List<IMdnsBrowser>? browsers;
        lock (_gate)
        {
            browsers = _browsers;
            _browsers = null;
            _cameras.Clear();
        }
        if (browsers == null) return;
        foreach (var b in browsers)
        {
            b.ServiceFound -= OnFound;
            b.ServiceLost -= OnLost;
            b.Dispose();
        }
        // Changed is raised only if browsers were running, after the map was cleared.
        Changed?.Invoke();
    }

    public void Dispose() => Stop();

    private void OnFound(MdnsServiceInfo info)
    {
        var id = MevoDiscoveredCamera.MakeId(info.ServiceType, info.InstanceName);
        var name = info.InstanceName;
        // The first resolved address is preferred, then a non-empty host name, else null; a port
        // of 0 becomes null.
        var address = info.Addresses.FirstOrDefault();
        address ??= info.Host.Length > 0 ? info.Host : null;
        var port = info.Port > 0 ? info.Port : (int?)null;
        var cam = new MevoDiscoveredCamera(id, name, address, port, MevoTxtInfo.Parse(info.Txt));
        // A repeated announcement with the same id replaces the entry instead of adding another.
        lock (_gate) _cameras[cam.Id] = cam;
        Changed?.Invoke();
    }

    private void OnLost(MdnsServiceInfo info)
    {
        bool removed;
        lock (_gate) removed = _cameras.Remove(MevoDiscoveredCamera.MakeId(info.ServiceType, info.InstanceName));
        // Changed fires only when an entry was actually removed.
        if (removed) Changed?.Invoke();
    }
}
