using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Net;

namespace PelvaLia.Core.Suite;

/// <summary>Finds SnapPresenter computers on the local network over mDNS, so a computer can be picked
/// from a list rather than typed in. Finding a computer does not pair it; pairing still runs on its own.</summary>
public sealed class SnapPresenterDiscovery : IDisposable
{
    /// <summary>The DNS-SD service type SnapPresenter publishes.</summary>
    public const string ServiceType = "_snappresenter-bridge._tcp";

    private readonly Func<IMdnsBrowser>? _factory;
    private IMdnsBrowser? _browser;
    private readonly object _gate = new();
    private readonly Dictionary<string, DiscoveredPresenter> _found = new();

    /// <summary>Builds the discovery over an mDNS browser factory, or (for a build without one) none at all.</summary>
    public SnapPresenterDiscovery(Func<IMdnsBrowser>? factory = null)
    {
        _factory = factory;
    }

    /// <summary>Fires on every change to the set of found computers (and on stop): the UI re-reads Found.</summary>
    public event Action? Changed;

    /// <summary>The computers found so far, ordered by display name for a stable list.</summary>
    public IReadOnlyList<DiscoveredPresenter> Found
    {
        get
        {
            lock (_gate)
            {
                // This returns a sorted copy, so callers can enumerate it while the browser keeps
                // adding.
                return _found.Values.OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
            }
        }
    }

    /// <summary>Begins browsing, once; without a browser factory it does nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // If already browsing or there is no factory, a second Start does nothing.
            if (_browser is not null || _factory is null)
            {
                return;
            }
            // A throwing factory leaves _browser null, so a later Start tries again.
            try { _browser = _factory(); } catch (Exception) { return; }
            _browser.ServiceFound += Found_;
            _browser.ServiceLost += Lost;
        }
        // The browser is started outside the lock. If this throws, the browser stays assigned, so
        // Start is not retried until Stop.
        try { _browser.Start(); } catch (Exception) { /* best-effort */ }
    }

    /// <summary>Re-runs the browse so a computer that dropped off the network and came back is found again.</summary>
    public void Refresh()
    {
        try { _browser?.Refresh(); } catch (Exception) { /* best-effort */ }
    }

    /// <summary>Stops browsing and forgets what was found.</summary>
    public void Stop()
    {
        IMdnsBrowser? browser;
        lock (_gate)
        {
            // Taking and clearing the browser under the lock means a concurrent Start sees none.
            // Unhooking and disposing happen after.
            browser = _browser;
            _browser = null;
            _found.Clear();
        }
        if (browser is null)
        {
            return;
        }
        browser.ServiceFound -= Found_;
        browser.ServiceLost -= Lost;
        browser.Dispose();
        // This is raised only when a browser was running.
        Changed?.Invoke();
    }

    public void Dispose() => Stop();

    /// <summary>Maps a DNS-SD service record to the computer it names: an IPv4 address preferred, else the
    /// first address resolved, else the host name. Null when the record names no usable endpoint. The
    /// identity and name prefer the TXT record's "id" and "name", else the instance name.</summary>
    public static DiscoveredPresenter? Map(MdnsServiceInfo info)
    {
        // An address with no colon is taken as IPv4, since IPv6 literals always contain one.
        var host = info.Addresses.FirstOrDefault(a => !a.Contains(':'))
            ?? info.Addresses.FirstOrDefault()
            ?? info.Host;
        // A record with no host or with port 0 is left out of the list.
        if (string.IsNullOrEmpty(host) || info.Port <= 0)
        {
            return null;
        }
        var id = info.Txt.GetValueOrDefault("id") is { Length: > 0 } txtId ? txtId : info.InstanceName;
        var name = info.Txt.GetValueOrDefault("name") is { Length: > 0 } txtName ? txtName : info.InstanceName;
        return new(id, name, host, info.Port);
    }

    /// <summary>Records a found computer, replacing any earlier record of the same one, so the list stays
    /// one item per computer.</summary>
    public void Add(DiscoveredPresenter p)
    {
        lock (_gate)
        {
            // Entries are keyed by Id, so a computer announced again replaces its entry. Changed
            // fires even when nothing differs.
            _found[p.Id] = p;
        }
        Changed?.Invoke();
    }

    /// <summary>Maps and records a computer the browser found.</summary>
    private void Found_(MdnsServiceInfo info)
    {
        if (Map(info) is { } p)
        {
            Add(p);
        }
    }

    private void Lost(MdnsServiceInfo info)
    {
        bool changed;
        lock (_gate)
        {
            var id = info.Txt.GetValueOrDefault("id") is { Length: > 0 } txtId ? txtId : info.InstanceName;
            // The short-circuit removes at most one entry: by the TXT id first, else by the
            // instance name.
            changed = _found.Remove(id) || _found.Remove(info.InstanceName);
        }
        if (changed)
        {
            Changed?.Invoke();
        }
    }
}
