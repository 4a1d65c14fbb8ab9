/*
 * Holds settings for the companion control server: ports, a studio name, limits on unregistered
 * connections and message sizes, and an optional factory that builds an mDNS advertiser.
 */
using PelvaLia.Core.Net;
using System.Collections.Generic;


namespace PelvaLia.Core.Companion.Link;


/// <summary>Startup configuration for <see cref="CompanionControlServer"/>.</summary>
public sealed class CompanionControlServerOptions
{
    public int ControlPort { get; init; } = 8765;
    public int? TlsPort { get; init; }
    public string StudioName { get; set; } = "PelvaLia";
    public int MaximumUnregisteredConnections { get; init; } = 16;
    public uint MaximumMessageBytes { get; init; } = 64_000_000;
    /// <summary>
    /// 64 * 1024 is 65,536 bytes, far below the 64,000,000-byte general message cap.
    /// </summary>
    public uint PreRegistrationMessageBytes { get; init; } = 64 * 1024;
    public Func<int, string, int, IReadOnlyDictionary<string, string>, IMdnsAdvertiser>? AdvertiserFactory { get; init; }
}
