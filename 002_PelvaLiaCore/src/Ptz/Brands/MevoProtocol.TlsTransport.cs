using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>A Mevo connection target (host + TLS port).</summary>
public sealed record MevoTarget(string Host, int Port = 38000);

/// <summary>
/// Production TLS 1.2 (+1.3) transport, certificate validation disabled: the
/// Mevo presents a self-signed cert under the vendor's private CA "MevoAPI".
/// SslStream.ReadAsync/WriteAsync are native-async → CancellationToken is
/// first-class.
/// </summary>
public sealed class MevoTlsTransport : IMevoTransport
{
    public const int ReceiveSize = 65536;

    public async Task<IMevoConnection> OpenAsync(MevoTarget target, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(target.Host, target.Port, ct).ConfigureAwait(false);
            SslStream ssl = new(
                client.GetStream(),
                leaveInnerStreamOpen: false,
                // Mevo firmware presents a self-signed cert from the
                // vendor's private CA "MevoAPI"; default chain validation
                // fails.
                userCertificateValidationCallback: (_, _, _, _) => true);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = target.Host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, ct).ConfigureAwait(false);
            return new Connection(client, ssl);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private sealed class Connection : IMevoConnection
    {
        private readonly TcpClient _client;
        private readonly SslStream _ssl;

        public Connection(TcpClient client, SslStream ssl)
        {
            _client = client;
            _ssl = ssl;
        }

        public async Task SendAsync(byte[] frame, CancellationToken ct)
        {
            await _ssl.WriteAsync(frame, ct).ConfigureAwait(false);
            await _ssl.FlushAsync(ct).ConfigureAwait(false);
        }

        public async Task<byte[]> ReceiveAsync(CancellationToken ct)
        {
            var buffer = new byte[MevoTlsTransport.ReceiveSize];
            var n = await _ssl.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (n <= 0)
            {
                throw MevoException.Closed();
            }
            return buffer.AsSpan(0, n).ToArray();
        }

        public void Dispose()
        {
            _ssl.Dispose();
            _client.Dispose();
        }
    }
}
