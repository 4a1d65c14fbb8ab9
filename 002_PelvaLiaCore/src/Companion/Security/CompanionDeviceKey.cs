using System;
using System.Security.Cryptography;
using System.Text;

namespace PelvaLia.Core.Companion.Security;

/// <summary>
/// The challenge-response math that lets an approved device reconnect without
/// operator approval. Neither side sends the key: the studio issues a random
/// nonce and the device returns HMAC-SHA256(key, message). The message binds
/// the device, the studio, and the nonce, so a captured proof fails as soon as
/// either identity or the nonce changes.
/// </summary>
public static class CompanionDeviceKey
{
    /// <summary>
    /// Separate context strings keep a proof for one message kind from verifying as the other. Both
    /// sides must use identical strings, or every proof fails.
    /// </summary>
    public const string ProofContext = "pelvalia-companion-v1";
    public const string CertProofContext = "pelvalia-studio-cert-v1";

    /// <summary>
    /// The HMAC covers exact bytes, so both sides must format GUIDs the same way. Lowercase removes
    /// the case ambiguity.
    /// </summary>
    static string Lower(System.Guid g) => g.ToString().ToLowerInvariant();

    /// <summary>
    /// Fields are joined with '|'. That character never occurs in a GUID string or in base64, so
    /// adjacent fields cannot run into each other.
    /// </summary>
    public static byte[] ProofMessage(System.Guid deviceId, System.Guid studioId, byte[] nonce)
        => Encoding.UTF8.GetBytes($"{ProofContext}|{Lower(deviceId)}|{Lower(studioId)}|{System.Convert.ToBase64String(nonce)}");

    /// <summary>
    /// The fingerprint is lowercased for the same byte-exact reason as the GUIDs.
    /// </summary>
    public static byte[] CertProofMessage(System.Guid deviceId, System.Guid studioId, string certSha256, byte[] nonce)
        => Encoding.UTF8.GetBytes($"{CertProofContext}|{Lower(deviceId)}|{Lower(studioId)}|{certSha256.ToLowerInvariant()}|{System.Convert.ToBase64String(nonce)}");

    public static byte[] Proof(byte[] key, System.Guid deviceId, System.Guid studioId, byte[] nonce)
        => HMACSHA256.HashData(key, ProofMessage(deviceId, studioId, nonce));

    public static byte[] CertProof(byte[] key, System.Guid deviceId, System.Guid studioId, string certSha256, byte[] nonce)
        => HMACSHA256.HashData(key, CertProofMessage(deviceId, studioId, certSha256, nonce));

    /// <summary>
    /// The comparison takes the same time wherever the bytes differ. A proof of the wrong length
    /// returns false.
    /// </summary>
    public static bool Verify(byte[] proof, byte[] key, System.Guid deviceId, System.Guid studioId, byte[] nonce)
        => CryptographicOperations.FixedTimeEquals(proof, Proof(key, deviceId, studioId, nonce));

    public static bool NeedsChallenge(bool supportsDeviceKey, bool hasKey) => supportsDeviceKey && hasKey;

    /// <summary>
    /// If any condition is missing, the device falls back to operator approval.
    /// </summary>
    public static CompanionAdmission Admission(bool supportsDeviceKey, bool hasKey, bool proofValid)
        => supportsDeviceKey && hasKey && proofValid ? CompanionAdmission.VerifiedKnownDevice : CompanionAdmission.ApprovalRequired;

    /// <summary>
    /// A device that just verified keeps its existing key. Only key-capable devices admitted some
    /// other way get a new one.
    /// </summary>
    public static bool ShouldIssueKey(bool supportsDeviceKey, bool verified)
        => supportsDeviceKey && !verified;

    /// <summary>Fresh 256-bit material for keys and pairing proofs.</summary>
    public static byte[] RandomBytes(int count = 32) => RandomNumberGenerator.GetBytes(count);
}

/// <summary>
/// Values are held by reference, not copied. Setting Unreadable makes every read report Unreadable
/// while leaving stored items in place.
/// </summary>
public sealed class InMemoryCompanionSecretStore : ICompanionSecretStore
{
    readonly System.Collections.Concurrent.ConcurrentDictionary<(string service, string account), byte[]> _items = new();

    public bool Unreadable { get; set; }

    public SecretLookup TryGet(string service, string account, out byte[] value)
    {
        // The out value is always assigned and stays empty unless the lookup finds the entry.
        value = System.Array.Empty<byte>();
        if (Unreadable) return SecretLookup.Unreadable;
        if (!_items.TryGetValue((service, account), out var stored)) return SecretLookup.Absent;
        value = stored;
        return SecretLookup.Found;
    }

    public bool Set(string service, string account, byte[] value)
    {
        _items[(service, account)] = value;
        // This store always reports the write as successful.
        return true;
    }

    public void Delete(string service, string account) => _items.TryRemove((service, account), out _);
}
