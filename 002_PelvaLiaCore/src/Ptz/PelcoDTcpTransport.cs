using System.Net.Sockets;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// <see cref="IViscaTransport"/> over TCP for Pelco-D. Pelco-D cameras send
/// no replies, so nothing is read.
///
/// Reconnects at most once per send attempt (the current socket first, then
/// one fresh one, each connect limited to 3 seconds) rather than running a
/// reconnect loop. A send that fails twice just fails this time.
/// </summary>
public sealed class PelcoDTcpTransport : IViscaTransport, IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private TcpClient? _client;

    public PelcoDTcpTransport(string host, int port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>
    /// Never raised — Pelco-D cameras don't answer. Present only so this type
    /// satisfies <see cref="IViscaTransport"/>; a subscriber just never hears
    /// anything.
    /// </summary>
    public event Action<byte[]>? Reply
    {
        add { }
        remove { }
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        // One send at a time, so frames never interleave on the socket and _client is never
        // swapped mid-write. Taken outside the try, so a cancelled wait releases nothing.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // Covers both no client yet and one last seen disconnected; the old client is
                    // disposed before it is replaced.
                    if (_client is not { Connected: true })
                    {
                        _client?.Dispose();
                        // NoDelay sends each small frame at once instead of holding it back to
                        // coalesce.
                        _client = new TcpClient { NoDelay = true };

                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        // The 3-second limit shows up as OperationCanceledException while ct is
                        // not cancelled, so the filter below counts it as a failed attempt.
                        timeout.CancelAfter(TimeSpan.FromSeconds(3));
                        await _client.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false);
                    }

                    await _client.GetStream().WriteAsync(data, ct).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when ((ex is SocketException or IOException or OperationCanceledException) && !ct.IsCancellationRequested)
                {
                    // Dropping the socket makes the next attempt connect fresh. After the second
                    // failure the loop ends and the method returns without throwing.
                    _client?.Dispose();
                    _client = null;
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
    }
}
