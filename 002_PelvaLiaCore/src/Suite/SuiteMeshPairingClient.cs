namespace PelvaLia.Core.Suite;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>The caller-side pairing handshake with SnapSermons over the mesh,
/// and the tool queries sent to it once paired</summary>
public sealed class SuiteMeshPairingClient
{
    private readonly SuiteMeshPairingStore _store;
    private readonly SuiteOptions _options;
    private readonly TimeProvider _time;
    private (byte[] C, byte[] S)? _pendingCode;
    private byte[]? _pendingCandidateSecret;
    private DateTimeOffset? _codeSubmittedAt;
    private string? _awaitingConfirmationRequestId;
    private Guid? _snapSermonsLink;
    private ITimer? _confirmTimer;
    private readonly object _gate = new();
    private readonly Dictionary<string, Action<string>> _pendingToolAnswers = [];

    /// <summary>The presenter's own advertised name (<c>PelvaLia#2</c>)</summary>
    public string LocalAppName { get; set; } = "PelvaLia";

    /// <summary>How to put a message on the mesh, attached by the host once
    /// it exists, so it can't be captured at construction</summary>
    public Action<string, IReadOnlyDictionary<string, string>, Guid> SendRaw { get; set; }
    = static (_, _, _) => { };

    /// <summary>
    /// Loads any stored pairing up front so IsPaired and PairedSince are correct before the mesh is
    /// attached.
    /// </summary>
    public SuiteMeshPairingClient(SuiteMeshPairingStore store, SuiteOptions options, TimeProvider? time = null)
    {
        _store = store;
        _options = options;
        _time = time ?? TimeProvider.System;
        Refresh();
    }

    public event Action? Changed;

    /// <summary>Wire the client to the mesh: route link events to
    /// <see cref="HandleMeshMessage"/>, hand it the mesh's send path, and give
    /// it the mesh's pairings notification</summary>
    public void Attach(ScriptureMesh mesh)
    {
        // Drops the instance suffix, so "PelvaLia#2" advertises as "PelvaLia". Handshake
        // answers are computed with this name.
        LocalAppName = mesh.InstanceName.Split('#')[0];
        SendRaw = mesh.SendRaw;
        PairingsChanged = mesh.PairingsChanged;
        mesh.PeerIdentified += (id, name) =>
        {
            // Only a peer named SnapSermons becomes the tracked link. Other peers are ignored.
            if (name != "SnapSermons") { return; }
            lock (_gate)
            {
                _snapSermonsLink = id;
                IsConnectedToSnapSermons = true;
            }
            // Raised after _gate is released, so handlers can call back into the client without
            // blocking on the lock.
            Changed?.Invoke();
        };
        mesh.ConnectionClosed += id =>
        {
            lock (_gate)
            {
                // A closed connection to any other peer leaves the tracked link alone.
                if (_snapSermonsLink != id) { return; }
                _snapSermonsLink = null;
                IsConnectedToSnapSermons = false;
            }
            Changed?.Invoke();
        };
        mesh.UnhandledMessage += (id, type, payload) => HandleMeshMessage(id, type, payload);
    }
    
    /// <summary>Invoked whenever the stored pairings change; set to the mesh's
    /// <see cref="ScriptureMesh.PairingsChanged"/> by <see cref="Attach"/></summary>
    public Action? PairingsChanged { get; set; }

    public bool IsPaired { get; private set; }
    public DateTimeOffset? PairedSince { get; private set; }

    /// <summary>True while pairing is waiting on the presenter to key in a
    /// code</summary>
    public bool IsWaitingForCode { get; private set; }

    /// <summary>What the last pairing attempt amounted to.  Cleared by
    /// <see cref="Unpair"/></summary>
    public SuiteMeshPairingOutcome? LastOutcome { get; private set; }

    /// <summary>Whether a live mesh link to SnapSermons currently exists —
    /// pair-asks only fire when there's a link to ask over</summary>
    public bool IsConnectedToSnapSermons { get; private set; }

    /// <summary>Re-check the paired state against the store</summary>
    private void Refresh()
    {
        var pairing = _store.PairingFor("SnapSermons");
        IsPaired = pairing is not null;
        PairedSince = pairing?.EstablishedAt;
    }

    /// <summary>Handles the pairing and tool messages the mesh doesn't handle
    /// itself, then raises <see cref="Changed"/></summary>
    public void HandleMeshMessage(Guid id, string type, IReadOnlyDictionary<string, string> payload)
    {
        switch (type)
        {
            case "pairChallenge": HandleChallenge(id, payload); break;
            // Accepted only counts while we're awaiting a fresh
            // SubmitCode's confirmation — an unsolicited pairAccepted
            // must not unlock anything
            case "pairAccepted":
            {
                string? requestId;
                lock (_gate) { requestId = _awaitingConfirmationRequestId; }
                if (requestId is not null) { FinishConfirming(requestId, true); }
                break;
            }
            case "pairRejected": HandleRejected(); break;
            case "toolResponse": HandleToolResponse(payload); break;
        }
        Changed?.Invoke();
    }

    private void HandleChallenge(Guid id, IReadOnlyDictionary<string, string> payload)
    {
        // A challenge without a decodable nonce is dropped silently.
        if (!payload.TryGetValue("nonce", out var nonceText) || SuiteJson.FromBase64(nonceText) is not { } nonce) { return; }
        // The challenger's link is adopted even if PeerIdentified has not arrived yet.
        lock (_gate) { _snapSermonsLink = id; }
        var saltText = payload.GetValueOrDefault("salt");
        // A salt means a bootstrap code is wanted. Without one, the stored secret answers a
        // reconnect. With no stored pairing either, the outcome is Revoked and nothing is sent.
        if (SuiteJson.FromBase64(saltText) is { } salt)
        {
            // SnapSermons wants a bootstrap code — park it for when one's keyed in
            lock (_gate) { _pendingCode = (nonce, salt); IsWaitingForCode = true; }
        }
        else if (_store.PairingFor("SnapSermons") is { } pairing)
        {
            var answer = SuiteMeshPairingHandshake.AnswerReconnect(nonce, pairing.Secret, LocalAppName);
            SendRaw.Invoke("pairResponse", new Dictionary<string, string>
            {
                ["nonce"] = nonceText,
                ["answer"] = Convert.ToBase64String(answer)
            }, id);
        }
        else { LastOutcome = SuiteMeshPairingOutcome.Revoked; }
    }

    public void SubmitCode(string rawCode)
    {
        var code = rawCode.Trim();
        (byte[] C, byte[] S) pending;
        Guid link;
        lock (_gate)
        {
            // Needs a parked challenge, a live link and a non-empty trimmed code. Otherwise this
            // returns without raising Changed.
            if (_pendingCode is not { } code2 || _snapSermonsLink is not { } linkId || code.Length == 0) { return; }
            pending = code2;
            link = linkId;
        }
        // Computed outside the lock, because only the snapshot taken above is used.
        var (answer, candidate) = SuiteMeshPairingHandshake.AnswerBootstrap(code, pending.C, pending.S, LocalAppName);
        lock (_gate)
        {
            _pendingCandidateSecret = candidate;
            // Every submission restarts the timing used to tell an expired
            // code from a wrong one
            _codeSubmittedAt = _time.GetUtcNow();
            IsWaitingForCode = false;
            // The parked challenge is consumed, so each challenge is answered at most once.
            // Another attempt needs a fresh challenge.
            _pendingCode = null;
        }
        SendRaw.Invoke("pairResponse", new Dictionary<string, string>
        {
            ["nonce"] = Convert.ToBase64String(pending.C),
            ["answer"] = Convert.ToBase64String(answer)
        }, link);
        // The candidate secret is only saved once SnapSermons confirms
        ConfirmNewPairing(link);
        Changed?.Invoke();
    }
    
    public void CancelPendingCode()
    {
        lock (_gate)
        {
            _pendingCode = null;
            IsWaitingForCode = false;
        }
        Changed?.Invoke();
    }

    /// <summary>Ask the callee to confirm the pairing just established by
    /// sending a tool request over the live link.  Any answer (or an
    /// accepted message) inside the tool query timeout ratifies the pairing;
    /// silence leaves it unsaved, with the outcome surfaced either way</summary>
    private void ConfirmNewPairing(Guid link)
    {
        var requestId = Guid.NewGuid().ToString().ToUpperInvariant();
        lock (_gate)
        {
            _awaitingConfirmationRequestId = requestId;
            // Any toolResponse carrying this id confirms the pairing, whatever its result.
            _pendingToolAnswers[requestId] = _ => FinishConfirming(requestId, true);
            // Stops the previous attempt's timer. A stale id would also be rejected by
            // FinishConfirming.
            _confirmTimer?.Dispose();
            _confirmTimer = _time.CreateTimer(_ => FinishConfirming(requestId, false),
                null, _options.ToolQueryTimeout, Timeout.InfiniteTimeSpan);
        }
        SendRaw.Invoke("toolRequest", new Dictionary<string, string>
        {
            ["tool"] = SuiteBrainToolNames.Wire(SuiteBrainTool.LiveScripture),
            ["requestId"] = requestId
        }, link);
    }
    
    private void FinishConfirming(string requestId, bool succeeded)
    {
        byte[]? candidate;
        lock (_gate)
        {
            // The first of response, pairAccepted or timeout wins. Later calls for the same id
            // return here, including the timer, which is left running after success.
            if (_awaitingConfirmationRequestId != requestId) { return; }
            _awaitingConfirmationRequestId = null;
            _pendingToolAnswers.Remove(requestId);
            candidate = _pendingCandidateSecret;
            _pendingCandidateSecret = null;
        }
        // Failure leaves the store untouched and reports NoResponse.
        if (!succeeded || candidate is null) { LastOutcome = SuiteMeshPairingOutcome.NoResponse; Changed?.Invoke(); return; }
        var pairing = new SuitePairing("SnapSermons", SuiteCapability.ReadState | SuiteCapability.PresentContent |
            SuiteCapability.ReadLibrary | SuiteCapability.AnswerTools, candidate);
        // If the save fails, IsPaired is not refreshed and PairingsChanged is not raised.
        if (_store.Save("SnapSermons", pairing)) { Refresh(); PairingsChanged?.Invoke(); LastOutcome = SuiteMeshPairingOutcome.PairedSuccessfully; }
        else { LastOutcome = SuiteMeshPairingOutcome.KeychainWriteFailed; }
        Changed?.Invoke();
    }

    private void HandleRejected()
    {
        bool submitted;
        lock (_gate) { submitted = _pendingCandidateSecret is not null; }
        // A pending candidate means a submitted code was rejected. Otherwise a reconnect answer
        // was rejected.
        if (submitted)
        {
            // With a 60 s ChallengeLifetime, a rejection 75 s after submission reads as
            // CodeTimedOut, and one at 30 s reads as InvalidCode.
            LastOutcome = (_codeSubmittedAt is { } submittedAt &&
                _time.GetUtcNow() - submittedAt > _options.ChallengeLifetime)
                ? SuiteMeshPairingOutcome.CodeTimedOut
                : SuiteMeshPairingOutcome.InvalidCode;
            // Clear the guess so a fresh code can restart
            lock (_gate) { _pendingCandidateSecret = null; _awaitingConfirmationRequestId = null; }
        }
        else
        {
            // SnapSermons no longer accepts the stored secret, so the local pairing is dropped.
            _store.Remove("SnapSermons");
            Refresh();
            PairingsChanged?.Invoke();
            LastOutcome = SuiteMeshPairingOutcome.Revoked;
        }
    }
    
    /// <summary>Hand a tool response to the request waiting on it —
    /// correlated by requestId</summary>
    private void HandleToolResponse(IReadOnlyDictionary<string, string> payload)
    {
        if (!payload.TryGetValue("requestId", out var requestId)) { return; }
        Action<string>? callback;
        // Removing the callback means a duplicate response for the same id finds nothing. A
        // missing result is passed on as an empty string.
        lock (_gate) { _pendingToolAnswers.Remove(requestId, out callback); }
        callback?.Invoke(payload.GetValueOrDefault("result") ?? "");
    }

    /// <summary>Remove this presenter app's pairing with SnapSermons
    /// (local cleanup only — see <see cref="SuiteMeshPairingStore.Remove"/>)</summary>
    public void Unpair()
    {
        _store.Remove("SnapSermons");
        Refresh();
        PairingsChanged?.Invoke();
        LastOutcome = null;
        Changed?.Invoke();
    }

    /// <summary>Ask a paired callee for read-only content.  The request goes
    /// out only when paired and linked.  Errors are values, not exceptions —
    /// see <see cref="SuiteMeshToolQueryError"/></summary>
    public async Task<(string? Result, SuiteMeshToolQueryError? Error)> QueryToolAsync(
        SuiteBrainTool tool, string? query = null)
    {
        Guid link;
        lock (_gate)
        {
            if (!IsPaired) { return (null, SuiteMeshToolQueryError.NotPaired); }
            if (_snapSermonsLink is not { } linkId) { return (null, SuiteMeshToolQueryError.NotConnected); }
            link = linkId;
        }
        var requestId = Guid.NewGuid().ToString().ToUpperInvariant();
        var payload = new Dictionary<string, string>
        {
            ["tool"] = SuiteBrainToolNames.Wire(tool),
            ["requestId"] = requestId
        };
        // An empty query is left out of the payload entirely.
        if (!string.IsNullOrEmpty(query)) { payload["query"] = query; }
        // Keeps the awaiting caller from resuming inline on the thread that delivers the mesh
        // message.
        var source = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so a fast reply can't arrive ahead of its callback.
        lock (_gate) { _pendingToolAnswers[requestId] = result => source.TrySetResult(result); }
        SendRaw.Invoke("toolRequest", payload, link);
        // Uses the injected TimeProvider, so tests can drive the timeout.
        var timeout = Task.Delay(_options.ToolQueryTimeout, _time);
        if (await Task.WhenAny(source.Task, timeout).ConfigureAwait(false) == source.Task)
        {
            var result = await source.Task.ConfigureAwait(false);
            return (result, null);
        }
        // After a timeout the callback is gone, so a late response is ignored.
        lock (_gate) { _pendingToolAnswers.Remove(requestId); }
        return (null, SuiteMeshToolQueryError.TimedOut);
    }
}
