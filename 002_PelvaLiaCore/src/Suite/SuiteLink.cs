/*
 * Carries one mesh connection over a stream: RunAsync reads length-prefixed frames, parses each
 * into a SuiteMessage and hands it to a callback until the stream ends or fails. Sends pass
 * through a one-slot semaphore, so only one frame is written at a time. Close runs its teardown
 * once: it cancels the shared token, disposes the stream and raises Closed. Both a failed read
 * loop and a failed send end in Close.
 */
namespace PelvaLia.Core.Suite;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Net;

/// <summary>One established mesh connection (plaintext or inside TLS) with its
/// single serialized writer — framed length-prefixed messages both ways</summary>
public sealed class SuiteLink : IDisposable
{
    private readonly Stream _stream;
    /// <summary>
    /// One slot, so concurrent SendAsync calls cannot interleave the bytes of their frames on the
    /// stream.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly Func<uint> _maxFrame;
    private int _closed;

    public SuiteLink(Stream stream, bool isEncrypted, Func<uint> maxFrame)
    {
        _stream = stream;
        IsEncrypted = isEncrypted;
        _maxFrame = maxFrame;
    }

    public bool IsEncrypted { get; }
    public bool IsClosed => Volatile.Read(ref _closed) != 0;
    public event Action<SuiteLink>? Closed;

    /// <summary>Read loop: decode messages and hand each to <paramref name="onMessage"/></summary>
    public async Task RunAsync(Action<SuiteMessage> onMessage)
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var frame = await LengthPrefixedFramer.ReadFrameAsync(_stream, _maxFrame, _cts.Token).ConfigureAwait(false);
                // A null frame ends the loop, and the finally block then closes the link.
                if (frame is null) { break; }
                var m = SuiteMessage.Parse(frame);
                // Frames that do not parse as a message are dropped, and reading continues.
                if (m is not null) { onMessage(m); }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException or
            System.Net.Sockets.SocketException) { /* torn connection — close below */ }
        finally { Close(); }
    }

    public async Task<bool> SendAsync(SuiteMessage message)
    {
        if (IsClosed) { return false; }
        try
        {
            // After Close, the cancelled token makes waiting senders throw, so they close and
            // return false.
            await _writeGate.WaitAsync(_cts.Token).ConfigureAwait(false);
            try { await LengthPrefixedFramer.WriteFrameAsync(_stream, message.ToJsonBytes(), _cts.Token).ConfigureAwait(false); }
            finally { _writeGate.Release(); }
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or
            System.Net.Sockets.SocketException or InvalidOperationException)
        {
            Close();
            return false;
        }
    }

    /// <summary>
    /// Fire-and-forget: the result is discarded, but a failed send still closes the link.
    /// </summary>
    public void Send(SuiteMessage message) => _ = SendAsync(message);

    public void Close()
    {
        // The atomic swap lets only the first caller run teardown, so Closed is raised at most
        // once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) { return; }
        try { _cts.Cancel(); } catch { }
        try { _stream.Dispose(); } catch { }
        Closed?.Invoke(this);
    }

    public void Dispose() => Close();
}
