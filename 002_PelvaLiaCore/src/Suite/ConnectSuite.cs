/*
 * Immutable records describing approved devices, bookmarks and servers found via mDNS with plain
 * and TLS service entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PelvaLia.Core.Net;

namespace PelvaLia.Core.Suite;

public sealed record StudioConnectApprovedDevice(
    string Id,
    string Label,
    DateTimeOffset ApprovedAt);

public sealed record StudioConnectBookmark(
    int Id,
    string? Reference,
    string? Version,
    bool HasMedia,
    string? Note)
{
    /// <summary>
    /// Only Reference decides emptiness; Version, Note and HasMedia are ignored.
    /// </summary>
    public bool IsEmpty => Reference is null;
}

public sealed record DiscoveredStudioConnectServer(
    string Name,
    MdnsServiceInfo? Plain,
    MdnsServiceInfo? Tls)
{
    /// <summary>
    /// Prefers Plain, falls back to Tls, null when neither was found.
    /// </summary>
    public MdnsServiceInfo? Primary => Plain ?? Tls;
}
