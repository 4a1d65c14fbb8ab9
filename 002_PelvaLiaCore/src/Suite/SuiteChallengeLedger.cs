/*
 * Keeps the responder's issued handshake challenges until each is answered once or ages past the
 * lifetime. Issue creates a challenge through SuiteHandshake and parks it under its base64 nonce.
 * Redeem removes it, marks the nonce spent and hands the answer to SuiteHandshake.Verify. Both
 * calls first prune entries older than the lifetime under one lock, so memory is bounded by what
 * can be issued within a single lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Suite
{
    /// <summary>
    /// Outstanding establishment challenges, single-use and time-bounded.
    ///
    /// <para>
    /// Every issued challenge may be redeemed exactly once, so a captured answer is worthless. Redeemed
    /// nonces are remembered for the challenge lifetime so a second attempt is reported as a replay.
    /// </para>
    /// </summary>
    public sealed class SuiteChallengeLedger
    {
        private readonly TimeSpan _lifetime;
        /// <summary>
        /// Keyed by the base64 form of the nonce, since byte arrays compare by reference and cannot
        /// serve as dictionary keys by content.
        /// </summary>
        private readonly Dictionary<string, SuiteHandshake.Challenge> _outstanding = [];
        private readonly HashSet<string> _spent = [];
        /// <summary>
        /// Records when each spent nonce was issued, so the replay memory can age out on the same
        /// lifetime as outstanding challenges.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _spentIssuedAt = [];

        /// <param name="lifetime">How long an issued challenge may wait for its answer. An unanswered
        /// challenge is forgotten rather than accumulating.</param>
        public SuiteChallengeLedger(TimeSpan? lifetime = null)
            => _lifetime = lifetime ?? SuiteHandshake.DefaultChallengeLifetime;

        public int OutstandingCount
        {
            get { lock (_gate) return _outstanding.Count; }
        }

        private readonly object _gate = new();

        public SuiteHandshake.Challenge Issue(SuiteCapability requesting, DateTimeOffset? at = null)
        {
            lock (_gate)
            {
                // Pruning here as well as in Redeem stops unanswered challenges from piling up
                // when nobody redeems.
                ForgetExpired(at ?? DateTimeOffset.UtcNow);
                var challenge = SuiteHandshake.MakeChallenge(requesting);
                _outstanding[Convert.ToBase64String(challenge.Nonce)] = challenge;
                return challenge;
            }
        }

        /// <summary>
        /// Redeems a nonce: single use, and only while it is still outstanding. Redeeming removes it
        /// whether or not the answer is correct — a wrong answer still spends the challenge, so failures
        /// cannot be ground against a fixed nonce.
        /// </summary>
        public SuiteHandshakeResult Redeem(
            byte[] nonce, byte[] answer, SuitePairing pairing, DateTimeOffset? at = null)
        {
            var now = at ?? DateTimeOffset.UtcNow;
            lock (_gate)
            {
                // Pruning runs first, so a nonce spent more than a lifetime ago is no longer in
                // either store and is reported as ChallengeExpired rather than Replayed.
                ForgetExpired(now);
                var key = Convert.ToBase64String(nonce);
                // The spent set is checked before the outstanding map, so a second redemption of
                // the same nonce reports Replayed.
                if (_spent.Contains(key))
                    return SuiteHandshakeResult.Fail(SuiteFailureKind.Replayed);
                if (!_outstanding.Remove(key, out var challenge))
                    return SuiteHandshakeResult.Fail(SuiteFailureKind.ChallengeExpired);
                // The nonce is marked spent before the answer is checked, so a wrong answer still
                // consumes the challenge.
                _spent.Add(key);
                _spentIssuedAt[key] = challenge.IssuedAt;
                // Verify checks expiry again against the same lifetime and boundary as
                // ForgetExpired, so a challenge that survived pruning is not then rejected as
                // expired.
                return SuiteHandshake.Verify(answer, challenge, pairing, now, _lifetime);
            }
        }

        private void ForgetExpired(DateTimeOffset moment)
        {
            // With a 30 s lifetime at t = 40 s, the cutoff is t = 10 s, so a challenge issued at t
            // = 5 s is dropped.
            var stale = moment - _lifetime;
            // Enumerates a snapshot, because removing keys while enumerating the live Dictionary
            // would throw.
            foreach (var (key, challenge) in _outstanding.ToArray())
            {
                if (challenge.IssuedAt < stale)
                {
                    _outstanding.Remove(key);
                    _spent.Remove(key);
                }
            }
            // Spent nonces are dropped on the same cutoff, so the replay set stays bounded too.
            foreach (var (key, issuedAt) in _spentIssuedAt.ToArray())
            {
                if (issuedAt < stale)
                {
                    _spentIssuedAt.Remove(key);
                    _spent.Remove(key);
                }
            }
        }
    }
}
