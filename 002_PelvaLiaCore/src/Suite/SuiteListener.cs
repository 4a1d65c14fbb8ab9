using System.Net;
using System.Net.Sockets;

namespace PelvaLia.Core.Suite;

/// <summary>A mesh listening socket: binds at construction (port 0 lets the OS pick, and
/// <see cref="Port"/> reports what was bound), then hands every accepted client to the callback
/// until disposed. A bind failure throws from the constructor.</summary>
public sealed class SuiteListener : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Action<TcpClient> _onAccept;
    private readonly CancellationTokenSource _cts = new();

    public int Port { get; }

    public SuiteListener(Action<TcpClient> onAccept, IPAddress? address, int port)
    {
        _onAccept = onAccept;
        _listener = new TcpListener(address ?? IPAddress.Any, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) when (_cts.IsCancellationRequested) { return; }
            catch (SocketException) { continue; } // one failed accept (peer reset) keeps the port open
            try { _onAccept(client); }
            catch { client.Dispose(); }
        }
    }

    public void Dispose()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        try { _listener.Stop(); } catch (SocketException) { }
        _cts.Dispose();
    }
}
