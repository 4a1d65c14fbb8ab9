/*
 * Runs a line-oriented TCP session with a camera. A factory dials the socket, and a background
 * pump appends every received chunk to one shared buffer under a lock. Each reader runs an
 * extractor on the front of that buffer; when the extractor finds nothing, the reader waits on a
 * one-shot signal that the pump replaces and completes on each arrival or disconnect, bounded by
 * the session timeout. ConnectAsync must run before any send. Close empties the buffer and wakes
 * waiters so they fail with Closed. Every failure surfaces as a CameraTcpException carrying a
 * kind.
 */
using System.Net.Sockets;
using System.Text;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// A failure the client could report to the host: connect, send, closed by the camera, or a
/// read that ran out of time.
/// </summary>
public sealed class CameraTcpException(CameraTcpErrorKind kind, string? message = null)
    : Exception(message ?? kind.ToString())
{
    public CameraTcpErrorKind Kind { get; } = kind;
}

/// <summary>
/// The one place that actually dials a socket.
/// <para>
/// TCP_NODELAY because every command is one short line and Nagle would hold it up for
/// nothing.
/// </para>
/// </summary>
public sealed class TcpLineConnectionFactory : ILineConnectionFactory
{
    public static readonly TcpLineConnectionFactory Instance = new();

    public async Task<ILineConnection> ConnectAsync(string host, int port, CancellationToken ct)
    {
        // If the connect fails or is cancelled, the socket is disposed and the original exception
        // is rethrown unchanged; CameraTcpLineClient.ConnectAsync is what turns it into a
        // CameraTcpException.
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, ct).ConfigureAwait(false);
            return new TcpLineConnection(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private sealed class TcpLineConnection : ILineConnection
    {
        private TcpClient tcp;
        private readonly NetworkStream _stream;

        public TcpLineConnection(TcpClient client)
        {
            tcp = client;
            _stream = tcp.GetStream();
        }

        public Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
            => _stream.WriteAsync(data, ct).AsTask();

        public Task<int> ReceiveAsync(Memory<byte> buffer, CancellationToken ct)
            => _stream.ReadAsync(buffer, ct).AsTask();

        /// <summary>
        /// Disposing the TcpClient also closes the stream taken from it, which ends any pending
        /// ReceiveAsync in the pump.
        /// </summary>
        public void Dispose() => tcp.Dispose();
    }
}

/// <summary>
/// A persistent TCP session with a receive buffer and ordered consumption, so a caller can
/// take one response, act on it, and then ask for the next:
/// <code>
/// await session.SendAsync("setgainup,6000000");
/// var reply = await session.ReadUntilAsync("\r\n");   // the status line
/// await session.SendAsync("readgain");
/// var line  = await session.ReadLineAsync();           // now a fresh value
/// </code>
/// <para>
/// This object never parses command syntax.
/// </para>
/// </summary>
public sealed class CameraTcpLineClient : IDisposable
{
    /// <summary>Read-buffer size. Reads come in chunks and accumulate rather than assuming
    /// one read is one message.</summary>
    public const int ReceiveChunkSize = 4096;

    private readonly string _host;
    private readonly int _port;
    private readonly TimeSpan _timeout;
    private readonly ILineConnectionFactory _factory;

    /// <summary>
    /// Shared by the pump, which appends, and by readers, which remove from the front; it is only
    /// touched under _lock.
    /// </summary>
    private readonly List<byte> _buffer = new();
    private readonly object _lock = new();

    /// <summary>
    /// Null before ConnectAsync and after Close; sends then fail with NotConnected.
    /// </summary>
    private ILineConnection? _connection;
    private CancellationTokenSource? _pumpCts;
    /// <summary>
    /// Set by Close or by the pump when the current connection ends. Readers still drain a value
    /// already buffered before they report Closed.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// A one-shot signal. Wake swaps in a fresh one and completes the old one, so a reader that
    /// captured the task before an arrival is always released by it.
    /// </summary>
    private TaskCompletionSource _activity = NewSignal();

    public CameraTcpLineClient(string host, int port, TimeSpan timeout,
                               ILineConnectionFactory? factory = null)
    {
        _host = host;
        _port = port;
        _timeout = timeout;
        _factory = factory ?? TcpLineConnectionFactory.Instance;
    }

    /// <summary>
    /// Continuations run asynchronously so that a woken reader does not resume inline on the pump's
    /// thread inside TrySetResult.
    /// </summary>
    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Open the connection and start the receive loop.</summary>
    public async Task ConnectAsync()
    {
        // The timeout bounds only the dial here; each read applies the same span separately.
        using var cts = new CancellationTokenSource(_timeout);
        ILineConnection connection;
        try
        {
            connection = await _factory.ConnectAsync(_host, _port, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, including the timeout firing, is reported as Timeout rather than
            // Failed.
            throw new CameraTcpException(CameraTcpErrorKind.Timeout);
        }
        catch (Exception e) when (e is not CameraTcpException)
        {
            throw new CameraTcpException(CameraTcpErrorKind.Failed, e.Message);
        }

        // Installing a new connection makes an older pump stop at its ReferenceEquals check, so it
        // can no longer append to the buffer or mark this session closed.
        lock (_lock)
        {
            _connection = connection;
            _closed = false;
            _pumpCts = new CancellationTokenSource();
        }
        // Receiving appends to the buffer as bytes arrive, so nothing is lost before a
        // reader asks for it.
        _ = PumpAsync(connection, _pumpCts.Token);
    }

    /// <summary>Drop the connection and fail anything still waiting with <c>Closed</c>.</summary>
    public void Close()
    {
        // State is taken and reset under the lock, while cancel, dispose and wake run outside it.
        ILineConnection? connection;
        CancellationTokenSource? cts;
        lock (_lock)
        {
            connection = _connection;
            cts = _pumpCts;
            _connection = null;
            _pumpCts = null;
            // Bytes received but not yet read are discarded, so nothing from this connection
            // reaches a later read.
            _buffer.Clear();
            _closed = true;
        }
        cts?.Cancel();
        connection?.Dispose();
        // Woken readers find _closed set and an empty buffer, so they throw Closed instead of
        // waiting out the timeout.
        Wake();
    }

    public void Dispose() => Close();

    // === SEND ==================================================================

    /// <summary>Send raw bytes — an unterminated probe, a HEX string, or a quoted reply.</summary>
    public async Task SendAsync(byte[] data)
    {
        ILineConnection? connection;
        lock (_lock) connection = _connection;
        if (connection is null) throw new CameraTcpException(CameraTcpErrorKind.NotConnected);
        try
        {
            // No token is passed, so a send is not bounded by the session timeout.
            await connection.SendAsync(data, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not CameraTcpException)
        {
            throw new CameraTcpException(CameraTcpErrorKind.Failed, e.Message);
        }
    }

    /// <summary>Send text with the terminator appended, UTF-8.</summary>
    public Task SendAsync(string text, string terminator = "\r\n")
        => SendAsync(Encoding.UTF8.GetBytes(text + terminator));

    // === READ ==================================================================

    /// <summary>
    /// Up to <paramref name="maxLength"/> bytes: whatever has already arrived, or the next
    /// chunk.
    /// </summary>
    public Task<byte[]?> ReadDataAsync(int maxLength = ReceiveChunkSize)
        => ReadAsync(buffer =>
        {
            // Returning null tells ReadAsync there is nothing yet, so it waits for more data.
            if (buffer.Count == 0) return null;
            // Example: 10 bytes buffered with maxLength 4 returns the first 4 and leaves 6. A
            // maxLength of 0 returns an empty array and consumes nothing.
            var take = Math.Min(maxLength, buffer.Count);
            var result = buffer.GetRange(0, take).ToArray();
            buffer.RemoveRange(0, take);
            return result;
        });

    /// <summary>
    /// One LF- or CRLF-terminated line with the terminator stripped.
    /// </summary>
    public Task<string?> ReadLineAsync()
        => ReadAsync(buffer =>
        {
            // Example: buffer "OK\r\nX" gives index 3 and end 2, so the result is "OK", four bytes
            // are removed and "X" stays for the next read.
            var index = buffer.IndexOf((byte)'\n');
            if (index < 0) return null;
            // Strip a trailing \r only when the \n is preceded by one (CRLF).
            int end = index > 0 && buffer[index - 1] == '\r' ? index - 1 : index;
            var text = Encoding.UTF8.GetString(System.Runtime.InteropServices
                .CollectionsMarshal.AsSpan(buffer)[..end]);
            // The \n and any preceding \r are consumed, even though they are not returned.
            buffer.RemoveRange(0, index + 1);
            return text;
        });

    /// <summary>
    /// Everything up to and including the first occurrence of <paramref name="marker"/>.
    /// </summary>
    public Task<string?> ReadUntilAsync(string marker)
    {
        // The marker is encoded once, and the extractor then searches for its bytes on every wake.
        // An empty marker matches at position 0, so the call returns "" at once.
        var needle = Encoding.UTF8.GetBytes(marker);
        return ReadAsync(buffer =>
        {
            var index = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buffer)
                .IndexOf((ReadOnlySpan<byte>)needle);
            if (index < 0) return null;
            // Unlike ReadLineAsync, the marker itself stays in the returned text.
            int end = index + needle.Length;
            var text = Encoding.UTF8.GetString(
                System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buffer)[..end]);
            buffer.RemoveRange(0, end);
            return text;
        });
    }

    /// <summary>
    /// Answer the camera's own <c>login:</c>/<c>Password:</c> prompts in sequence: wait for
    /// each marker, then send its answer.
    /// </summary>
    public async Task LoginAsync(params IEnumerable<(string Marker, string Answer)> steps)
    {
        // Anything before each marker is consumed and dropped. Each step gets its own timeout, and
        // each answer is sent with the default CRLF.
        foreach (var (marker, answer) in steps)
        {
            await ReadUntilAsync(marker).ConfigureAwait(false);
            await SendAsync(answer).ConfigureAwait(false);
        }
    }

    // === INTERNALS =============================================================

    /// <summary>
    /// Pull one chunk at a time and wake any reader.
    /// <para>
    /// On failure the session is marked closed first and readers are woken after, so bytes
    /// that arrived just before the disconnect are still delivered.
    /// </para>
    /// </summary>
    private async Task PumpAsync(ILineConnection connection, CancellationToken ct)
    {
        // The chunk array is reused; each read is copied into the buffer under the lock before the
        // next read overwrites it.
        var chunk = new byte[ReceiveChunkSize];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int read = await connection.ReceiveAsync(chunk, ct).ConfigureAwait(false);
                // A zero-byte read means the camera closed its side.
                if (read <= 0) break;                 // peer closed
                lock (_lock)
                {
                    // Leaves without setting _closed, because the session now belongs to a newer
                    // connection.
                    if (!ReferenceEquals(_connection, connection)) return;   // superseded by a reconnect
                    _buffer.AddRange(chunk.AsSpan(0, read));
                }
                // Wake takes the lock itself, so it is called after the append's lock has been
                // released.
                Wake();
            }
        }
        catch { /* the peer closed or the socket went away under us */ }

        lock (_lock)
        {
            // A superseded pump does not mark the newer connection closed. Buffered bytes are
            // kept, and ReadAsync checks for a value before it checks the closed flag.
            if (ReferenceEquals(_connection, connection)) _closed = true;   // close first…
        }
        Wake();                                                              // …then fail
    }

    private void Wake()
    {
        TaskCompletionSource old;
        lock (_lock)
        {
            // The swap happens before completion, so a reader that picks up the new task after
            // this point waits for the next event rather than returning at once.
            old = _activity;
            _activity = NewSignal();
        }
        old.TrySetResult();
    }

    /// <summary>
    /// The shared wait loop: try to extract a value, and if there isn't one, wait for the
    /// next wake-up until the deadline, distinguishing a closed camera from a quiet one.
    /// </summary>
    private async Task<T?> ReadAsync<T>(Func<List<byte>, T?> extract) where T : class
    {
        // The timeout covers the whole read, not each wait. Wakes that bring bytes still lacking a
        // complete value keep using up the same budget.
        var started = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            T? value;
            bool closed;
            Task waitOn;
            lock (_lock)
            {
                // Extracting and capturing the signal inside one lock means bytes that arrive
                // afterwards always complete the task this reader is about to await.
                value = extract(_buffer);
                closed = _closed;
                waitOn = _activity.Task;
            }
            if (value is not null) return value;
            if (closed) throw new CameraTcpException(CameraTcpErrorKind.Closed);

            // Example: a 5 s timeout with 3.2 s elapsed waits at most 1.8 s more.
            var remaining = _timeout - started.Elapsed;
            if (remaining <= TimeSpan.Zero)
                throw new CameraTcpException(CameraTcpErrorKind.Timeout);

            using var delayCts = new CancellationTokenSource();
            var delay = Task.Delay(remaining, delayCts.Token);
            await Task.WhenAny(waitOn, delay).ConfigureAwait(false);
            // Cancels the unused delay so its timer does not outlive a wake that came early.
            delayCts.Cancel();
        }
    }
}
