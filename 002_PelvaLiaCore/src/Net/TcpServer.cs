using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PelvaLia.Core.Net;

/// <summary>
/// One accepted connection, already decrypted when TLS is on. Naming both matters: a plaintext
/// link is still a link, and it must never be mistaken for an encrypted one.
/// </summary>
/// <param name="Stream">The connection's duplex stream — cleartext, or decrypted when TLS is on.</param>
/// <param name="Remote">The peer's address.</param>
/// <param name="Encrypted">True exactly when <paramref name="Stream"/> is an encrypted TLS stream.</param>
/// <param name="Socket">The underlying socket.</param>
public sealed record AcceptedLink(Stream Stream, EndPoint? Remote, bool Encrypted, Socket Socket);

/// <summary>Options for <see cref="TcpServer"/>.</summary>
public sealed record TcpServerOptions
{
    /// <summary>
    /// Retry backoff by consecutive-failure count and by whether that site has ever yielded a
    /// working listener: null means stop.
    /// </summary>
    public Func<int, bool, TimeSpan?>? RetryDelay { get; init; }

    /// <summary>Server-side TLS. Left off, the seam stays plaintext.</summary>
    public TlsServer? Tls { get; init; }

    /// <summary>The longest the TLS handshake may run; 10 s by default.</summary>
    public TimeSpan TlsHandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Which address to listen on; <see cref="IPAddress.IPv6Any"/> by default.</summary>
    public IPAddress BindAddress { get; init; } = IPAddress.IPv6Any;
}
