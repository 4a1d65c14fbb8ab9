/*
 * Derives the encrypted control and video ports from a plaintext control port, and packs them with
 * a version marker and the lowercased studio id into an mDNS TXT record.
 */
using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Companion.Policy;

/// <summary>
/// TLS ports are always plaintext control + 2 / + 3, advertised in the mDNS TXT record.
/// </summary>
public static class CompanionTlsWire
{
    public const string Version = "1";

    /// <summary>mDNS service type.</summary>
    public const string ServiceType = "_pelvalia._tcp";

    public const int DefaultControlPort = 8765;
    public const int DefaultVideoPort = 8766;

    /// <summary>
    /// With the default plaintext control port 8765, TLS control is 8767 and TLS video is 8768,
    /// just past the plaintext video port 8766.
    /// </summary>
    public static int ControlPort(int plaintextControl) => plaintextControl + 2;
    public static int VideoPort(int plaintextControl) => plaintextControl + 3;

    public static Dictionary<string, string> TxtRecord(int plaintextControl, Guid studioId) => new()
    {
        ["tls"] = ControlPort(plaintextControl).ToString(),
        ["tlsv"] = VideoPort(plaintextControl).ToString(),
        ["tlsver"] = Version,
        ["sid"] = studioId.ToString().ToLowerInvariant(),
    };
}
