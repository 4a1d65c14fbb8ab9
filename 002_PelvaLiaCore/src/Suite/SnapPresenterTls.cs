using System;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PelvaLia.Core.Suite;

/// <summary>Trust-on-first-use pinning of SnapPresenter's self-signed certificate: the first connection
/// records its certificate's SHA-256, and every later one accepts it only on a match.</summary>
public static class SnapPresenterTls
{
    /// <summary>
    /// Only Matches lets a request carry the saved token, so neither a first contact nor a changed
    /// certificate sends it. An empty stored pin counts as first contact, and pins compare
    /// case-insensitively against the lowercase fingerprint.
    /// </summary>
    public enum PinDecision { FirstContact, Matches, Changed }

    /// <summary>No stored pin is first contact; an equal one (case-insensitive) matches; any other is a
    /// changed certificate.</summary>
    public static PinDecision Decide(string? stored, string observed)
        => string.IsNullOrEmpty(stored)
            ? PinDecision.FirstContact
            : string.Equals(stored, observed, StringComparison.OrdinalIgnoreCase)
                ? PinDecision.Matches
                : PinDecision.Changed;

    /// <summary>A request may carry the saved token only once the pin is confirmed to match.</summary>
    public static bool MayPresentToken(PinDecision? decision) => decision == PinDecision.Matches;

    /// <summary>The lowercase hex SHA-256 of the certificate's raw bytes.</summary>
    public static string Fingerprint(X509Certificate certificate)
        => Convert.ToHexStringLower(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>The fingerprint's first 16 hex digits as colon-separated pairs, "ab:cd:...".</summary>
    public static string ShortFingerprint(string fingerprint)
        => string.Join(":", Enumerable.Range(0, Math.Min(fingerprint.Length, 16) / 2)
            .Select(i => fingerprint.Substring(i * 2, 2)));
}

/// <summary>One SnapPresenter computer found on the network: its stable identity, its display name, and
/// where its pairing server listens.</summary>
public sealed record DiscoveredPresenter(string Id, string Name, string Host, int Port);
