using System.Net.Sockets;
using Org.BouncyCastle.Tls;
using PelvaLia.Core.Net;

namespace PelvaLia.Core.Suite;

/// <summary>
/// BouncyCastle's blocking TLS protocol over a stream, for the PSK profile: the handshake runs
/// in <see cref="Connect"/> / <see cref="Accept"/>, and the returned stream carries application
/// data, with a read and a write able to run at once.
/// </summary>
public static class TlsPskStream
{
    public static Stream Connect(Stream transport, Org.BouncyCastle.Tls.TlsClient client)
    {
        var protocol = new TlsClientProtocol(transport);
        protocol.Connect(client);
        return new Duplex(protocol.Stream);
    }

    public static Stream Accept(Stream transport, Org.BouncyCastle.Tls.TlsServer server)
    {
        var protocol = new TlsServerProtocol(transport);
        protocol.Accept(server);
        return new Duplex(protocol.Stream);
    }

    /// <summary>Runs each async read, write and flush as the protocol's blocking call on the thread
    /// pool. The protocol reads and writes on separate paths, so a write goes out while a read
    /// waits; Stream's own async methods would run the two one after the other.</summary>
    private sealed class Duplex(Stream inner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override void Flush() => inner.Flush();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            Task.Run(() => inner.Read(buffer, offset, count), ct);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            Task.Run(() => inner.Write(buffer, offset, count), ct);
        public override Task FlushAsync(CancellationToken ct) => Task.Run(inner.Flush, ct);

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}

/// <summary>
/// Opens mesh links: dials an advertised peer (inside TLS-PSK when a pairing secret is given,
/// plaintext otherwise) or completes an accepted TLS connection. A TLS failure, or a handshake
/// that outlasts its timeout, surfaces as <see cref="SuiteTlsHandshakeException"/> with a reason.
/// </summary>
public static class SuiteTransport
{
    public static async Task<SuiteLink> DialAsync(MdnsServiceInfo endpoint, byte[]? secret, string localAppName,
        TimeSpan handshakeTimeout, Func<uint> maxFrame, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            // A resolved address is tried first; the host name is the fallback.
            var connected = false;
            Exception? last = null;
            foreach (var host in endpoint.Addresses.Append(endpoint.Host).Where(h => !string.IsNullOrEmpty(h)))
            {
                try
                {
                    await client.ConnectAsync(host.TrimEnd('.'), endpoint.Port, ct).ConfigureAwait(false);
                    connected = true;
                    break;
                }
                catch (SocketException e)
                {
                    last = e;
                    client.Dispose();
                    client = new TcpClient { NoDelay = true };
                }
            }
            if (!connected) throw last ?? new SocketException((int)SocketError.HostNotFound);
            var stream = client.GetStream();
            if (secret is null) return new SuiteLink(stream, isEncrypted: false, maxFrame);
            var secure = await HandshakeAsync(() => StudioConnectTls.ConnectClient(stream, localAppName, secret),
                stream, handshakeTimeout, ct).ConfigureAwait(false);
            return new SuiteLink(secure, isEncrypted: true, maxFrame);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public static async Task<SuiteLink> AcceptTlsAsync(TcpClient client,
        IReadOnlyList<(string AppName, byte[] Secret)> pairings, TimeSpan handshakeTimeout, Func<uint> maxFrame)
    {
        client.NoDelay = true;
        var stream = client.GetStream();
        try
        {
            var secure = await HandshakeAsync(() => StudioConnectTls.AcceptServer(stream, pairings),
                stream, handshakeTimeout, CancellationToken.None).ConfigureAwait(false);
            return new SuiteLink(secure, isEncrypted: true, maxFrame);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Runs the blocking handshake off the caller's thread; closing the transport is what
    /// ends one that outlasts the timeout.</summary>
    private static async Task<Stream> HandshakeAsync(Func<Stream> handshake, Stream transport, TimeSpan timeout,
        CancellationToken ct)
    {
        var work = Task.Run(handshake, CancellationToken.None);
        try
        {
            return await work.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException e)
        {
            transport.Dispose();
            _ = work.ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
            throw new SuiteTlsHandshakeException("the other device did not finish the encrypted handshake in time", e);
        }
        catch (Exception e) when (e is not OperationCanceledException && StudioConnectTls.HandshakeFailure(e) is { } reason)
        {
            throw new SuiteTlsHandshakeException(reason, e);
        }
    }
}
