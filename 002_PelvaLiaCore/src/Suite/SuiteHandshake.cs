/*
 * Runs the challenge–response exchange that proves a peer holds the pairing secret. The responder
 * makes a challenge with a random 32-byte nonce and the capabilities being asked for. The peer
 * computes Answer from its pairing, and Verify recomputes the same MAC locally and compares the
 * two. The MAC covers the nonce, the peer identifier and the requested bits, so changing any of
 * them gives a different answer.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PelvaLia.Core.Suite
{
    /// <summary>
    /// The establishment exchange: a single-use, short-lived challenge that the responder answers with an
    /// HMAC keyed by the pairing secret. Capabilities are inside the signed message, so nothing on the wire
    /// can widen them afterwards.
    /// </summary>
    public static class SuiteHandshake
    {
        /// <summary>A parked challenge goes stale after this long.</summary>
        public static readonly TimeSpan DefaultChallengeLifetime = TimeSpan.FromSeconds(30);

        /// <summary>
        /// What the responder parks while waiting for the answer. 32 random bytes, single use.
        /// </summary>
        public sealed record Challenge(byte[] Nonce, DateTimeOffset IssuedAt, SuiteCapability Requested)
        {
            /// <summary>
            /// Stamps the issue time with the current UTC clock, which both expiry checks measure
            /// from.
            /// </summary>
            public Challenge(byte[] nonce, SuiteCapability requested)
                : this(nonce, DateTimeOffset.UtcNow, requested)
            {
            }

            /// <summary>
            /// The comparison is strict, so a challenge exactly one lifetime old is still accepted.
            /// </summary>
            public bool IsExpired(DateTimeOffset moment, TimeSpan lifetime)
                => moment - IssuedAt > lifetime;
        }

        public static Challenge MakeChallenge(SuiteCapability requesting)
            => new(RandomNumberGenerator.GetBytes(32), requesting);

        /// <summary>
        /// HMAC(secret, nonce ‖ peer identifier ‖ requested capabilities).
        /// Keyed with the pairing secret, so only the code-holder can produce it; the identifier stops a
        /// valid answer from being relayed as though it belonged to someone else.
        /// </summary>
        public static byte[] SignedMac(byte[] secret, byte[] nonce, string peerIdentifier, SuiteCapability requested)
        {
            var ident = Encoding.UTF8.GetBytes(peerIdentifier);
            // Layout is nonce, then the UTF-8 identifier, then 8 bytes of capabilities. A 32-byte
            // nonce with identifier "ab" gives a 42-byte message with the capabilities at offset
            // 34.
            var message = new byte[nonce.Length + ident.Length + sizeof(long)];
            nonce.CopyTo(message, 0);
            ident.CopyTo(message, nonce.Length);
            // A fixed width and fixed byte order make both sides build identical bytes whatever
            // the platform's endianness.
            BinaryPrimitives.WriteInt64LittleEndian(message.AsSpan(nonce.Length + ident.Length), (long)requested);
            return HMACSHA256.HashData(secret, message);
        }

        public static byte[] Answer(Challenge challenge, SuitePairing pairing)
            => SignedMac(pairing.Secret, challenge.Nonce, pairing.PeerIdentifier, challenge.Requested);

        /// <remarks>
        /// Checks expiry, then that the requested capabilities were granted, then compares
        /// <paramref name="answer"/> in constant time.
        /// </remarks>
        public static SuiteHandshakeResult Verify(
            byte[] answer,
            Challenge challenge,
            SuitePairing pairing,
            DateTimeOffset? at = null,
            TimeSpan? lifetime = null)
        {
            var now = at ?? DateTimeOffset.UtcNow;
            // Expiry is checked before the MAC, so a stale challenge fails as ChallengeExpired
            // even with a correct answer.
            if (challenge.IsExpired(now, lifetime ?? DefaultChallengeLifetime))
                return SuiteHandshakeResult.Fail(SuiteFailureKind.ChallengeExpired);
            // Granted, not merely requested.
            if ((pairing.Capabilities & challenge.Requested) != challenge.Requested)
                return SuiteHandshakeResult.Fail(SuiteFailureKind.CapabilityNotGranted,
                    missing: challenge.Requested & ~pairing.Capabilities);

            // The expected value comes from the local pairing and the parked challenge, never from
            // anything the peer sent besides the answer.
            var expected = Answer(challenge, pairing);
            // FixedTimeEquals also returns false when the lengths differ, so a truncated answer is
            // reported as Incorrect.
            return CryptographicOperations.FixedTimeEquals(expected, answer)
                ? SuiteHandshakeResult.Success
                : SuiteHandshakeResult.Fail(SuiteFailureKind.Incorrect);
        }
    }
}
