using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Producers;

/// <summary>
/// The producer link's cryptography. Each side holds a P-256 key (the 32-byte private scalar,
/// stored base64url); the shared secret of a studio and a producer is ECDH, stretched with HKDF
/// over the producer id. Messages travel sealed with AES-256-GCM under a key per direction
/// ("up" to the studio, "down" to the producer); the envelope names its producer as <c>p</c>.
/// </summary>
public static class ProducerCrypto
{
    private const string SecretInfo = "pelvalia-producer-secret";
    private const string SealInfo = "pelvalia-producer-seal-";

    public static string Base64UrlEncode(byte[] bytes) => Licensing.LicenseVerifier.Base64UrlEncode(bytes);

    /// <summary>Null for null or malformed text; accepts padded or unpadded input.</summary>
    public static byte[]? Base64UrlDecode(string? text) =>
        string.IsNullOrEmpty(text) ? null : Licensing.LicenseVerifier.Base64UrlDecode(text.Trim());

    /// <summary>A fresh random secret (32 bytes, base64url), used for media keys.</summary>
    public static string RandomSecret() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>A fresh P-256 private scalar (32 bytes).</summary>
    public static byte[] NewPrivateKey()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return ecdh.ExportParameters(true).D!;
    }

    private static ECParameters Private(byte[] d)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = d });
        return ecdsa.ExportParameters(true);
    }

    /// <summary>The uncompressed public point (0x04 ‖ X ‖ Y) of a private key, base64url.</summary>
    public static string PublicKey(byte[] privateKey)
    {
        var q = Private(privateKey).Q;
        return Base64UrlEncode([0x04, .. q.X!, .. q.Y!]);
    }

    private static ECParameters? PublicParameters(string publicKey)
    {
        if (Base64UrlDecode(publicKey) is not { Length: 65 } raw || raw[0] != 0x04) return null;
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = raw[1..33], Y = raw[33..65] },
        };
    }

    /// <summary>The studio's short public id: the first 16 hex digits of SHA-256 of its public key.</summary>
    public static string StudioId(string publicKey) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(publicKey)))[..16];

    /// <summary>The secret one side shares with the other (base64url), or null when the peer's key
    /// is unusable.</summary>
    public static string? DeriveSecret(byte[] privateKey, string peerPublicKey, string producerId)
    {
        if (PublicParameters(peerPublicKey) is not { } peer) return null;
        try
        {
            using var mine = ECDiffieHellman.Create(Private(privateKey));
            using var theirs = ECDiffieHellman.Create(peer);
            var shared = mine.DeriveRawSecretAgreement(theirs.PublicKey);
            var secret = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32,
                Encoding.UTF8.GetBytes(producerId), Encoding.UTF8.GetBytes(SecretInfo));
            return Base64UrlEncode(secret);
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Six digits both screens show, so the operator can check they paired with each other.</summary>
    public static string Fingerprint(string secret)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        var n = (BitConverter.ToUInt32(hash, 0) & 0x7FFFFFFF) % 1_000_000;
        var digits = n.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        return digits[..3] + " " + digits[3..];
    }

    /// <summary>ECDSA P-256 / SHA-256 signature of the bearer, base64url: proves the studio key.</summary>
    public static string StudioSignature(byte[] privateKey, string bearer)
    {
        using var ecdsa = ECDsa.Create(Private(privateKey));
        return Base64UrlEncode(ecdsa.SignData(Encoding.UTF8.GetBytes(bearer), HashAlgorithmName.SHA256));
    }

    private static byte[]? SealKey(string secret, string direction) =>
        Base64UrlDecode(secret) is { Length: > 0 } raw
            ? HKDF.DeriveKey(HashAlgorithmName.SHA256, raw, 32, info: Encoding.UTF8.GetBytes(SealInfo + direction))
            : null;

    /// <summary>Seals a message for one direction: <c>{"p": id, "n": nonce, "c": ciphertext+tag}</c>.
    /// Null when the secret is unusable. <paramref name="nonce"/> (12 bytes) is random unless given.</summary>
    public static JsonObject? Seal(JsonObject message, string producerId, string secret, string direction,
        byte[]? nonce = null)
    {
        if (SealKey(secret, direction) is not { } key) return null;
        nonce ??= RandomNumberGenerator.GetBytes(12);
        if (nonce.Length != 12) return null;
        var plain = Encoding.UTF8.GetBytes(message.ToJsonString());
        var cipher = new byte[plain.Length + 16];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, plain, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length),
                Encoding.UTF8.GetBytes(producerId + "|" + direction));
        return new JsonObject
        {
            ["p"] = producerId,
            ["n"] = Base64UrlEncode(nonce),
            ["c"] = Base64UrlEncode(cipher),
        };
    }

    /// <summary>Opens a sealed envelope; null when it is not for this producer and direction, or
    /// fails authentication.</summary>
    public static JsonObject? Open(JsonObject envelope, string producerId, string secret, string direction)
    {
        if (envelope.Str("p") != producerId
            || Base64UrlDecode(envelope.Str("n")) is not { Length: 12 } nonce
            || Base64UrlDecode(envelope.Str("c")) is not { Length: >= 16 } cipher
            || SealKey(secret, direction) is not { } key)
            return null;
        var plain = new byte[cipher.Length - 16];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(nonce, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length), plain,
                Encoding.UTF8.GetBytes(producerId + "|" + direction));
        }
        catch (CryptographicException) { return null; }
        return Jn.Parse(plain);
    }
}
