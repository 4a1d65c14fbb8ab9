using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace PelvaLia.Core.Net;

/// The TCP face of a protocol's gateway ingest: a listening port that accepts dial-out links and hands each accepted link, already negotiated,
/// to the protocol. Everything wire-format stays in the protocol; this owns only the socket lifecycle and, when configured, the TLS
/// negotiation that turns a raw accept into an encrypted link.
public sealed class TcpServer : IAsyncDisposable
{
    private readonly int _requestedPort;
    private readonly TcpServerOptions _options;
    private readonly Func<AcceptedLink, Task> _onLink;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    private Task? _loop;
    private readonly TaskCompletionSource _bound = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public int Port { get; private set; }
    public bool IsListening { get; private set; }
    /// Consecutive failed bind/accept rounds since the last successful one.
    /// Protocols surface retries.
    public int RestartAttempts { get; private set; }
    /// Completes when the listener first binds, at the start or on a later retry.
    public Task Bound => _bound.Task;

    public TcpServer(int port, Func<AcceptedLink, Task> onLink, TcpServerOptions? options = null,
                     Action<string>? log = null)
    {
        _requestedPort = port;
        Port = port;
        _onLink = onLink;
        _options = options ?? new TcpServerOptions();
        _log = log;
    }

    public static bool IsAddressInUse(Exception e) =>
        e is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse;

    /// Starts the listener in the background and returns once the first bind has succeeded or failed.
    public async Task StartAsync()
    {
        // The loop completes this on the first bind, on a failed bind, or on stop, so StartAsync never
        // waits past one of those.
        var ready = new TaskCompletionSource();
        _loop = Task.Run(() => RunAsync(ready));
        await ready.Task.ConfigureAwait(false);
    }

    /// The listener recovers by itself: bind, then accept until that socket fails, waiting (per the
    /// options) between attempts, until cancelled. `ready` is signalled on the FIRST outcome only - bound or failed -
    /// and `Port` holds the effective port from then. A later successful rebind updates `Port` too.
    private async Task RunAsync(TaskCompletionSource ready)
    {
        int attempt = 0;
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                _listener = Bind();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                IsListening = true;
                attempt = 0;
                _bound.TrySetResult();
                ready.TrySetResult();

                while (!_cts.IsCancellationRequested)
                {
                    var socket = await _listener.AcceptSocketAsync(_cts.Token).ConfigureAwait(false);
                    // Not awaited, so a slow handshake or protocol handler never holds up the next
                    // accept. HandleAsync catches its own failures.
                    _ = Task.Run(() => HandleAsync(socket));
                }
                break;  // cancelled, not failed
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                IsListening = false;
                // Release the failed socket before the next bind attempt.
                try { _listener?.Stop(); } catch { }
                RestartAttempts = ++attempt;

                // The callback gets the attempt count and whether the port was taken. A null
                // result, or no callback at all, means give up.
                var delay = _options.RetryDelay?.Invoke(RestartAttempts, IsAddressInUse(e));
                _log?.Invoke($"Listener on {_requestedPort} failed ({e.Message}); " +
                    (delay is { } d ? $"retry {RestartAttempts} in {d.TotalSeconds:0.#}s" : "not retrying"));
                // The first failed bind releases StartAsync too; the retries go on in the background.
                ready.TrySetResult();
                if (delay is null) break;

                try { await Task.Delay(delay.Value, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        ready.TrySetResult();   // a stop before the first bind still releases StartAsync
    }

    private TcpListener Bind()
    {
        // Any IPv6 bind address becomes IPv6Any in dual mode, which takes both families on every
        // interface. An IPv4 address binds as given.
        var listener = _options.BindAddress.AddressFamily == AddressFamily.InterNetworkV6
            ? new TcpListener(new IPEndPoint(IPAddress.IPv6Any, _requestedPort))
            : new TcpListener(new IPEndPoint(_options.BindAddress, _requestedPort));

        if (_options.BindAddress.AddressFamily == AddressFamily.InterNetworkV6)
            listener.Server.DualMode = true;   // one socket, both families

        listener.Start(backlog: 128);
        return listener;
    }

    private async Task HandleAsync(Socket socket)
    {
        try
        {
            socket.NoDelay = true;
            // The stream owns the socket, so disposing whatever stream ends up wrapping it closes
            // the connection.
            Stream stream = new NetworkStream(socket, ownsSocket: true);
            bool encrypted = false;

            if (_options.Tls is { } tls)
            {
                stream = await tls.AuthenticateAsync(stream, _options.TlsHandshakeTimeout, _cts.Token).ConfigureAwait(false);
                encrypted = true;
            }

            await _onLink(new AcceptedLink(stream, socket.RemoteEndPoint, encrypted, socket)).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log?.Invoke($"Link from {SafeRemote(socket)} dropped: {e.Message}");
            // Reached on a failed handshake or when the protocol handler throws. Either way the
            // socket is closed here.
            try { socket.Dispose(); } catch { }
        }
    }

    private static string SafeRemote(Socket s) { try { return s.RemoteEndPoint?.ToString() ?? "?"; } catch { return "?"; } }

    /// Stops accepting, for good. No-op if never started.
    public async Task StopAsync()
    {
        // Cancel before Stop so that, whatever the interrupted accept throws, the loop sees
        // cancellation and does not rebind.
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        IsListening = false;
        // Awaiting the loop means no rebind can happen after StopAsync returns.
        if (_loop is not null) { try { await _loop.ConfigureAwait(false); } catch { } }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts.Dispose();
    }
}

/// Terminates TLS on accepted links before the protocol sees them.
/// Protocol-agnostic: one negotiated stream, then any plain command set rides
/// inside.
public sealed class TlsServer
{
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 _certificate;

    /// <summary>Presents <paramref name="certificate"/> on every handshake.</summary>
    public TlsServer(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate) =>
        _certificate = certificate;

    public async Task<SslStream> AuthenticateAsync(Stream inner, TimeSpan handshakeTimeout,
        CancellationToken ct = default)
    {
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout and the caller's token both abort the handshake, and the linked source is
        // disposed once it ends.
        cts.CancelAfter(handshakeTimeout);

        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                      System.Security.Authentication.SslProtocols.Tls13,
                CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
            }, cts.Token).ConfigureAwait(false);
            return ssl;
        }
        catch
        {
            // Disposing the SslStream also closes the inner stream, since it was not left open.
            ssl.Dispose();
            throw;
        }
    }
}
