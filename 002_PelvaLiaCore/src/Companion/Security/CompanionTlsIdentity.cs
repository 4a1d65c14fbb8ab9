using System;
using System.Security.Cryptography.X509Certificates;
using PelvaLia.Core.Net;

namespace PelvaLia.Core.Companion.Security;

/// <summary>
/// Keeps one self-signed identity per studio in the keychain, so the
/// certificate — and therefore the fingerprint phones pin — survives app
/// restarts and quits alike.
///
/// The certificate is regenerated when stored material is missing or
/// unusable. Stored entries are keyed by the studio's subject, so a different
/// studio never reuses another's material. Reads are tri-state like the rest
/// of the store: an unreadable keychain yields no identity and never
/// overwrites the stored one.
/// </summary>
public sealed class CompanionTlsIdentity
{
    readonly ICompanionSecretStore _secrets;
    readonly Func<Guid> _studioId;
    readonly Func<DateTime>? _now;

    public const string Service = "com.lumenaproductions.pelvalia.companionTLS";

    /// <summary>
    /// The gate serialises loading and generating, so concurrent first calls cannot mint two
    /// different certificates.
    /// </summary>
    readonly object _gate = new();
    SelfSignedCert.Material? _cached;

    /// <summary>
    /// <paramref name="studioId"/> is resolved at material time: it is allowed
    /// to be unavailable at construction and to differ between calls.
    /// </summary>
    public CompanionTlsIdentity(ICompanionSecretStore secrets, Func<Guid> studioId, Func<DateTime>? now = null)
    {
        _secrets = secrets;
        _studioId = studioId;
        _now = now;
    }

    /// <summary>
    /// The subject a studio's certificate must carry. Kept as a function so a
    /// certificate for a different studio can be recognised rather than
    /// silently reused.
    /// </summary>
    public static string CommonName(Guid studioId) => "PelvaLia " + studioId.ToString().ToLowerInvariant();

    /// <summary>
    /// The current identity, loading or generating it if needed. Null when the
    /// keychain is unreadable or a freshly generated identity could not be
    /// stored.
    /// </summary>
    public SelfSignedCert.Material? Material()
    {
        lock (_gate)
        {
            // Once cached, the identity is returned even if the studio id has changed since. Only
            // Purge clears it.
            if (_cached is not null) return _cached;

            var studioId = _studioId();
            var service = Service;
            // The accounts derive from the common name, so each studio id reads and writes its own
            // entries.
            var certAccount = CommonName(studioId) + ".cert";
            var keyAccount = CommonName(studioId) + ".key";

            // Read both halves. An unreadable keychain must not overwrite a
            // stored identity with a fresh one (that would change the
            // fingerprint and strand every paired phone), so no identity is
            // served until it can be read again.
            var certStatus = _secrets.TryGet(service, certAccount, out var certDer);
            var keyStatus = _secrets.TryGet(service, keyAccount, out var keyDer);
            if (certStatus == SecretLookup.Unreadable || keyStatus == SecretLookup.Unreadable)
                return null;

            // Assembly is attempted only when both halves were found. If either half is absent,
            // both are regenerated.
            if (certStatus == SecretLookup.Found && keyStatus == SecretLookup.Found)
            {
                try
                {
                    // If Assemble throws, control falls through to replacement, which overwrites
                    // both stored halves.
                    return _cached = SelfSignedCert.Assemble(certDer, keyDer);
                }
                catch (Exception) { /* fall through: stored material is unusable, replace it */ }
            }

            // When no clock was supplied, Create receives null.
            var material = SelfSignedCert.Create(CommonName(studioId), _now?.Invoke());

            // Only cache when the replacement reached the keychain. Otherwise
            // later requests would each mint a fresh certificate and phones
            // would see the fingerprint change without any rotation.
            if (!_secrets.Set(service, certAccount, material.CertificateDer)
                || !_secrets.Set(service, keyAccount, material.PrivateKeyPkcs8))
            {
                // A failed write returns null without caching, so the next call retries the whole
                // load.
                return null;
            }

            return _cached = material;
        }
    }

    /// <summary>
    /// The fingerprint phones pin; null when no identity can be produced.
    /// </summary>
    public string? Fingerprint => Material()?.Fingerprint;

    /// <summary>
    /// A certificate-bearing handle for the listener; null when no
    /// identity can be produced.
    /// </summary>
    public X509Certificate2? Certificate => Material()?.Certificate;

    /// <summary>
    /// A handshake server for the visual stream's studio endpoint, wrapping
    /// the same certificate the fingerprint is read from.
    /// </summary>
    public TlsServer? Server()
    {
        var certificate = Certificate;
        // With no identity, there is no server to hand out.
        return certificate is null ? null : new TlsServer(certificate);
    }

    /// <summary>
    /// Removes the stored material and the in-memory cache. The next use
    /// generates a fresh identity, which assigns paired devices a new
    /// fingerprint; they must be trusted again.
    /// </summary>
    public void Purge()
    {
        lock (_gate)
        {
            // This deletes the entries for the studio id current now. Clearing the cache forces
            // the next Material call to read or generate again.
            var commonName = CommonName(_studioId());
            _secrets.Delete(Service, commonName + ".cert");
            _secrets.Delete(Service, commonName + ".key");
            _cached = null;
        }
    }
}
