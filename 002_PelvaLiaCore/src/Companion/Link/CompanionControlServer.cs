using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Companion.Security;
using PelvaLia.Core.Companion.Video;
using PelvaLia.Core.Companion.Wire;
using PelvaLia.Core.Net;

namespace PelvaLia.Core.Companion.Link;

/// <summary>One companion link: who a Studio talks to (contract sections 4, 5, 6.1,
/// 7.6.2). Accepts any number of links on the plaintext port (section 5.1) and, when a
/// Studio identity exists, on the TLS sibling port; wraps each in the length-prefixed
/// framer, runs the shared codec in and out of it, drives the section 7.7.2 heartbeat
/// timing, and owns the section 9 known-device key challenge. `hello` /
/// `companionRegisterRequest` are answered here; the rest of the inbound message
/// vocabulary is the handler's (<see cref="ICompanionLinkHandler"/>).</summary>
public sealed class CompanionControlServer : ICompanionLinks, ICompanionSender, IAsyncDisposable
{
    private readonly CompanionControlServerOptions _options;
    private readonly ICompanionSettings _settings;
    private readonly ICompanionLinkHandler _handler;
    private readonly CompanionKeyStore _keys;
    private readonly CompanionTlsIdentity? _tls;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;

    private TcpServer? _plain;
    private TcpServer? _secure;
    private Net.IMdnsAdvertiser? _advertiser;
    private ITimer? _livenessTimer;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, Link> _links = [];
    private readonly Dictionary<Guid, PendingChallenge> _challenges = [];
    private readonly HashSet<Guid> _unapproved = [];
    private readonly Dictionary<Guid, double> _lastAudioReceipt = [];
    private readonly CancellationTokenSource _cts = new();

    public CompanionLiveness Liveness { get; }

    /// <summary>This instance's launch id, stamped on every outbound message — the
    /// collision check keys on it (section 3 rule 7). Random per server.</summary>
    public Guid LaunchId { get; } = Guid.NewGuid();
    /// <summary>Current presenter state for a newly approved companion — the reply to
    /// `companionPresenterStateQuery` (section 6.3). The publisher wires this so an
    /// approving link sees the live strings, not launch-time empties.</summary>
    public Func<IReadOnlyDictionary<string, string>> PresenterState { get; set; } = () => new Dictionary<string, string>
    {
        ["connected"] = "false", ["blackout"] = "false", ["appName"] = "SnapPresenter"
    };

    public event Action<Guid, string>? ClientHello;
    public event Action<Guid>? ClientConnected;

    public CompanionControlServer(CompanionControlServerOptions options, ICompanionSettings settings,
        ICompanionLinkHandler handler, CompanionKeyStore keys, CompanionTlsIdentity? tls = null,
        TimeProvider? time = null, Action<string>? log = null)
    {
        _options = options;
        _settings = settings;
        _handler = handler;
        _keys = keys;
        _tls = tls;
        _time = time ?? TimeProvider.System;
        _log = log;
        Liveness = new CompanionLiveness(_time);
    }

    // ICompanionLinks — the broadcast loop's view.
    public int PlainPort => _plain?.Port ?? _options.ControlPort;
    /// <summary>
    /// Defaults to two above the control port: 7000 gives 7002.
    /// </summary>
    public int TlsPort => _secure?.Port ?? _options.TlsPort ?? _options.ControlPort + 2;
    public bool IsRunning => _plain?.IsListening ?? false;
    public bool IsTlsRunning => _secure?.IsListening ?? false;
    public int LinkCount { get { lock (_gate) { return _links.Count; } } }

    public async Task StartAsync()
    {
        // Section 5.2's documented behaviour: retry on a rising backoff until there is
        // a listener (section 5.1: AddressInUse backs off and retries
        // rather than dying). The start goes on after the first bind, failed or not; the
        // liveness check and the advertisement start when the plaintext listener first binds.
        var material = _tls?.Material();
        Func<int, bool, TimeSpan?> delay = (attempt, addressInUse) =>
        {
            // An AddressInUse failure never gives up. Any other failure stops after
            // ControlRetryMaxAttempts and returns null.
            if (!addressInUse && attempt > _settings.ControlRetryMaxAttempts)
            {
                _log?.Invoke("Companion server failed after the retry limit - manual restart required");
                return null;
            }
            // AddressInUse backs off linearly up to its ceiling. With a step of 2 s and a ceiling
            // of 10 s, that is 2, 4, 6, 8, 10, 10 s.
            return addressInUse
                ? TimeSpan.FromSeconds(Math.Min(attempt * _settings.ControlRetryAddressInUseStepSeconds,
                    _settings.ControlRetryAddressInUseMaxSeconds))
                : TimeSpan.FromSeconds(attempt * _settings.ControlRetryStepSeconds);
        };
        _plain = new TcpServer(_options.ControlPort, l => HandleLinkAsync(l),
            new TcpServerOptions { RetryDelay = delay }, _log);
        await _plain.StartAsync().ConfigureAwait(false);
        // Section 5.1: encrypted sibling port. No Studio identity → plaintext only.
        if (material is not null && _tls?.Server() is { } secure)
        {
            _secure = new TcpServer(_options.TlsPort ?? _options.ControlPort + 2,
                l => HandleLinkAsync(l),
                new TcpServerOptions
                {
                    Tls = secure,
                    TlsHandshakeTimeout = TimeSpan.FromSeconds(_settings.TlsHandshakeTimeoutSeconds),
                    // The encrypted listener retries on the video listener's backoff
                    // and never gives up; the retry limit is the plaintext listener's
                    RetryDelay = (attempt, _) => TimeSpan.FromSeconds(
                        CompanionVideoListenerRetry(attempt, _settings.VideoListenerRetryMaxSeconds))
                }, _log);
            await _secure.StartAsync().ConfigureAwait(false);
        }
        else _log?.Invoke("No Studio TLS identity available; encrypted companion links are off");
        // Bound completes once, so this runs once: now, or when a retry binds the port later.
        var plain = _plain;
        if (plain.Bound.IsCompleted) Listening(plain, material);
        else _ = plain.Bound.ContinueWith(_ => Listening(plain, material), TaskScheduler.Default);
    }

    /// <summary>Starts the liveness check and advertises once the plaintext listener is up; the
    /// TXT record is added only when a Studio identity exists.</summary>
    private void Listening(TcpServer plain, SelfSignedCert.Material? material)
    {
        if (!plain.IsListening) return;
        ScheduleLivenessCheck();
        if (_options.AdvertiserFactory is not { } factory) return;
        var txt = material is not null
            ? CompanionTlsWire.TxtRecord(PlainPort, _keys.StudioId)
            : null;
        try { _advertiser = factory(PlainPort, _options.StudioName, PlainPort, txt); }
        catch (Exception e) { _log?.Invoke("Bonjour advertise failed: " + e.Message); }
    }

    /// <summary>The video-listener backoff schedule — the shared doubling-with-
    /// ceiling calculation (<see cref="CompanionVideoReceiver.ListenerRetryDelay"/>).</summary>
    public static double CompanionVideoListenerRetry(int attempt, double ceiling) =>
        CompanionVideoReceiver.ListenerRetryDelay(attempt, ceiling);

    /// <summary>Withdraw both listeners, then close every open link cleanly.</summary>
    public async Task StopAsync()
    {
        // The liveness timer stops first so a check cannot force-close links during shutdown. The
        // listeners stop before links are aborted so no new link arrives in between.
        _livenessTimer?.Dispose();
        _livenessTimer = null;
        _advertiser?.Dispose();
        _advertiser = null;
        if (_plain is not null) await _plain.StopAsync().ConfigureAwait(false);
        if (_secure is not null) await _secure.StopAsync().ConfigureAwait(false);
        List<Link> open;
        // The links are copied under the lock because each Abort leads to Cleanup, which removes
        // entries from _links.
        lock (_gate) open = [.. _links.Values];
        foreach (var link in open) link.Abort();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts.Cancel();
    }

    // ---------- one link ----------
    private async Task HandleLinkAsync(AcceptedLink accepted)
    {
        var id = Guid.NewGuid();
        var link = new Link(id, accepted);
        // Bound the pre-hello caller stock (section 11): an unauthenticated caller
        // that merely connects without ever sending `hello` holds a slot. Over the
        // cap, the oldest unregistered link closes to make room — the newest
        // caller is the one establishing itself right now.
        var evicted = new List<Guid>();
        lock (_gate)
        {
            var unregistered = Liveness.UnregisteredClientsOldestFirst()
                .Where(_links.ContainsKey).ToList();
            // The new link is not yet in Liveness (Begin runs below), so it can never be picked
            // for eviction. With a cap of 4 and 4 unregistered links, 4 - 4 + 1 = 1 oldest closes,
            // which leaves 4 including the newcomer.
            if (unregistered.Count >= _options.MaximumUnregisteredConnections)
                evicted = unregistered.Take(unregistered.Count - _options.MaximumUnregisteredConnections + 1).ToList();
            _links[id] = link;
        }
        foreach (var stale in evicted)
        {
            _log?.Invoke("Too many unregistered companion links open - closing the oldest");
            Liveness.Remove(stale);
            ForceClose(stale);
        }
        // Begin runs after eviction so the new link cannot be counted among the links to close.
        Liveness.Begin(id, CompanionLiveness.NormalizedHost(accepted.Remote), accepted.Encrypted);
        ClientConnected?.Invoke(id);
        // The writer starts before the hello is queued and before reading begins, so replies have
        // a consumer from the start.
        _ = WriterLoopAsync(link);
        Send(id, NetworkMessage.Create("hello", LaunchId,
            new Dictionary<string, string> { ["name"] = _options.StudioName }));
        try
        {
            await ReadLoopAsync(link).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log?.Invoke($"Link {id.ToString()[..8]} ended: {e.Message}");
        }
        finally
        {
            Cleanup(link);
        }
    }

    private void Cleanup(Link link)
    {
        bool wasLive;
        lock (_gate)
        {
            // LinkClosed is reported only by the call that actually removed the link.
            wasLive = _links.Remove(link.Id);
            _unapproved.Remove(link.Id);
            _keyProofFailedLinks.Remove(link.Id);
            _lastAudioReceipt.Remove(link.Id);
            // Cancelling the pending challenge stops its timeout task from sending to a closed
            // link.
            if (_challenges.Remove(link.Id, out var pending)) pending.Cancel();
        }
        link.Abort();
        Liveness.Remove(link.Id);
        if (wasLive) _handler.LinkClosed(link.Id);
    }

    /// <summary>Serialised writer: one task per link, every write in order. The
    /// completion carries success or failure once the bytes are actually written and
    /// flushed — never an assumed success.</summary>
    private async Task WriterLoopAsync(Link link)
    {
        try
        {
            await foreach (var item in link.Outbox.Reader.ReadAllAsync(link.Cts.Token).ConfigureAwait(false))
            {
                var bytes = item.Payload;
                var done = item.Complete;
                var ok = true;
                try
                {
                    await link.Stream.WriteAsync(bytes, link.Cts.Token).ConfigureAwait(false);
                    await link.Stream.FlushAsync(link.Cts.Token).ConfigureAwait(false);
                }
                catch { ok = false; }
                // The completion runs before the abort. After a failed write, Abort completes the
                // outbox, so later Send calls report false.
                done?.Invoke(ok);
                if (!ok) { link.Abort(); return; }
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    private async Task ReadLoopAsync(Link link)
    {
        while (!link.Cts.IsCancellationRequested)
        {
            byte[]? frame;
            try
            {
                frame = await LengthPrefixedFramer.ReadFrameAsync(link.Stream,
                    // Section 5.5: one cap until the hello registers the link, the
                    // normal one after — the framer consults this before every
                    // length-prefix allocation, so an unregistered socket can no
                    // longer stage a MaximumMessageBytes frame
                    () => Liveness.IsRegistered(link.Id)
                        ? _options.MaximumMessageBytes
                        : _options.PreRegistrationMessageBytes,
                    link.Cts.Token).ConfigureAwait(false);
            }
            catch (FrameLengthException e)
            {
                _log?.Invoke($"Companion message of {e.Length} bytes refused (limit {e.Limit}); connection closed");
                // Leaving the loop ends the link through Cleanup.
                break;
            }
            // A null frame means the peer closed cleanly. The finally block in HandleLinkAsync
            // still runs Cleanup.
            if (frame is null) return; // clean peer close
            // A heartbeat is answered, recorded in Liveness, and never reaches the decoder or the
            // handler.
            if (NetworkMessage.IsHeartbeat(frame))
            {
                // Keep-alive: answer with a heartbeat of our own.
                Send(link.Id, NetworkMessage.Create("companionHeartbeat", LaunchId, null));
            }
            Liveness.Touch(link.Id, isHeartbeat: NetworkMessage.IsHeartbeat(frame));
            if (NetworkMessage.IsHeartbeat(frame)) continue;
            if (!NetworkMessage.TryDecode(frame, out var message, true))
            {
                // Unknown type or malformed payload: drop just this message; the
                // link stays up (section 8).
                _log?.Invoke("Decode error - unknown or malformed companion message dropped");
                continue;
            }
            Dispatch(message!, link);
        }
    }

    /// <summary>True while the socket is open (registered or not) — the publisher's
    /// stamp-refresh gate. Keyed on actual link presence, not device-registry
    /// understanding of this peer.</summary>
    public bool IsOpen(Guid linkId) { lock (_gate) return _links.ContainsKey(linkId); }

    /// <summary>Send a frame to one link — the shared sender. Returns whether the
    /// message was queued. Order over the link is preserved by its single writer
    /// task.</summary>
    public bool Send(Guid linkId, NetworkMessage message, Action<bool>? completion = null)
    {
        Link? link;
        lock (_gate) _links.TryGetValue(linkId, out link);
        if (link is null) { completion?.Invoke(false); return false; }
        // A message that reconfigures the device's video ends the pass until the
        // next companionVideoStarted says otherwise
        if (VideoReconfiguring.Contains(message.Type))
            if (Liveness.Snapshot().TryGetValue(linkId, out var current) && current.DeviceId is { } pass)
                Liveness.SuspendVideo(pass);
        var wrote = link.Outbox.Writer.TryWrite((LengthPrefixedFramer.Frame(message.Encode()), completion));
        // The completion is always called, true or false, so a caller waiting on it is never left
        // hanging.
        if (!wrote) completion?.Invoke(false); // link closing — completion must not leak
        return wrote;
    }

    public void Broadcast(NetworkMessage message)
    {
        List<Guid> ids;
        // Only links waiting for ApproveLink are skipped. A link that has never sent
        // companionRegisterRequest is not in _unapproved and still receives broadcasts.
        lock (_gate) ids = _links.Keys.Where(k => !_unapproved.Contains(k)).ToList();
        foreach (var id in ids) Send(id, message);
    }

    /// <summary>ICompanionSender: addressed to the device's live link (the last
    /// registered one); missing target skips — the contract's no-throw rule (§7.16).</summary>
    public Task SendAsync(Guid deviceId, string type, object? payload,
        CancellationToken cancellationToken = default)
    {
        var bound = Liveness.BoundClient(deviceId);
        if (bound is null) return Task.CompletedTask;
        // A payload that is not a string dictionary is sent as an empty one.
        var values = payload as IReadOnlyDictionary<string, string> ?? new Dictionary<string, string>();
        Send(bound.Value, NetworkMessage.Create(type, LaunchId, values));
        return Task.CompletedTask;
    }

    /// <summary>Shut one link: stop accepting new messages, then close it after the
    /// flush delay so what is already queued can still go out.</summary>
    public void Close(Guid linkId)
    {
        Link? link;
        lock (_gate) _links.TryGetValue(linkId, out link);
        if (link is null) return;
        link.Closing = true;
        // Completing the outbox makes later Send calls fail at once. The writer still drains what
        // is queued until Abort runs after CloseDelaySeconds.
        link.Outbox.Writer.TryComplete();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(_settings.CloseDelaySeconds), _time).ConfigureAwait(false); }
            catch { }
            link.Abort();
        });
    }

    /// <summary>Hard-close a link now (duplicate-device eviction, section 7.5.3); the
    /// normal link-closed path then marks its client offline.</summary>
    public void ForceClose(Guid linkId)
    {
        Link? link;
        lock (_gate) _links.TryGetValue(linkId, out link);
        link?.Abort();
    }

    /// <summary>Seam: Studio's per-connection prompt decision arrives here; releases the
    /// held registration and welcomes the new member (section 7.5.1).</summary>
    public void ApproveLink(Guid linkId)
    {
        // Removing the link from _unapproved is what opens broadcasts and audio receipts to it.
        // Send itself never checks approval.
        lock (_gate) _unapproved.Remove(linkId);
        Send(linkId, NetworkMessage.Create("companionPresenterState", LaunchId, PresenterState()));
    }

    // ---------- dispatch ----------
    private void Dispatch(NetworkMessage message, Link link)
    {
        switch (message.Type)
        {
            case "hello":
                var name = message["name"];
                // A hello without a name is ignored.
                if (name is not null)
                {
                    link.Name = name;
                    ClientHello?.Invoke(link.Id, name);
                }
                break;
            case "companionRegisterRequest":
                // Marked unapproved before the request is handled, which withholds broadcasts and
                // audio receipts until ApproveLink. This happens even when the request is later
                // refused or dropped.
                lock (_gate) _unapproved.Add(link.Id);
                HandleRegistration(message, link);
                break;
            case "companionKeyAnswer":
                HandleKeyAnswer(message, link);
                break;
            case "companionModeOfferQuery":
                // An unparseable deviceId is passed as null.
                Guid? queryDeviceId = Guid.TryParse(message["deviceId"], out var d) ? d : null;
                Send(link.Id, NetworkMessage.Create("companionModeOffer", LaunchId,
                    _handler.ModeOfferPayload(queryDeviceId)));
                break;
            case "companionModeOffer":
            case "companionModeState":
                // Outbound (Studio) types received from a peer — undecodable on the
                // peer's side (section 6.2/6.3). Ignore rather than forwarding blind.
                break;
            case "companionOrientationChanged":
                // The phone rotated, so the pass captured for the old layout is
                // answering a question Studio has stopped asking
                if (Liveness.Snapshot().TryGetValue(link.Id, out var current) && current.DeviceId is { } changed)
                    Liveness.SuspendVideo(changed);
                _handler.HandleMessage(message, link.Id);
                break;
            case "companionAudioData":
                AudioReceipt(message, link);
                _handler.HandleMessage(message, link.Id);
                break;
            default:
                _handler.HandleMessage(message, link.Id);
                break;
        }
    }

    /// <summary>Section 7.10.4 level: the RMS of the 32-bit float samples, scaled by
    /// four and capped at 1.</summary>
    public static double AudioLevel(ReadOnlySpan<byte> audio)
    {
        const int bytesPerSample = sizeof(float);
        // Trailing bytes that do not fill a whole sample are ignored, and fewer than four bytes
        // give a level of 0. Samples are read in machine byte order.
        var n = audio.Length / bytesPerSample;
        if (n == 0) return 0;
        double sum = 0;
        for (var i = 0; i < n; i++)
        {
            var s = BitConverter.ToSingle(audio.Slice(i * bytesPerSample, bytesPerSample));
            sum += (double)s * s;
        }
        // A constant amplitude of 0.1 has an RMS of 0.1 and gives 0.4. An RMS of 0.25 or more caps
        // at 1.
        return Math.Min(1, Math.Sqrt(sum / n) * 4);
    }

    /// <summary>Section 3 rule 8 cadence: at most one receipt per link per
    /// AudioReceiptSeconds, on the monotonic clock.</summary>
    private void AudioReceipt(NetworkMessage message, Link link)
    {
        var b64 = message["audioData"];
        if (b64 is null) return;
        byte[] audio;
        try { audio = Convert.FromBase64String(b64); }
        catch (FormatException) { return; } // malformed receipt is dropped
        var now = MonotonicClock.Seconds(_time);
        lock (_gate)
        {
            // Receipts are withheld while the link waits for approval. A dropped receipt does not
            // update the last-receipt time.
            if (_unapproved.Contains(link.Id)) return; // not yet admitted
            // The first receipt on a link always goes out. With AudioReceiptSeconds = 1, receipts
            // at 10.0 s and 11.0 s are sent and one at 10.5 s is dropped.
            if (_lastAudioReceipt.TryGetValue(link.Id, out var last)
                && now - last < _settings.AudioReceiptSeconds) return;
            _lastAudioReceipt[link.Id] = now;
        }
        Send(link.Id, NetworkMessage.Create("companionAudioReceipt", LaunchId,
            new Dictionary<string, string> { ["level"] = SwiftFormat.Double(AudioLevel(audio)) }));
    }

    private void HandleRegistration(NetworkMessage message, Link link)
    {
        if (!Guid.TryParse(message["deviceId"], out var deviceId)) return;
        var supportsKey = message["supportsDeviceKey"] == "true";
        // A refused registration gets a reason, but the link itself is left open.
        if (!CompanionTransportPolicy.AllowsRegistration(Liveness.IsEncrypted(link.Id),
                message["role"] == "monitor", _settings.AllowUnencryptedCompanions))
        {
            _log?.Invoke("Refused a registration on a plaintext link (Allow unencrypted companions is off)");
            Send(link.Id, NetworkMessage.Create("companionRegistrationRejected", LaunchId, new Dictionary<string, string>
            {
                ["reason"] = "This Studio only accepts encrypted connections. Update the companion app."
            }));
            return;
        }
        lock (_gate)
        {
            // A fresh request supersedes any unanswered challenge on this link.
            if (_challenges.Remove(link.Id, out var stale)) stale.Cancel();
            // When an earlier key proof failed on a link that asked to wait for a mode choice, the
            // follow-up request completes unproven straight away instead of issuing a fresh
            // challenge.
            if (_keyProofFailedLinks.Remove(link.Id)) { Complete(message, link, verified: false); return; }
        }
        // No challenge applies, so the device registers unverified right away.
        if (!CompanionDeviceKey.NeedsChallenge(supportsKey, _keys.HasKey(deviceId)))
        {
            Complete(message, link, verified: false);
            return;
        }
        // Challenge: prove key possession before the registration sticks (section 9).
        var nonce = CompanionDeviceKey.RandomBytes(32);
        // Worst case a genuine answer can take: the challenge window plus the
        // slowest recent round trip to this device
        var transit = Math.Max(0, _handler.SlowestRecentRoundTrip(deviceId) ?? 0);
        var window = _settings.KeyChallengeSeconds + transit;
        var cts = new CancellationTokenSource();
        var challenge = new PendingChallenge(message, deviceId, nonce, cts);
        lock (_gate) _challenges[link.Id] = challenge;
        _ = Task.Run(async () =>
        {
            // The 0.1 s floor keeps a zero or negative window from timing out at once. With a 5 s
            // challenge and a 0.8 s slowest round trip, the device has 5.8 s.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(window, 0.1)), _time, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            PendingChallenge? expired;
            lock (_gate) _challenges.TryGetValue(link.Id, out expired);
            // A newer registration request may have replaced this challenge after the delay
            // finished but before cancellation reached it. Only the challenge this task created
            // may time out.
            if (expired is null || !ReferenceEquals(expired, challenge)) return;
            lock (_gate) _challenges.Remove(link.Id);
            _log?.Invoke($"Key challenge unanswered after {window:0.0} s (round trip {transit:0.00} s) - registering unproven");
            Send(link.Id, NetworkMessage.Create("companionKeyProofFailed", LaunchId, null));
            // The link is recorded in _keyProofFailedLinks and left pending; its next registration
            // request completes it.
            if (WaitsForModeChoice(challenge.Message, link.Id)) return;
            Complete(challenge.Message, link, verified: false);
        });
        // With its own TLS identity, a Studio holding this device's key also sends a
        // proof binding the certificate fingerprint to that key (section 9), so the
        // phone can pin the certificate.
        var studioId = _keys.StudioId;
        var material = _tls?.Fingerprint ?? "";
        var payload = new Dictionary<string, string>
        {
            ["nonce"] = Convert.ToBase64String(nonce),
            ["studioId"] = studioId.ToString().ToLowerInvariant(),
            ["certSHA256"] = material,
        };
        // certProof is sent only when this Studio has a certificate fingerprint and holds a key
        // for the device. Without TLS, certSHA256 goes out as an empty string.
        if (material.Length > 0 && _keys.Key(deviceId) is { } certKey)
            payload["certProof"] = Convert.ToBase64String(
                CompanionDeviceKey.CertProof(certKey, deviceId, studioId, material, nonce));
        Send(link.Id, NetworkMessage.Create("companionKeyChallenge", LaunchId, payload));
    }

    private void HandleKeyAnswer(NetworkMessage message, Link link)
    {
        PendingChallenge? challenge;
        lock (_gate)
        {
            // Taking the challenge out under the lock decides the race with the timeout task:
            // whichever removes it first acts, and the other finds nothing and returns.
            if (!_challenges.Remove(link.Id, out challenge)) return; // late/unsolicited answer
        }
        challenge.Cancel();
        var verified = false;
        // A missing stored key, a missing proof or a proof that is not valid base64 all leave
        // verified false.
        if (_keys.Key(challenge.DeviceId) is { } key &&
            message["proof"] is { } proof)
        {
            try { verified = CompanionDeviceKey.Verify(Convert.FromBase64String(proof), key,
                challenge.DeviceId, _keys.StudioId, challenge.Nonce); }
            catch (FormatException) { }
        }
        // A challenge is only issued for a device that supports keys and has a stored one, so both
        // are passed as true and the outcome here rests on verified alone.
        var admission = CompanionDeviceKey.Admission(supportsDeviceKey: true,
            hasKey: true, proofValid: verified);
        // Section 9: anything short of a verified known device reports
        // `companionKeyProofFailed`, then registers unproven — unless the companion
        // asked to wait for a mode choice.
        if (admission != CompanionAdmission.VerifiedKnownDevice)
        {
            Send(link.Id, NetworkMessage.Create("companionKeyProofFailed", LaunchId, null));
            if (WaitsForModeChoice(challenge.Message, link.Id)) return;
        }
        var verifiedKnown = admission == CompanionAdmission.VerifiedKnownDevice;
        Complete(challenge.Message, link, verified: verifiedKnown);
    }

    /// <summary>Section 6.4: true when the registering link asked to have its modes
    /// decided even by a failed key proof (the `asksModesOnKeyFailure` request
    /// extension) — the link stays open and pending until the decision completes
    /// rather than closing mid-decision.</summary>
    public const string AsksModesOnKeyFailureKey = "asksModesOnKeyFailure";
    private readonly HashSet<Guid> _keyProofFailedLinks = [];

    private bool WaitsForModeChoice(NetworkMessage message, Guid linkId)
    {
        if (message[AsksModesOnKeyFailureKey] != "true") return false;
        lock (_gate) _keyProofFailedLinks.Add(linkId);
        return true;
    }

    private void Complete(NetworkMessage message, Link link, bool verified)
    {
        // Without a deviceName or a parseable deviceId, nothing reaches the handler and the link
        // stays unapproved.
        if (message["deviceName"] is not { } deviceName ||
            !Guid.TryParse(message["deviceId"], out var deviceId)) return;
        // The order of precedence is an explicit acceptsHeartbeatInterval of "true" (Studio's own
        // cadence), then a positive heartbeatInterval from the device. With neither, no interval
        // is advertised, and the liveness check skips the link until a heartbeat mean exists.
        if (message["acceptsHeartbeatInterval"] == "true")
            Liveness.SetAdvertisedInterval(_settings.HeartbeatSeconds, link.Id);
        else if (SwiftFormat.TryDouble(message["heartbeatInterval"], out var interval) && interval > 0)
            Liveness.SetAdvertisedInterval(interval, link.Id);
        // Landscape is the default. Only the exact string "false" selects portrait.
        var isLandscape = message["isLandscape"] != "false";
        // Period 18 screen mode — matched by string value, never an integer
        // (contract section 1 rule 5, periods 12 and 18).
        var isMonitor = message["role"] == "monitor";
        Liveness.Bind(link.Id, deviceId, monitorOnly: isMonitor);
        // Binding a device can tighten the cadence, so the check re-runs now instead of waiting
        // out the old interval.
        ScheduleLivenessCheck(); // re-arm at the tightened cadence if any device is leased
        var model = message["deviceModel"] ?? "";
        // One level only: a lens names its physical base,
        // a base names nothing
        Guid? parent =
            Guid.TryParse(message["parentDeviceId"], out var p) && p != deviceId ? p : null;
        // Lens delivery (contract section 7.13.3): only non-empty, and one
        // level below — a lens names a physical base, a base names nothing
        string? lens = message["lens"] is { Length: > 0 } named ? named : null;
        // baseName exists only alongside a lens. A missing baseDeviceName becomes an empty string.
        string? baseName =
            lens is not null ? message["baseDeviceName"] ?? "" : null;
        // Absent → modes unknown, legacy all-capable; never
        // coerced to the V1 trio.
        var requested = message["requestedModes"] is { } text
            ? CompanionModes.Parse(text) : null;
        link.Name = deviceName;
        _handler.HandleRegistration(new CompanionRegistrationRequest(
            link.Id, deviceId, deviceName, isLandscape, isMonitor, model,
            requested, message["supportsDeviceKey"] == "true", verified,
            Liveness.IsEncrypted(link.Id), parent, lens, baseName));
    }

    // ---------- liveness (one timer for the whole server) ----------
    public void ScheduleLivenessCheck()
    {
        // The timer is one-shot and re-armed after every check, so the interval follows what the
        // last check returned.
        _livenessTimer?.Dispose();
        var next = RunLivenessCheck();
        _livenessTimer = _time.CreateTimer(_ => ScheduleLivenessCheck(), null,
            TimeSpan.FromSeconds(next), Timeout.InfiniteTimeSpan);
    }

    /// <summary>Evaluate every device's window and return the seconds until the next
    /// check is due, so the interval ramps on its own as the heartbeat cadence
    /// tightens (section 7.7.2). The per-client window is the contract's adaptive
    /// formula over either the receiver's heartbeat EWMA or, before one exists, the
    /// cadence the client advertised at registration
    /// (<see cref="CompanionLossMath.ControlWindow"/>).
    /// Public for deterministic tests.</summary>
    public double RunLivenessCheck()
    {
        var tick = _settings.LostFloorSeconds;            // the epoch
        var minimumLost = _settings.LostMinSeconds;
        var now = Liveness.Now;
        double soonest = tick, epoch = tick;
        foreach (var (linkId, entry) in Liveness.Snapshot())
        {
            // Skipped entirely until the link has sent a heartbeat and has either an advertised
            // interval or a positive heartbeat mean, so no window exists before then.
            if (entry.LastHeartbeat is null || entry.AdvertisedInterval is null && entry.Heartbeat.Mean <= 0) continue;
            // An advertised interval takes precedence over the measured mean.
            var interval = entry.AdvertisedInterval ?? (entry.Heartbeat.Mean > 0 ? entry.Heartbeat.Mean : null);
            var transitMean = entry.DeviceId is { } device
                ? _handler.SlowestRecentRoundTrip(device) ?? 0 : 0;
            // The adjustable window, recomputed with every check — including its
            // several-times-the-round-trip floor (contract section 7.7.2)
            var window = CompanionLossMath.ControlWindow(entry.Heartbeat, interval,
                minimumLost, tick, _settings.MissedHeartbeatsBeforeLost, 4, transitMean);
            var controlSilence = now - entry.LastHeard;
            var frameSilence = entry.LastFrame is { } frame ? now - frame : (double?)null;
            var silence = CompanionLossMath.Silence(controlSilence, frameSilence);
            // The next check is due at the nearest remaining window lapse, never
            // sooner than a tenth of the tightest window (section 7.7.2).
            soonest = Math.Min(soonest, window);
            epoch = Math.Min(epoch, Math.Max(window - silence, 0));
            // The heartbeat cadence estimate offered to the frame verdict: the
            // receiver's own heartbeat statistics once two samples exist,
            // otherwise the interval in use for the window.
            var frameEstimate = entry.Heartbeat.Samples >= 2
                ? entry.Heartbeat.Mean
                : interval;
            var verdict = CompanionLossMath.Verdict(new FrameInput(
                _settings.FrameSilenceEnabled && !entry.Stalled,
                entry.Paused, entry.MonitorOnly, entry.VideoSuspended,
                entry.FrameCount, entry.FrameGap.Mean, frameSilence ?? 0,
                _settings.FrameSilenceGaps,
                SinceLastControl: controlSilence, HeartbeatInterval: frameEstimate,
                HeartbeatJitter: entry.Heartbeat.Deviation,
                Transit: transitMean));
            if (verdict.RecheckIn is { } recheck)
            {
                epoch = Math.Min(epoch, recheck);
                soonest = Math.Min(soonest, verdict.FrameThreshold);
            }
            else if (verdict.Exclusion is FrameExclusion.NoFramesYet
                or FrameExclusion.Paused)
                epoch = Math.Min(epoch, frameEstimate ?? tick);
            // A stall keeps the link open and only signals the handler. Removal happens solely
            // when silence exceeds the window.
            if (verdict.Lost)
            {
                _log?.Invoke($"Companion stalled, off air, link kept: frame silence {(frameSilence ?? 0) * 1000:0} ms + heartbeat overdue (control silent {controlSilence:0.00} s, round trip {transitMean:0.00} s)");
                Liveness.MarkStalled(linkId);
                _handler.SignalStalled(linkId);
            }
            if (silence > window)
            {
                _log?.Invoke($"Companion lost: silence {silence:0.00} s (control {controlSilence:0.00} s), adaptive window {window:0.00} s (round trip {transitMean:0.00} s)");
                // Removed from Liveness first, then closed. Cleanup on the read side later runs
                // Remove again and reports LinkClosed.
                Liveness.Remove(linkId);
                ForceClose(linkId);
            }
        }
        // The next check comes at the nearest window lapse, but never sooner than a tenth of the
        // tightest window, plus a twentieth of it as margin. With a floor of 30 s and one device
        // on a 6 s window with 2 s of silence, soonest is 6 and epoch is 4, so the next check is
        // in max(4, 0.6) + 0.3 = 4.3 s. With no devices it is 30 + 1.5 = 31.5 s.
        return Math.Max(epoch, soonest / 10) + soonest / 20;
    }

    // ---------------- internals ----------------
    /// <summary>Traffic that reconfigures the device's video: it ends the delivered
    /// pass until the next start names the pass it begins</summary>
    private static readonly IReadOnlySet<string> VideoReconfiguring =
        new HashSet<string> { "companionVideoStalled", "companionCapturePolicy", "companionSetSetting" };

    private sealed class Link(Guid id, AcceptedLink accepted)
    {
        public Guid Id { get; } = id;
        public Stream Stream { get; } = accepted.Stream;
        public bool Encrypted { get; } = accepted.Encrypted;
        public string Name { get; set; } = "Unknown";
        /// <summary>
        /// The writer loop is the only reader. Writes never wait, and TryWrite fails only once the
        /// outbox is completed.
        /// </summary>
        public Channel<(byte[] Payload, Action<bool>? Complete)> Outbox { get; } = Channel.CreateUnbounded<(byte[], Action<bool>?)>(
            new UnboundedChannelOptions { SingleReader = true });
        public CancellationTokenSource Cts { get; } = new();
        public bool Closing { get; set; }

        public void Abort()
        {
            // Cancelling first unwinds any read or write in flight. Completing the outbox then
            // makes Send return false before the stream is disposed.
            try { Cts.Cancel(); } catch { }
            Outbox.Writer.TryComplete();
            try { Stream.Dispose(); } catch { }
        }
    }

    private sealed class PendingChallenge(NetworkMessage message, Guid deviceId,
        byte[] nonce, CancellationTokenSource cts)
    {
        public NetworkMessage Message { get; } = message;
        public Guid DeviceId { get; } = deviceId;
        public byte[] Nonce { get; } = nonce;
        public CancellationTokenSource Timeout { get; } = cts;

        public void Cancel()
        {
            try { Timeout.Cancel(); } catch { }
        }
    }
}
