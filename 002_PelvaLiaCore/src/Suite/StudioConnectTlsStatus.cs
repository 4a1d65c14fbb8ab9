/*
 * Tracks, per Studio peer, whether its link is currently secured over TLS or why the last secure
 * attempt failed, and turns that into one status line for the UI. The three Record methods update
 * the shared failure map and secured set under one lock, then log and raise Changed once the lock
 * is released. The query members take the same lock and return snapshots, and StatusLine combines
 * them. A peer's failure stays recorded until that peer reports a secured link again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Suite
{
    /// <summary>
    /// Which Studio peers' links came up over TLS and why the others did not, shared with the UI.
    /// Lives in the core project so the diagnosis does not require Windows/WPF; only the rendering does.
    /// </summary>
    public sealed class StudioConnectTlsStatus
    {
        /// <summary>When the secure link to a peer last failed, and why.</summary>
        public sealed record Failure(string Peer, string Reason, DateTimeOffset Date);

        /// <summary>Outcomes for the Diagnostics log; null keeps it silent.</summary>
        public Action<string>? Log { get; set; }

        /// <summary>
        /// Carries no payload, so handlers re-read StatusLine or the query members to see what
        /// changed.
        /// </summary>
        public event Action? Changed;

        private readonly object _gate = new();
        /// <summary>
        /// Keyed by peer and holds only that peer's latest failure, because each RecordFailure
        /// overwrites the previous entry.
        /// </summary>
        private readonly Dictionary<string, Failure> _failures = [];
        /// <summary>
        /// RecordFailure and RecordSecured move a peer between this set and the failure map, so
        /// those two calls never leave a peer in both.
        /// </summary>
        private readonly HashSet<string> _secured = [];

        public void RecordFailure(string peer, string reason)
        {
            lock (_gate)
            {
                // The timestamp is taken here in UTC, and LatestFailure later compares these
                // stamps across peers.
                _failures[peer] = new Failure(peer, reason, DateTimeOffset.UtcNow);
                _secured.Remove(peer);
            }
            Log?.Invoke($"Secure link to {peer} failed: {reason}");
            Changed?.Invoke();
        }

        public void RecordSecured(string peer)
        {
            lock (_gate)
            {
                _failures.Remove(peer);
                _secured.Add(peer);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Only the secured mark is cleared; any recorded failure for the peer stays and keeps
        /// showing on the status line.
        /// </summary>
        public void RecordClosed(string peer)
        {
            lock (_gate) { _secured.Remove(peer); }
            Changed?.Invoke();
        }

        public Failure? FailureFor(string peer)
        {
            lock (_gate) { return _failures.GetValueOrDefault(peer); }
        }

        /// <summary>The failure to surface on the status line: the most recent of all peers.</summary>
        public Failure? LatestFailure
        {
            get
            {
                // MaxBy returns null when no failures are recorded, which lets StatusLine fall
                // through to the secured peers.
                lock (_gate) { return _failures.Values.MaxBy(f => f.Date); }
            }
        }

        public bool IsSecured(string peer)
        {
            lock (_gate) { return _secured.Contains(peer); }
        }

        public IReadOnlyList<string> SecuredPeers
        {
            get
            {
                // Returns a sorted copy, so callers can enumerate it outside the lock and get a
                // stable order.
                lock (_gate) { return _secured.Order().ToList(); }
            }
        }

        /// <summary>The status-line wording: the latest failure, else the encrypted peers, else null.</summary>
        public string? StatusLine
        {
            get
            {
                // A failure takes precedence even while other peers are secured: with A secured
                // and B failed, the line reports B's failure.
                if (LatestFailure is { } failure)
                    return $"Secure link to {failure.Peer} failed: {failure.Reason}";
                var secured = SecuredPeers;
                // With secured peers {"b", "a"} this yields "Encrypted: a, b", and with none it
                // yields null.
                return secured.Count == 0 ? null : "Encrypted: " + string.Join(", ", secured);
            }
        }
    }
}
