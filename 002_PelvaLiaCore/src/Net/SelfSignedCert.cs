using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PelvaLia.Core.Net;

/// <summary>
/// Generates the long-lived self-signed certificate a snap host serves over TLS. The
/// certificate's SHA-256 is what pairing ships to a client, and what the client pins: a host
/// that cannot answer with this exact certificate is not the device we paired with.
///
/// This writes the certificate's DER by hand — a handful of well-known fields — and lets the
/// framework sign and reload it.
///
/// The certificate is deliberately not trusted by an authority: trust is established by the
/// fingerprint delivered out of band over the pairing channel, never by a CA.
/// </summary>
public static class SelfSignedCert
{
    #region Material

    /// <summary>What the host installs to serve TLS, and what it ships to a pairing client.</summary>
    /// <param name="Certificate">The certificate with its private key attached — the server's identity.</param>
    /// <param name="CertificateDer">The DER the client pins a live connection against.</param>
    /// <param name="PrivateKeyPkcs8">Lets an embedder keep the SAME keypair across a restart so a
    /// paired client still recognises its host.</param>
    /// <param name="Fingerprint">SHA-256 of the DER, lower-case hex — the value delivered out of band.</param>
    public sealed record Material(
        X509Certificate2 Certificate,
        byte[] CertificateDer,
        byte[] PrivateKeyPkcs8,
        string Fingerprint);

    #endregion

    #region DER

    /// <summary>SHA-256 with RSA (1.2.840.113549.1.1.11).</summary>
    public static readonly byte[] Sha256WithRsaEncryption = Oid(1, 2, 840, 113549, 1, 1, 11);

    /// <summary>RSA (1.2.840.113549.1.1.1).</summary>
    public static readonly byte[] RsaEncryption = Oid(1, 2, 840, 113549, 1, 1, 1);

    /// <summary>The commonName attribute (2.5.4.3) a certificate's subject and issuer both carry.</summary>
    public static readonly byte[] CommonNameOid = Oid(2, 5, 4, 3);

    /// <summary>The basicConstraints extension (2.5.29.19) — present so the leaf is unambiguous.</summary>
    public static readonly byte[] BasicConstraintsOid = Oid(2, 5, 29, 19);

    /// <summary>A length octet string in the short or long definite form.</summary>
    public static byte[] Length(int n)
    {
        // Lengths 0 to 127 fit the single-octet short form.
        if (n < 128)
        {
            return [(byte)n];
        }

        var octets = new List<byte>();
        for (int v = n; v > 0; v >>= 8)
        {
            octets.Insert(0, (byte)(v & 0xFF));
        }

        // The long form's first octet is 0x80 plus the count of length octets that follow, so 300
        // encodes as 0x82 0x01 0x2C.
        var head = (byte)(0x80 | octets.Count);
        return [head, .. octets];
    }

    /// <summary>A single tag-length-value element.</summary>
    public static byte[] Tlv(byte tag, byte[] content) => [tag, .. Length(content.Length), .. content];

    /// <summary>A DER sequence (tag 0x30) over its already-encoded elements.</summary>
    public static byte[] Sequence(params byte[][] parts) => Tlv(0x30, parts.SelectMany(p => p).ToArray());

    /// <summary>A DER set (tag 0x31) — an attribute's value holder.</summary>
    public static byte[] Set(byte[] content) => Tlv(0x31, content);

    /// <summary>DER NULL (tag 0x05) — an algorithm identifier's parameters.</summary>
    public static byte[] Null() => [0x05, 0x00];

    /// <summary>DER BOOLEAN (tag 0x01): 0xFF for true, 0x00 for false.</summary>
    public static byte[] Boolean(bool value) => Tlv(0x01, [value ? (byte)0xFF : (byte)0x00]);

    /// <summary>A DER octet string (tag 0x04).</summary>
    public static byte[] OctetString(byte[] content) => Tlv(0x04, content);

    /// <summary>A UTF-8 string (tag 0x0C) — the form a commonName is conventionally encoded in.</summary>
    public static byte[] Utf8String(string text) => Tlv(0x0C, Encoding.UTF8.GetBytes(text));

    /// <summary>A DER bit string, with the standard leading "unused bits" octet of zero.</summary>
    public static byte[] BitString(byte[] content)
    {
        // The key and the signature are whole octets, so no bits are ever unused.
        return Tlv(0x03, [0x00, .. content]);
    }

    /// <summary>An explicit context-specific wrapper — tag 0xA0 | number, e.g. [0] EXPLICIT version.</summary>
    public static byte[] Explicit(int number, byte[] content) => Tlv((byte)(0xA0 | number), content);

    /// <summary>
    /// A DER INTEGER carrying an UNSIGNED value — for a certificate serial number. The value is
    /// left padded so its top bit is clear, because a leading high bit would otherwise read as a
    /// negative number and silently change the certificate's identity.
    /// </summary>
    public static byte[] IntegerUnsigned(byte[] bytes)
    {
        // Leading zeros are dropped so the INTEGER is minimal, as DER requires.
        var trimmed = bytes.SkipWhile(b => b == 0x00).ToList();
        // An empty or all-zero input still needs one content octet, so zero encodes as 0x02 0x01
        // 0x00.
        if (trimmed.Count == 0)
        {
            trimmed.Add(0x00);
        }

        // For example, 0x80 becomes 0x00 0x80 so it still reads as 128, not -128.
        if ((trimmed[0] & 0x80) != 0)
        {
            trimmed.Insert(0, 0x00);
        }

        return Tlv(0x02, trimmed.ToArray());
    }

    /// <summary>A DER INTEGER from a small non-negative number — the form of version:v3 here.</summary>
    public static byte[] Integer(int value)
    {
        var octets = new List<byte>();
        int v = value;
        // The do-while emits one octet even for zero; Integer(2) encodes as 0x02 0x01 0x02.
        do
        {
            octets.Insert(0, (byte)(v & 0xFF));
            v >>= 8;
        }
        while (v > 0);
        return IntegerUnsigned(octets.ToArray());
    }

    /// <summary>A dotted object identifier packed into its DER form.</summary>
    public static byte[] Oid(params uint[] arcs)
    {
        // The first two arcs share one octet as first*40+second, so 1.2 packs to 42 (0x2A) and 2.5
        // to 85 (0x55).
        var content = new List<byte> { (byte)(arcs[0] * 40 + arcs[1]) };
        foreach (var arc in arcs.Skip(2))
        {
            // Base-128, most significant group first, every group but the last flagged.
            var group = new List<byte> { (byte)(arc & 0x7F) };
            // For example, 840 becomes 0x86 0x48 and 113549 becomes 0x86 0xF7 0x0D; an arc under
            // 128 stays a single unflagged octet.
            for (uint v = arc >> 7; v > 0; v >>= 7)
            {
                group.Insert(0, (byte)((v & 0x7F) | 0x80));
            }

            content.AddRange(group);
        }

        return Tlv(0x06, content.ToArray());
    }

    /// <summary>
    /// A DER time. UTCTime covers 1950–2049 and GeneralizedTime is required after that; RFC 5280
    /// mandates as much and a strict resolver rejects the other choice.
    /// </summary>
    public static byte[] Time(DateTime utc)
    {
        // A DateTime of Unspecified kind is treated as local here and shifted; DateTime.UtcNow
        // passes through unchanged.
        utc = utc.ToUniversalTime();
        string rest = $"{utc.Month:D2}{utc.Day:D2}{utc.Hour:D2}{utc.Minute:D2}{utc.Second:D2}Z";
        // Twenty years past any date after 2029 lands beyond 2049, so Create's notAfter then takes
        // the GeneralizedTime branch.
        if (utc.Year is >= 1950 and <= 2049)
        {
            // UTCTime keeps only two year digits, so 2045 is written as "45".
            return Tlv(0x17, Encoding.ASCII.GetBytes($"{utc.Year % 100:D2}{rest}"));
        }

        return Tlv(0x18, Encoding.ASCII.GetBytes($"{utc.Year:D4}{rest}"));
    }

    /// <summary>
    /// A name as a single relative distinguished name carrying one commonName. The same bytes
    /// serve as issuer and subject, which is what makes the certificate self-signed.
    /// </summary>
    public static byte[] Name(string commonName) =>
        Sequence(Set(Sequence(CommonNameOid, Utf8String(commonName))));

    /// <summary>
    /// A random 128-bit unsigned serial with its top bit clear, so the DER needs no padding to
    /// stay non-negative.
    /// </summary>
    public static byte[] RandomSerial()
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the serial non-negative, and setting 0x40 keeps the first
        // octet non-zero, so IntegerUnsigned neither trims nor pads it and the serial always
        // encodes as exactly 16 content octets.
        serial[0] = (byte)((serial[0] & 0x7F) | 0x40);
        return serial;
    }

    /// <summary>
    /// The signed part of the certificate: version, serial, signature algorithm, validity, the
    /// subject key, and basicConstraints marking the leaf as NOT a CA.
    /// </summary>
    public static byte[] TbsCertificate(string commonName, byte[] publicKeyPkcs1, DateTime notBefore, DateTime notAfter, byte[] serial)
    {
        byte[] signatureAlgorithm = Sequence(Sha256WithRsaEncryption, Null());

        byte[] publicKeyInfo = Sequence(
            Sequence(RsaEncryption, Null()),
            BitString(publicKeyPkcs1));

        // basicConstraints, critical TRUE; its value is an empty SEQUENCE, which means cA FALSE.
        byte[] constraints = Sequence(
            BasicConstraintsOid,
            Boolean(true),
            OctetString(Sequence()));
        // Extensions sit under [3] and are only allowed in v3, which is why the version is encoded
        // as 2.
        byte[] extensions = Explicit(3, Sequence(constraints));

        // The field order is fixed by the X.509 TBSCertificate structure; reordering makes the DER
        // unparseable.
        return Sequence(
            Explicit(0, Integer(2)),       // version v3
            IntegerUnsigned(serial),
            signatureAlgorithm,
            Name(commonName),              // issuer == subject: self-signed
            Sequence(Time(notBefore), Time(notAfter)),
            Name(commonName),
            publicKeyInfo,
            extensions);
    }

    /// <summary>
    /// The full DER: TBSCertificate, the (identical) signature algorithm, and the signature over
    /// the TBS bytes exactly as they were encoded.
    /// </summary>
    public static byte[] BuildDer(string commonName, byte[] publicKeyPkcs1, DateTime notBefore, DateTime notAfter, Func<byte[], byte[]> sign, byte[]? serial = null)
    {
        // A given serial makes the output reproducible; without one, every build gets a fresh
        // random serial.
        var tbs = TbsCertificate(commonName, publicKeyPkcs1, notBefore, notAfter, serial ?? RandomSerial());
        // The signature covers these exact bytes, so the TBS must be embedded as it is and never
        // re-encoded.
        var signature = sign(tbs);
        // This algorithm must match the one inside the TBS, or verifiers reject the certificate.
        return Sequence(tbs, Sequence(Sha256WithRsaEncryption, Null()), BitString(signature));
    }

    #endregion

    #region Fingerprint

    /// <summary>The fingerprint a pairing advertisement carries: SHA-256 of the DER, lower-case hex.</summary>
    public static string Fingerprint(byte[] der) => Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant();

    #endregion

    #region Generation

    /// <summary>
    /// Generate a fresh certificate for <paramref name="commonName"/>. The host keeps the result
    /// for the life of the install; constructing it is the slowest part of serving TLS, so it is
    /// not rebuilt per connection.
    /// </summary>
    /// <param name="commonName">The hostname the certificate asserts — what a client's own hostname check runs against.</param>
    /// <param name="now">The moment the validity window stands on; UTC now by default.</param>
    public static Material Create(string commonName, DateTime? now = null)
    {
        var at = now ?? DateTime.UtcNow;

        // The key is disposed when Create returns; the PKCS#8 export below is the only place it
        // survives.
        using var key = RSA.Create(2048);
        var der = BuildDer(
            commonName,
            key.ExportRSAPublicKey(),
            notBefore: at.AddDays(-1),          // a hair in the past so a slightly fast clock still validates
            notAfter: at.AddYears(20),          // outlives any install; the fingerprint is what is trusted
            tbs => key.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        byte[] pkcs8 = key.ExportPkcs8PrivateKey();
        return Assemble(der, pkcs8);
    }

    /// <summary>
    /// Rebuild the usable certificate — DER plus its private key — from a DER the host already
    /// persisted.
    /// </summary>
    public static Material Assemble(byte[] der, byte[] pkcs8)
    {
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(pkcs8, out _);

        using var loaded = X509CertificateLoader.LoadCertificate(der);
        // CopyWithPrivateKey throws when the key does not match the certificate's public key, so a
        // mismatched DER and PKCS#8 pair fails here.
        using var withKey = loaded.CopyWithPrivateKey(rsa);

        // Export and re-import as PKCS#12, which yields a fresh, independent instance whose
        // private key stays exportable.
        byte[] pfx = withKey.Export(X509ContentType.Pfx);
        var certificate = X509CertificateLoader.LoadPkcs12(pfx, password: null, X509KeyStorageFlags.Exportable);

        // The fingerprint comes from the persisted DER, so reassembling the same bytes after a
        // restart yields the same pinned value.
        return new Material(certificate, der, pkcs8, Fingerprint(der));
    }

    #endregion
}
