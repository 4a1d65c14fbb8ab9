using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.Security;

namespace PelvaLia.Core.Suite;

/// <summary>
/// Studio Connect's encrypted link profile. Studio Connect peers each offer two
/// advertised profiles: plaintext and a TLS-PSK tunnel keyed by the pairing
/// secret. This owns everything that must agree on both sides: the advertised
/// service-type names, the PSK identity and key derivation, the handshake
/// parameters, and the TLS alert → reason mapping.
/// </summary>
public static class StudioConnectTls
{
    /// <summary>The plaintext (pre-pairing) profile.</summary>
    public const string PlainServiceType = "_studioconnect._tcp";

    /// <summary>The encrypted (pairing-keyed) profile.</summary>
    public const string TlsServiceType = "_studioconnect-tls._tcp";

    /// <summary>HKDF-SHA256 info label for the per-pairing PSK.</summary>
    public const string HkdfLabel = "studioconnect-tls-v1";

    /// <summary>HKDF-SHA256 info label for the 8-byte stable handle.</summary>
    private const string PairingIdLabel = "studioconnect-tls-v1-id";

    /// <summary>The pair's stable identifier: the 8 bytes of
    /// <c>HKDF-SHA256(secret, info: "studioconnect-tls-v1-id")</c>, lowercase hex.</summary>
    public static string PairingId(byte[] secret) =>
        Convert.ToHexStringLower(HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 8,
            Array.Empty<byte>(), Encoding.UTF8.GetBytes(PairingIdLabel)));

    /// <summary>The PSK identity — the listening peer's app name, then the stable
    /// pairing handle <see cref="PairingId"/>.</summary>
    public static string PskIdentity(string appName, string pairingId) => appName + "|" + pairingId;

    /// <summary>The 32-byte TLS-PSK for the secret, bound to its identity.</summary>
    public static byte[] DerivePsk(byte[] secret, string identity) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32,
            Encoding.UTF8.GetBytes(identity), Encoding.UTF8.GetBytes(HkdfLabel));

    /// <summary>A secret's TLS credentials: the PSK identity (the listener's app name + the
    /// stable pairing handle) and the 32-byte PSK.</summary>
    public static (string Identity, byte[] Pairing) Credential(string appName, byte[] secret)
    {
        // The PSK is derived with the whole identity as salt, so both sides must use the same app
        // name. Example: "App|" plus 16 hex digits from the 8-byte id.
        var identity = PskIdentity(appName, PairingId(secret));
        return (identity, DerivePsk(secret, identity));
    }

    /// <summary>The pairing-ceremony messages — always admitted, because they
    /// are how a pairing is made.</summary>
    public static readonly IReadOnlySet<string> CeremonyTypes = new HashSet<string>
    {
        "hello", "heartbeat",
        "pairOffer", "pairChallenge", "pairAnswer", "pairResponse", "pairAccepted", "pairRejected",
    };

    public static bool IsCeremony(string type) => CeremonyTypes.Contains(type);

    /// <summary>Admission decision for an inbound message on a Studio Connect connection.
    /// Encrypted connections must have a verified link. Plaintext connections are
    /// admitted for ceremony messages and, when not in require-encrypted mode, for
    /// messages from a known peer that has no pairing.</summary>
    public static bool Admits(string type, bool isEncrypted, bool peerKnown, bool peerHasPairing,
        bool requireEncrypted, bool linkVerified = true)
    {
        // Ceremony messages pass on every connection, even plaintext under require-encrypted,
        // because no pairing exists yet.
        if (IsCeremony(type)) return true;
        // On an encrypted connection the other flags are ignored; only verification decides.
        if (isEncrypted) return linkVerified;
        if (requireEncrypted) return false;
        // A known peer that is paired is refused in plaintext, so its content has to come over
        // TLS.
        return peerKnown && !peerHasPairing;
    }

    /// <summary>Whether content (non-ceremony) egress is permitted on this
    /// connection profile: on require-encrypted connections, content may only
    /// ride encrypted transports.</summary>
    public static bool MaySendContent(bool isEncrypted, bool requireEncrypted) =>
        isEncrypted || !requireEncrypted;

    /// <summary>Which profile to dial to reach a peer — encrypted when paired and
    /// the peer advertises it, plain otherwise unless encryption is required.</summary>
    public static DialChoice ChooseDial(bool hasPairing, bool tlsAvailable, bool plainAvailable,
        bool requireEncrypted)
    {
        if (hasPairing)
        {
            if (tlsAvailable) return DialChoice.Tls;
            // A paired peer without an advertised TLS profile falls back to plain only when
            // encryption isn't required.
            if (!plainAvailable || requireEncrypted) return DialChoice.None;
            return DialChoice.Plain;
        }
        // With no pairing there is no key, so TLS is never chosen.
        if (!plainAvailable) return DialChoice.None;
        return DialChoice.Plain;
    }

    public enum DialChoice { Tls, Plain, None }

    /// <summary>The peer app name a TLS listener advertises as (service name up to
    /// the first "#").</summary>
    public static string AppName(string serviceName)
    {
        var hash = serviceName.IndexOf('#');
        // Example: "Studio#2" gives "Studio"; a name without '#' is returned whole.
        return hash < 0 ? serviceName : serviceName[..hash];
    }

    /// <summary>Maps a TLS handshake error to a specific, user-meaningful reason,
    /// or null when the error isn't a TLS failure. A mismatched secret produces a
    /// bad_record_mac (20) or decrypt_error (51) alert — distinct from the PSK
    /// identity not matching (alert 115).</summary>
    public static string? HandshakeFailure(Exception error)
    {
        // The inner-exception chain is walked because the alert may arrive wrapped by the stream
        // layer.
        for (Exception? e = error; e is not null; e = e.InnerException)
        {
            // BouncyCastle signals alerts via typed exceptions.
            switch (e)
            {
                // An alert this side raised.
                case TlsFatalAlert fatal: return DescribeAlert(fatal.AlertDescription);
                // An alert the peer sent.
                case TlsFatalAlertReceived received: return DescribeAlert(received.AlertDescription);
                // Listed after the alert cases because both alert types derive from TlsException.
                case TlsException: return "TLS error (" + e.Message + ")";
            }
        }
        // Null tells callers the failure was not TLS, such as a socket error.
        return null;
    }

    /// <summary>
    /// Standard TLS alert codes: 115 unknown_psk_identity, 20 bad_record_mac, 51 decrypt_error, 40
    /// handshake_failure, 70 protocol_version, 71 insufficient_security.
    /// </summary>
    public static string DescribeAlert(short alert) => alert switch
    {
        115 => "the other device does not recognize this pairing (unknown PSK identity)",
        20 or 51 => "the pairing key does not match (bad MAC)",
        40 or 70 or 71 => "no shared encryption settings (handshake failure)",
        _ => "TLS error " + alert,
    };

    /// <summary>The PSK cipher suites offered, filtered to what the crypto
    /// provider actually supports.</summary>
    private static readonly int[] CipherSuites =
    {
        CipherSuite.TLS_ECDHE_PSK_WITH_CHACHA20_POLY1305_SHA256,
        CipherSuite.TLS_PSK_WITH_AES_256_GCM_SHA384,
        CipherSuite.TLS_PSK_WITH_AES_128_GCM_SHA256,
    };

    /// <summary>Studio Connect: TLS 1.2 only.</summary>
    private static readonly ProtocolVersion[] Tls12Only = { ProtocolVersion.TLSv12 };

    // --- BouncyCastle PSK-TLS 1.2 client/server (the encrypted-profile link) ---

    private sealed class Client : PskTlsClient
    {
        public Client(TlsCrypto crypto, TlsPskIdentity identity) : base(crypto, identity) { }

        /// <summary>
        /// Intersecting with the provider keeps suites it cannot run out of the offer.
        /// </summary>
        protected override int[] GetSupportedCipherSuites() =>
            TlsUtilities.GetSupportedCipherSuites(Crypto, CipherSuites);

        /// <summary>
        /// Client and server both pin TLS 1.2, the version these PSK suites are offered on here.
        /// </summary>
        protected override ProtocolVersion[] GetSupportedVersions() => Tls12Only;
    }

    private sealed class Server : PskTlsServer
    {
        public Server(TlsCrypto crypto, TlsPskIdentityManager manager) : base(crypto, manager) { }

        protected override int[] GetSupportedCipherSuites() =>
            TlsUtilities.GetSupportedCipherSuites(Crypto, CipherSuites);

        protected override ProtocolVersion[] GetSupportedVersions() => Tls12Only;
    }

    private sealed class Manager : TlsPskIdentityManager
    {
        private IReadOnlyDictionary<string, byte[]> credentials;
        public Manager(IReadOnlyDictionary<string, byte[]> credentials) => this.credentials = credentials;
        /// <summary>
        /// No identity hint is sent; the client's identity already names the pairing.
        /// </summary>
        public byte[]? GetHint() => null;

        public byte[]? GetPsk(byte[] identity)
        {
            string text;
            // A strict decoder throws on invalid UTF-8, so malformed identity bytes get no PSK
            // instead of a lossy lookup.
            try { text = new UTF8Encoding(false, true).GetString(identity); }
            catch (ArgumentException) { return null; }
            // A null PSK makes the server reject the identity as unknown (alert 115).
            return credentials.TryGetValue(text, out var psk) ? psk : null;
        }
    }

    /// <summary>
    /// A fresh crypto provider and random source for each connection.
    /// </summary>
    private static BcTlsCrypto NewCrypto() => new BcTlsCrypto(new SecureRandom());

    public static Stream ConnectClient(Stream transport, string localAppName, byte[] secret)
    {
        // The identity carries this side's app name, so it must match the name under which the
        // listener stored this pairing.
        var (identity, pairing) = Credential(localAppName, secret);
        return TlsPskStream.Connect(transport, new Client(NewCrypto(),
            new BasicTlsPskIdentity(identity, pairing)));
    }

    public static Stream AcceptServer(Stream transport, IReadOnlyList<(string AppName, byte[] Secret)> pairings)
    {
        // Credentials are rebuilt on every accept, so pairings saved or forgotten apply from the
        // next connection.
        var credentials = CredentialsFor(pairings);
        return TlsPskStream.Accept(transport, new Server(NewCrypto(), new Manager(credentials)));
    }

    /// <summary>The PSK identity → PSK map a TLS acceptor admits. Empty pairings are mapped
    /// to a single random never-matching identity so a no-pairings listener still answers a
    /// handshake (with unknown-identity) rather than erroring.</summary>
    public static IReadOnlyDictionary<string, byte[]> CredentialsFor(IReadOnlyList<(string AppName, byte[] Secret)> pairings)
    {
        var credentials = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (appName, secret) in pairings)
        {
            var (identity, pairing) = Credential(appName, secret);
            // When two pairings yield the same identity, the later one wins.
            credentials[identity] = pairing;
        }
        if (credentials.Count == 0)
            credentials["studioconnect-unpaired|" + Guid.NewGuid().ToString().ToUpperInvariant()] = RandomNumberGenerator.GetBytes(32);
        return credentials;
    }
}
