using System.Globalization;
using System.Net.Sockets;

namespace PelvaLia.Core.Suite;

/// <summary>
/// The peer-to-peer callout mesh
/// =============================
/// Every StudioConnect app that adopts the suite keeps a link to every
/// other one it discovers, and Scripture callouts, clears and other
/// StudioConnect messages flow over those links. There is no central
/// broker to forget to start.
///
/// <para>
/// Each instance advertises and browses <c>_studioconnect._tcp</c>
/// (plain) and <c>_studioconnect-tls._tcp</c> (PSK-TLS) and dials the
/// peers it finds, as <c>StudioConnectTls.ChooseDial</c> decides:
/// the TLS service when a pairing secret for the peer's app is on
/// file, otherwise the plain one when that is allowed.
/// </para>
///
/// <para>
/// The once-per-callout guard (<see cref="RememberSeen"/>) is what
/// stops an all-to-all mesh from looping: a callout is handled only
/// the first time its <c>calloutId</c> is seen, and the origin
/// instance drops its own echo.
/// </para>
/// </summary>
public sealed class ScriptureMesh : IDisposable
{
    private readonly SuiteOptions _options;
    private readonly string _appName;
    private readonly Func<string, PelvaLia.Core.Net.IMdnsBrowser> _browserFactory;
    private readonly Func<string, string, int, PelvaLia.Core.Net.IMdnsAdvertiser>? _advertiserFactory;
    private readonly StudioConnectTlsStatus _status;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    private readonly SuiteChallengeLedger _ledger;

    private SuiteListener? _plainListener;
    private SuiteListener? _tlsListener;
    private PelvaLia.Core.Net.IMdnsAdvertiser? _plainAd;
    private PelvaLia.Core.Net.IMdnsAdvertiser? _tlsAd;
    private PelvaLia.Core.Net.IMdnsBrowser? _plainBrowser;
    private PelvaLia.Core.Net.IMdnsBrowser? _tlsBrowser;
    private bool _started;

    private readonly object _gate = new();
    private readonly string _instanceId = Guid.NewGuid().ToString().ToUpperInvariant();
    private readonly Dictionary<Guid, Conn> _conns = new();
    private readonly HashSet<string> _dialing = [];
    private readonly Dictionary<string, PelvaLia.Core.Net.MdnsServiceInfo> _plain = [];
    private readonly Dictionary<string, PelvaLia.Core.Net.MdnsServiceInfo> _tls = [];
    /// <summary>
    /// mDNS instance names whose TLS handshake was refused with
    /// something resembling a key mismatch. While a name is in this
    /// set, a continued TLS advertisement does not cause a TLS re-dial
    /// from <see cref="ReconcileDials"/>. <see cref="PairingsChanged"/>
    /// clears the set.
    /// </summary>
    private readonly HashSet<string> _tlsRefused = [];
    private readonly List<string> _seen = [];
    private readonly HashSet<string> _seenSet = [];

    private readonly CancellationTokenSource _cts = new();

    public ScriptureMesh(
        string appName,
        SuiteOptions options,
        Func<string, PelvaLia.Core.Net.IMdnsBrowser> browserFactory,
        StudioConnectTlsStatus status,
        Func<string, string, int, PelvaLia.Core.Net.IMdnsAdvertiser>? advertiserFactory = null,
        TimeProvider? time = null,
        Action<string>? log = null)
    {
        _appName = appName;
        _options = options;
        _browserFactory = browserFactory;
        _advertiserFactory = advertiserFactory;
        _status = status;
        _time = time ?? TimeProvider.System;
        _log = log;
        _ledger = new(options.ChallengeLifetime);
    }

    /// <summary>A peer relayed a Scripture callout.</summary>
    public event Action<MeshScripture>? ScriptureReceived;
    /// <summary>A peer relayed a clear; the callout id need not
    /// be one this app has seen itself.</summary>
    public event Action<string, string>? Cleared;
    /// <summary>The number of open connections changed.</summary>
    public event Action<int>? PeersChanged;

    /// <summary>
    /// Some other StudioConnect message arrived, with its connection
    /// and type—the seam by which other features ride the same mesh.
    /// </summary>
    public event Action<Guid, string, IReadOnlyDictionary<string, string>>? UnhandledMessage;

    /// <summary>
    /// A peer identified itself—fired when the <c>hello</c> a peer
    /// sends on connect names it, or names it differently than before.
    /// </summary>
    public event Action<Guid, string>? PeerIdentified;

    /// <summary>
    /// A peer connection closed.
    /// </summary>
    public event Action<Guid>? ConnectionClosed;

    /// <summary>
    /// The pairing secret for a peer app name; null means "not paired
    /// with a peer of that name"—its TLS service is not dialled and a
    /// hello claiming that name on the TLS listener is refused.
    /// </summary>
    public Func<string, byte[]?>? PairingSecretProvider { get; set; }

    /// <summary>
    /// Every secret on file, for the accepting side's handshake:
    /// which peer is on the other end is not known until its
    /// encrypted hello arrives.
    /// </summary>
    public Func<IReadOnlyList<(string AppName, byte[] Secret)>>? AllPairingsProvider { get; set; }

    /// <summary>
    /// Extra hello payload entries for a connection, given the peer
    /// key of a dialled connection (null for an accepted TLS one);
    /// they never replace the <c>name</c> entry.
    /// </summary>
    public Func<string, IReadOnlyDictionary<string, string>>? HelloPayloadProvider { get; set; }

    /// <summary>
    /// Answers a peer's <c>pairChallenge</c> on a dialled TLS link:
    /// given the peer's key and the challenge payload, returns the
    /// message to send, or null when there is no answer, in which
    /// case the challenge is passed on to <see cref="UnhandledMessage"/>.
    /// </summary>
    public Func<string, IReadOnlyDictionary<string, string>, (string Type, IReadOnlyDictionary<string, string> Payload)?>? LinkChallengeResponder { get; set; }

    public int PeerCount { get { lock (_gate) return _conns.Count; } }

    /// <summary>
    /// The names the currently connected peers gave in their hello.
    /// </summary>
    public IReadOnlySet<string> PeerAppNames
    {
        get
        {
            // Peers that have not yet sent a hello have no name and are left out.
            lock (_gate) return _conns.Values.Select(c => c.PeerName).OfType<string>().ToHashSet();
        }
    }

    public string InstanceName => _appName + "#" + _instanceId;
    /// <summary>
    /// Both ports read 0 before Start or after Stop.
    /// </summary>
    public int PlainPort => _plainListener?.Port ?? 0;
    public int TlsPort => _tlsListener?.Port ?? 0;

    /// <summary>
    /// Open both listeners, advertise, and start browsing both the
    /// plain and the TLS service.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            // A second Start is a no-op. Stop clears the flag, so the mesh can be started again.
            if (_started)
            {
                return;
            }

            _started = true;
        }

        // Port 0 lets the OS pick a free port, and the advertisement uses the port actually bound.
        var plainListener = new SuiteListener(client => _ = AcceptPlainAsync(client), _options.ListenAddress, 0);
        _plainListener = plainListener;
        _plainAd = _advertiserFactory?.Invoke("_studioconnect._tcp", InstanceName, plainListener.Port);

        // A TLS listener that fails to start is recorded as a status failure rather than thrown,
        // so the plain side keeps running.
        StartTlsListener();

        _plainBrowser = _browserFactory("_studioconnect._tcp");
        _tlsBrowser = _browserFactory("_studioconnect-tls._tcp");
        _plainBrowser.ServiceFound += info => OnFound(_plain, info);
        _plainBrowser.ServiceLost += info => OnLost(_plain, info);
        _tlsBrowser.ServiceFound += info => OnFound(_tls, info);
        _tlsBrowser.ServiceLost += info => OnLost(_tls, info);
        _plainBrowser.Start();
        _tlsBrowser.Start();
    }

    public void Stop()
    {
        lock (_gate)
        {
            _started = false;
        }

        _plainBrowser?.Dispose();
        _plainBrowser = null;
        _tlsBrowser?.Dispose();
        _tlsBrowser = null;
        _plainAd?.Dispose();
        _plainAd = null;
        _tlsAd?.Dispose();
        _tlsAd = null;
        _plainListener?.Dispose();
        _plainListener = null;
        _tlsListener?.Dispose();
        _tlsListener = null;

        List<Conn> closing;
        lock (_gate)
        {
            // The connections are copied under the lock and disposed outside it, as in
            // ReconcileDials.
            closing = [.. _conns.Values];
            _plain.Clear();
            _tls.Clear();
            _dialing.Clear();
        }

        foreach (var c in closing)
        {
            c.Link.Dispose();
        }
    }

    private void StartTlsListener()
    {
        try
        {
            var tlsListener = new SuiteListener(client => _ = AcceptTlsAsync(client), _options.ListenAddress, 0);
            _tlsListener = tlsListener;
            // Any earlier TLS advertisement is dropped first, because a restarted listener binds a
            // new port.
            _tlsAd?.Dispose();
            _tlsAd = _advertiserFactory?.Invoke("_studioconnect-tls._tcp", InstanceName, tlsListener.Port);
        }
        catch (Exception ex)
        {
            _status.RecordFailure("this app", $"the secure listener could not start ({ex.Message})");
        }
    }

    /// <summary>
    /// Pairing changed (a ceremony just saved or deleted one): restart
    /// the TLS listener, and re-evaluate which services a connection
    /// could be dialled on.
    /// </summary>
    public void PairingsChanged()
    {
        lock (_gate)
        {
            // The refusal latch is cleared even when stopped, so a later Start dials TLS afresh.
            _tlsRefused.Clear();

            if (!_started)
            {
                return;
            }
        }

        _tlsListener?.Dispose();
        _tlsListener = null;
        StartTlsListener();
        ReconcileDials();
    }

    private void OnFound(Dictionary<string, PelvaLia.Core.Net.MdnsServiceInfo> table, PelvaLia.Core.Net.MdnsServiceInfo info)
    {
        // Own announcements are recognised by the "#" + instance id suffix of InstanceName.
        if (info.InstanceName.EndsWith("#" + _instanceId, StringComparison.Ordinal))
        {
            return; // this instance's own announcement
        }

        lock (_gate)
        {
            table[info.InstanceName] = info;
        }

        ReconcileDials();
    }

    private void OnLost(Dictionary<string, PelvaLia.Core.Net.MdnsServiceInfo> table, PelvaLia.Core.Net.MdnsServiceInfo info)
    {
        lock (_gate)
        {
            table.Remove(info.InstanceName);
        }

        ReconcileDials();
    }

    /// <summary>
    /// Replace both known-service tables at once, as
    /// <see cref="ReconcileDials"/> wants a consistent snapshot.
    /// </summary>
    public void SetServices(IEnumerable<PelvaLia.Core.Net.MdnsServiceInfo> plain, IEnumerable<PelvaLia.Core.Net.MdnsServiceInfo> tls)
    {
        lock (_gate)
        {
            _plain.Clear();
            foreach (var i in plain.Where(s => !s.InstanceName.EndsWith("#" + _instanceId)))
            {
                _plain[i.InstanceName] = i;
            }

            _tls.Clear();
            foreach (var i in tls.Where(s => !s.InstanceName.EndsWith("#" + _instanceId)))
            {
                _tls[i.InstanceName] = i;
            }
        }

        ReconcileDials();
    }

    /// <summary>
    /// Decide, for every known peer, which service to dial; close plain
    /// links to peers that should no longer be reached in plain, and
    /// start the dials that are not already running.
    /// </summary>
    public void ReconcileDials()
    {
        var toDial = new List<(string Key, string Name, string App, PelvaLia.Core.Net.MdnsServiceInfo Endpoint, byte[]? Secret)>();
        var stale = new List<string>();

        lock (_gate)
        {
            // The union covers peers seen on only one service, and ToList snapshots the keys.
            foreach (var name in _plain.Keys.Union(_tls.Keys).ToList())
            {
                var app = StudioConnectTls.AppName(name);
                var secret = PairingSecretProvider?.Invoke(app);
                var choice = StudioConnectTls.ChooseDial(secret is not null, _tls.ContainsKey(name), _plain.ContainsKey(name), _options.RequireEncrypted);
                // A failed key exchange sets this latch (DialAsync);
                // while it holds, a continued TLS advertisement must
                // not cause a re-dial.
                if (choice == StudioConnectTls.DialChoice.Tls && _tlsRefused.Contains(name))
                    choice = StudioConnectTls.DialChoice.None;

                // Any peer not meant to be reached in plain has its plain link closed below. For
                // example, once a pairing appears for a peer, its plain link is superseded by the
                // TLS dial.
                if (choice != StudioConnectTls.DialChoice.Plain)
                {
                    stale.Add("plain:" + name);
                }

                switch (choice)
                {
                    // A TLS choice with no TLS entry for the name dials nothing.
                    case StudioConnectTls.DialChoice.Tls when _tls.TryGetValue(name, out var endpoint):
                        // The _dialing key stops a second dial while one is in flight or
                        // connected. It is removed when the dial fails or its connection ends.
                        if (_dialing.Add("tls:" + name))
                        {
                            toDial.Add(("tls:" + name, name, app, endpoint, secret));
                        }

                        break;
                    case StudioConnectTls.DialChoice.Plain when _plain.TryGetValue(name, out var endpoint):
                        if (_dialing.Add("plain:" + name))
                        {
                            toDial.Add(("plain:" + name, name, app, endpoint, null));
                        }

                        break;
                }
            }
        }

        // Links are disposed outside _gate. Ending a link completes its RunAsync, whose cleanup
        // takes _gate itself.
        foreach (var key in stale)
        {
            List<Conn> superseded;
            lock (_gate)
            {
                superseded = _conns.Values.Where(c => c.DialKey == key).ToList();
            }

            foreach (var c in superseded)
            {
                c.Link.Dispose();
            }
        }

        foreach (var d in toDial)
        {
            _ = DialAsync(d.Key, d.Name, d.App, d.Endpoint, d.Secret);
        }
    }

    private async Task DialAsync(string key, string name, string app, PelvaLia.Core.Net.MdnsServiceInfo endpoint, byte[]? secret)
    {
        SuiteLink link;
        try
        {
            link = await SuiteTransport.DialAsync(endpoint, secret, _appName, _options.TlsHandshakeTimeout, () => (uint)_options.MaxFrameBytes, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_cts.IsCancellationRequested)
        {
            lock (_gate)
            {
                _dialing.Remove(key);
            }

            if (ex is SuiteTlsHandshakeException handshake)
            {
                _status.RecordFailure(app, handshake.Reason);
                // A failed TLS key exchange arms the downgrade guard
                // for this name, so a continued TLS advertisement is
                // not dialled again until the pairings change.
                if (handshake.Reason.Contains("PSK") || handshake.Reason.Contains("MAC"))
                {
                    lock (_gate) { _tlsRefused.Add(name); }
                }
            }
            else
            {
                _log?.Invoke("Mesh dial to " + name + " failed: " + ex.Message);
            }

            // Only dials made with a secret schedule a retry. A failed plain dial waits for the
            // next discovery change or reconcile.
            if (secret is not null)
            {
                ScheduleReconcile();
            }

            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The app part of the instance name becomes PeerKey, which Handle uses to look up the
        // pairing secret.
        var conn = new Conn(Guid.NewGuid(), link, secret is not null, accepted: false, peerKey: app, dialKey: key);
        if (secret is not null)
        {
            // A dialled TLS link that completed the PSK handshake counts as verified without a
            // challenge.
            conn.Verified = true; // the PSK was the proof
            _status.RecordSecured(app);
        }

        await RunAsync(conn).ConfigureAwait(false);
    }

    /// <summary>
    /// The delay uses _time, so the retry follows the injected clock. Dispose cancels the wait
    /// through _cts, and then no reconcile runs.
    /// </summary>
    private void ScheduleReconcile() => _ = Task.Run(async () =>
    {
        try
        {
            await Task.Delay(_options.TlsReconnectDelay, _time, _cts.Token).ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        ReconcileDials();
    });

    private async Task AcceptPlainAsync(TcpClient client)
    {
        client.NoDelay = true;
        var link = new SuiteLink(client.GetStream(), isEncrypted: false, () => (uint)_options.MaxFrameBytes);
        await RunAsync(new Conn(Guid.NewGuid(), link, tls: false, accepted: true, peerKey: null, dialKey: null)).ConfigureAwait(false);
    }

    private async Task AcceptTlsAsync(TcpClient client)
    {
        SuiteLink link;
        // The remote endpoint is captured before the handshake, for the failure record.
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "a peer";
        try
        {
            // Without a provider the handshake is given an empty pairing list.
            link = await SuiteTransport.AcceptTlsAsync(client, AllPairingsProvider?.Invoke() ?? [], _options.TlsHandshakeTimeout, () => (uint)_options.MaxFrameBytes).ConfigureAwait(false);
        }
        catch (SuiteTlsHandshakeException ex)
        {
            _status.RecordFailure(remote, ex.Reason);
            return;
        }
        catch (Exception)
        {
            return; // Peer vanished mid-handshake; nothing to record.
        }

        // Which pairing the peer holds is unknown until its hello
        // arrives; the connection stands unverified until it answers
        // the link challenge, and is dropped if it has not done so
        // within the handshake timeout.
        var conn = new Conn(Guid.NewGuid(), link, tls: true, accepted: true, peerKey: null, dialKey: null);
        // This timer runs beside RunAsync. It drops the link only if it is still open and
        // unverified once the handshake timeout elapses.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_options.TlsHandshakeTimeout, _time, _cts.Token).ConfigureAwait(false);
            }
            catch
            {
                return; // Closing.
            }

            bool verified;
            lock (_gate)
            {
                verified = conn.Verified;
            }

            if (!verified && !link.IsClosed)
            {
                // Before a hello arrives, Label reads "an unnamed peer", since an accepted link
                // has no PeerKey.
                RejectLink(conn, conn.Label, $"it did not prove its pairing within {(int)_options.TlsHandshakeTimeout.TotalSeconds} seconds");
            }
        });
        await RunAsync(conn).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops a link that failed its pairing proof, recording why.
    /// </summary>
    private void RejectLink(Conn conn, string claimedName, string reason)
    {
        _status.RecordFailure(claimedName, reason);
        conn.Link.Dispose();
    }

    private async Task RunAsync(Conn conn)
    {
        lock (_gate)
        {
            // The connection is registered before hello is sent, so PeerCount and broadcasts
            // include it from the start.
            _conns[conn.Id] = conn;
        }

        PeersChanged?.Invoke(PeerCount);
        conn.Link.Send(HelloMessage(conn));

        await conn.Link.RunAsync(message => Handle(conn, message)).ConfigureAwait(false);

        lock (_gate)
        {
            _conns.Remove(conn.Id);
            if (conn.DialKey is not null)
            {
                _dialing.Remove(conn.DialKey);
            }
        }

        if (conn.Tls)
        {
            // Only TLS links have their closing recorded in the status.
            _status.RecordClosed(conn.Label);
        }

        PeersChanged?.Invoke(PeerCount);
        ConnectionClosed?.Invoke(conn.Id);
        // Only dialled TLS links redial after closing. Accepted links wait for the peer to dial
        // again, and plain links wait for discovery.
        if (conn.DialKey is not null && conn.Tls)
        {
            ScheduleReconcile(); // A TLS link closed; try it again per policy.
        }
    }

    private SuiteMessage HelloMessage(Conn conn)
    {
        var payload = new Dictionary<string, string>
        {
            ["name"] = _appName,
        };

        // PeerKey, not PeerName: an accepted TLS link does not yet
        // know which pairing its peer holds.
        var extra = HelloPayloadProvider?.Invoke(conn.Accepted && conn.Tls ? null : conn.PeerKey);
        if (extra is not null)
        {
            foreach (var (key, value) in extra)
            {
                // TryAdd keeps the mesh's own "name" entry when the provider also supplies one.
                payload.TryAdd(key, value);
            }
        }

        return SuiteMessage.Create("hello", payload);
    }

    private bool MaySendContent(Conn conn) =>
        StudioConnectTls.MaySendContent(conn.Tls, _options.RequireEncrypted);

    /// <summary>
    /// Send one callout to every connected peer, and remember it so
    /// the mesh's own echo is dropped.
    /// </summary>
    public void Announce(MeshScripture s)
    {
        // The id is remembered before sending, so the copy relayed back by peers is dropped as
        // already seen.
        RememberSeen(s.CalloutId);
        var message = SuiteMessage.Create("scriptureAnnouncement", new Dictionary<string, string>
        {
            ["reference"] = s.Reference,
            ["version"] = s.Version,
            ["text"] = s.Text,
            ["book"] = s.Book,
            ["chapter"] = s.Chapter.ToString(CultureInfo.InvariantCulture),
            ["startVerse"] = s.StartVerse.ToString(CultureInfo.InvariantCulture),
            ["endVerse"] = s.EndVerse.ToString(CultureInfo.InvariantCulture),
            ["calloutId"] = s.CalloutId,
            ["source"] = s.Source,
        });
        Broadcast(message);
    }

    public void Clear(string calloutId)
    {
        Broadcast(SuiteMessage.Create("scriptureCleared", new Dictionary<string, string>
        {
            ["calloutId"] = calloutId,
            ["source"] = _appName,
        }));
    }

    private void Broadcast(SuiteMessage message)
    {
        List<Conn> targets;
        lock (_gate)
        {
            // Links on which content may not be sent under the encryption policy are skipped.
            targets = _conns.Values.Where(MaySendContent).ToList();
        }

        foreach (var conn in targets)
        {
            conn.Link.Send(message);
        }
    }

    /// <summary>
    /// Send one arbitrary StudioConnect message to one connected
    /// peer. Ceremony messages always go; anything else only where
    /// content may be sent on that link.
    /// </summary>
    public void SendRaw(string type, IReadOnlyDictionary<string, string> payload, Guid linkId)
    {
        Conn? conn;
        lock (_gate)
        {
            _conns.TryGetValue(linkId, out conn);
        }

        if (conn is null)
        {
            return;
        }

        // Ceremony messages bypass the content policy so pairing can proceed on an unencrypted
        // link.
        if (!StudioConnectTls.IsCeremony(type) && !MaySendContent(conn))
        {
            return;
        }

        conn.Link.Send(SuiteMessage.Create(type, payload));
    }

    /// <summary>
    /// True the first time a callout id is seen, false thereafter—the
    /// relay loop guard.
    /// </summary>
    public bool RememberSeen(string id)
    {
        lock (_gate)
        {
            if (!_seenSet.Add(id))
            {
                return false;
            }

            _seen.Add(id);
            // The list keeps arrival order so the oldest id is evicted first, and the set gives
            // constant-time lookup. With a limit of 3, adding a fourth id forgets the first, and
            // that id would then be accepted again as new.
            if (_seen.Count > _options.MeshSeenCalloutLimit)
            {
                _seenSet.Remove(_seen[0]);
                _seen.RemoveAt(0);
            }

            return true;
        }
    }

    private void Handle(Conn conn, SuiteMessage message)
    {
        var p = message.Payload;
        // A dialled link knows its peer from discovery (the app part of the instance name). An
        // accepted link only learns it from the hello name.
        var linkPeer = conn.PeerKey ?? conn.PeerName;

        // The admission rule: what a link may deliver depends on its
        // encryption, the name it claims, whether that name is paired,
        // and whether it is verified.
        if (!StudioConnectTls.Admits(
            message.Type,
            conn.Tls,
            conn.PeerName is not null,
            linkPeer is not null && PairingSecretProvider?.Invoke(linkPeer) is not null,
            _options.RequireEncrypted,
            conn.Verified))
        {
            return;
        }

        switch (message.Type)
        {
            case "hello":
                if (!p.TryGetValue("name", out var name))
                {
                    return;
                }

                // A repeated hello with the same name raises no events. ChallengeLink ignores a
                // repeat once a challenge is pending or the link is verified.
                var changed = conn.PeerName != name;
                if (changed && conn.Accepted && conn.Tls && conn.PeerName is not null)
                {
                    RejectLink(conn, name, "it claimed a different name after its first hello");
                    return;
                }

                conn.PeerName = name;
                if (conn.Accepted && conn.Tls)
                {
                    ChallengeLink(conn, name);
                }

                if (changed)
                {
                    PeersChanged?.Invoke(PeerCount);
                    PeerIdentified?.Invoke(conn.Id, name);
                }

                break;
            case "pairResponse" when conn.Accepted && conn.Tls:
                VerifyLinkAnswer(conn, p);
                break;
            case "pairChallenge" when !conn.Accepted && conn.Tls:
                {
                    var plinkPeer = conn.PeerKey;
                    // This matches only a non-null tuple. Without a responder or a known peer key,
                    // the challenge goes to UnhandledMessage.
                    if (plinkPeer is not null && LinkChallengeResponder?.Invoke(plinkPeer, p) is (var rt, var rp))
                    {
                        conn.Link.Send(SuiteMessage.Create(rt, rp));
                        break;
                    }

                    UnhandledMessage?.Invoke(conn.Id, message.Type, p);
                }

                break;
            case "scriptureAnnouncement":
                if (!p.TryGetValue("reference", out var reference))
                {
                    return;
                }

                // Peers may omit the callout id; generate a local one
                // instead and keep loop prevention for announcements
                // that do carry an id.
                var calloutId = p.GetValueOrDefault("calloutId") ?? Guid.NewGuid().ToString().ToUpperInvariant();
                // Handling each id only once is what keeps the all-to-all mesh from relaying a
                // callout in circles.
                if (!RememberSeen(calloutId))
                {
                    return;
                }

                ScriptureReceived?.Invoke(new MeshScripture(
                    reference,
                    p.GetValueOrDefault("version") ?? "KJV",
                    p.GetValueOrDefault("text") ?? "",
                    p.GetValueOrDefault("book") ?? "",
                    Int(p, "chapter"),
                    Int(p, "startVerse"),
                    Int(p, "endVerse"),
                    calloutId,
                    p.GetValueOrDefault("source") ?? ""));
                break;
            case "scriptureCleared":
                // Missing fields are passed on as empty strings.
                Cleared?.Invoke(p.GetValueOrDefault("calloutId") ?? "", p.GetValueOrDefault("source") ?? "");
                break;
            default:
                UnhandledMessage?.Invoke(conn.Id, message.Type, p);
                break;
        }
    }

    /// <summary>
    /// The accepting side's half of the link challenge: an unverified
    /// connection that claims a pairing we hold is sent a nonce to
    /// answer. A claim with nothing on file is refused outright: there
    /// is no secret to prove it with.
    /// </summary>
    private void ChallengeLink(Conn conn, string claimedName)
    {
        // Each connection gets at most one challenge. A verified link is never challenged again.
        if (conn.Verified || conn.Challenge is not null)
        {
            return;
        }

        // This covers a missing provider as well as a missing secret: both reject.
        if (PairingSecretProvider?.Invoke(claimedName) is null)
        {
            RejectLink(conn, claimedName, "it claimed a name with no pairing on file");
            return;
        }

        var challenge = _ledger.Issue(SuiteCapability.Display);
        conn.Challenge = challenge.Nonce;
        conn.Link.Send(SuiteMessage.Create("pairChallenge", new Dictionary<string, string>
        {
            ["nonce"] = Convert.ToBase64String(challenge.Nonce),
            ["capabilities"] = 3.ToString(CultureInfo.InvariantCulture),
        }));
    }

    /// <summary>
    /// Checks a peer's <c>pairResponse</c> to the challenge issued by
    /// <see cref="ChallengeLink"/>: the link is verified when the
    /// answer redeems the nonce against the claimed name's secret, and
    /// dropped otherwise.
    /// </summary>
    private void VerifyLinkAnswer(Conn conn, IReadOnlyDictionary<string, string> p)
    {
        var name = conn.PeerName;
        var nonce = conn.Challenge;
        byte[]? answer = null;
        try
        {
            if (p.TryGetValue("answer", out var encoded))
            {
                answer = Convert.FromBase64String(encoded);
            }
        }
        catch (FormatException)
        {
            // A malformed answer fails like a wrong one.
        }

        // Every piece must be present and the echoed nonce must match the one issued on this
        // connection. Otherwise the link is dropped before the ledger is consulted.
        if (name is null || nonce is null || p.GetValueOrDefault("nonce") != Convert.ToBase64String(nonce) || answer is null || PairingSecretProvider?.Invoke(name) is not { } secret)
        {
            RejectLink(conn, name ?? "an unnamed peer", "its answer was malformed");
            return;
        }

        // The nonce is cleared before redeeming, so a second pairResponse finds no challenge and
        // is rejected as malformed.
        conn.Challenge = null; // One shot, right or wrong.
        var result = _ledger.Redeem(nonce, answer, new SuitePairing(name, SuiteCapability.Display, secret));
        if (result.IsSuccess)
        {
            conn.Verified = true;
            _status.RecordSecured(name);
        }
        else
        {
            RejectLink(conn, name, "it failed to prove the pairing it claimed");
        }
    }

    /// <summary>
    /// Stops the mesh and cancels its pending dials and timers.
    /// </summary>
    public void Dispose()
    {
        // Stop closes listeners and links first; cancelling then ends pending dials and timers.
        Stop();
        _cts.Cancel();
    }

    private sealed class Conn
    {
        public Conn(Guid id, SuiteLink link, bool tls, bool accepted, string? peerKey, string? dialKey)
        {
            Id = id;
            Link = link;
            Tls = tls;
            Accepted = accepted;
            PeerKey = peerKey;
            DialKey = dialKey;
        }

        public Guid Id { get; }
        public SuiteLink Link { get; }
        public bool Tls { get; }
        public bool Accepted { get; }
        public string? PeerKey { get; }
        public string? DialKey { get; }
        public string? PeerName { get; set; }
        public bool Verified { get; set; }
        public byte[]? Challenge { get; set; }
        /// <summary>
        /// The label prefers the dialled peer key, then the hello name.
        /// </summary>
        public string Label => PeerKey ?? PeerName ?? "an unnamed peer";
    }

    private static int Int(IReadOnlyDictionary<string, string> p, string key) =>
        int.TryParse(p.GetValueOrDefault(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
