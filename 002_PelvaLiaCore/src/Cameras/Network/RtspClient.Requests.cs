/*
 * Sends RTSP requests one at a time over the session's stream and pairs each with its response
 * through a single pending slot. Under `_gate` it snapshots the stream, takes the next CSeq, and
 * adds the session id and a digest answer when a challenge is known. It then writes the request
 * and waits with a timeout. Timeouts, cancellation and I/O errors all come back as
 * NetworkCameraException. Stop ends the session through Finish.
 */
using System.Net.Sockets;

namespace PelvaLia.Core.Cameras.Network;

public sealed partial class RtspClient
{
    /// <summary>Ends the session; a pending open or wait returns with a closed error.</summary>
    public void Stop() => Finish(NetworkCameraException.Closed());

    /// <summary>
    /// Sends one request and waits for its response. One request is in flight at a time; the
    /// session id and the answer to the current challenge ride along.
    /// </summary>
    private async Task<RtspResponse> SendOnceAsync(string method, string url, (string, string)[] headers)
    {
        // Waiting on the session token lets a Stop release callers queued behind a request in
        // flight.
        await _writeLock.WaitAsync(_life.Token).ConfigureAwait(false);
        try
        {
            // Asynchronous continuations keep whoever completes the response from running the rest
            // of this method inline.
            TaskCompletionSource<RtspResponse> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            NetworkStream? stream;
            byte[] bytes;
            lock (_gate)
            {
                stream = _stream;
                if (stream == null) throw NetworkCameraException.Closed();
                var cseq = ++_cseq;
                var all = new List<(string, string)>(headers) { ("User-Agent", "PelvaLia") };
                if (_sessionId != null) all.Add(("Session", _sessionId));
                // Each authorized request raises the nonce count and uses a fresh 16-hex-digit
                // client nonce cut from a GUID.
                if (_challenge is { } challenge)
                {
                    _nonceCount++;
                    all.Add(("Authorization", RtspAuth.Authorization(challenge, _user, _password, method, url,
                        _nonceCount, Guid.NewGuid().ToString("N")[..16])));
                }
                bytes = RtspMessage.Request(method, url, cseq, all);
                // The slot is filled before the write, so a reply that arrives quickly can already
                // find its CSeq and completion.
                _pending = (cseq, tcs);
            }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            // The timeout covers both the write and the wait for the response.
            cts.CancelAfter(Timeout);
            try
            {
                await stream.WriteAsync(bytes, cts.Token).ConfigureAwait(false);
                return await tcs.Task.WaitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The slot is cleared only if it still belongs to this request, so a newer
                // request's slot is never cleared.
                lock (_gate) { if (_pending?.Tcs == tcs) _pending = null; }
                // Cancellation of the session token means Stop was called. Any other cancellation
                // is the timeout firing.
                throw _life.IsCancellationRequested
                    ? NetworkCameraException.Closed()
                    : NetworkCameraException.Unreachable($"{method} timed out");
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                throw NetworkCameraException.Unreachable(ex.Message);
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
