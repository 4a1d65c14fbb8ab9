/*
 * Holds one established pairing: the peer identifier, the granted capability bits, the 32-byte
 * shared secret and when it was set up. Both sides turn the six-digit code a person reads across
 * into the same secret by using MakeCode, MakeSalt and DeriveSecret. SuiteHandshake then keys its
 * MAC with that secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelvaLia.Core.Suite
{
    /// <summary>
    /// One established trust between two Suite products — the shared secret, and what was granted to do.
    /// </summary>
    public sealed record SuitePairing(
        string PeerIdentifier,
        SuiteCapability Capabilities,
        byte[] Secret,
        DateTimeOffset EstablishedAt)
    {
        /// <summary>Digits the user reads across or types.</summary>
        public const int CodeLength = 6;

        /// <summary>
        /// Stamps EstablishedAt with the current UTC clock.
        /// </summary>
        public SuitePairing(string peerIdentifier, SuiteCapability capabilities, byte[] secret)
            : this(peerIdentifier, capabilities, secret, DateTimeOffset.UtcNow)
        {
        }

        /// <summary>A fresh code. Cryptographic randomness, not <c>Random</c>: this is key material by proxy.</summary>
        public static string MakeCode()
        {
            // The upper bound is exclusive, so n ranges over 0 to 999 999 and fills all six
            // digits.
            var n = RandomNumberGenerator.GetInt32(0, 1_000_000);
            // Left-pads with zeros, so 4821 becomes "004821" and the code length is always six.
            return n.ToString("D" + CodeLength);
        }

        /// <summary>The PSK identity that names this pairing.</summary>
        public string PskIdentity => "ixdenia.suite." + PeerIdentifier;

        /// <summary>A fresh 32-byte salt for one pairing.</summary>
        public static byte[] MakeSalt() => RandomNumberGenerator.GetBytes(32);

        /// <summary>
        /// Derives the shared secret from the code a person saw read across, with HKDF-SHA256 over the code,
        /// a per-pairing salt, and a purpose label plus the peer identifier as info.
        ///
        /// <para>
        /// Both products must derive the identical secret.
        /// </para>
        /// </summary>
        public static byte[] DeriveSecret(string code, byte[] salt, string peerIdentifier)
        {
            // The code is the only secret input; the salt and info only separate one pairing from
            // another.
            var ikm = Encoding.UTF8.GetBytes(code);
            // The info joins Purpose and the identifier with a dot, so the same code and salt give
            // different secrets for different peers.
            var info = Encoding.UTF8.GetBytes($"{Purpose}.{peerIdentifier}");
            // Same code, salt and identifier always give the same 32 bytes, so both products must
            // use the same salt.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, SecretLength, salt, info);
        }
        /// <summary>
        /// Changing this label changes every derived secret, and existing pairings would no longer
        /// match.
        /// </summary>
        private const string Purpose = "ixdenia.suite.pairing";
        private const int SecretLength = 32;

        /// <summary>Compared in constant time — a timing oracle on the secret would defeat the rest.</summary>
        public bool SecretEquals(SuitePairing other)
            => CryptographicOperations.FixedTimeEquals(Secret, other.Secret);
    }
}
