using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// Holds a camera's white balance. It reads the white-balance mode and the red and
/// blue gains. When the mode is not already 0x05, it writes the gains back directly
/// and then sends 81 01 04 35 05 FF.
/// </summary>
public sealed class WhiteBalanceHolder : IDisposable
{
    private readonly object _lock = new();
    private readonly Func<ViscaEndpoint?> _endpoint;
    private readonly IViscaTransportFactory _factory;
    private readonly ViscaSequence _sequence;
    private readonly IPtzClock _clock;
    private readonly IPtzSettings _settings;
    private readonly Func<TimeSpan> _spacing;
    private readonly Action<string>? _log;

    private IViscaTransport? _transport;
    private string? _key;
    /// <summary>Whether this camera answered framed inquiries (null until it has been asked).</summary>
    private bool? _framed;
    private (object Token, TaskCompletionSource<byte[]?> Tcs)? _waiter;

    public WhiteBalanceHolder(
        Func<ViscaEndpoint?> endpoint,
        IViscaTransportFactory factory,
        ViscaSequence sequence,
        IPtzClock clock,
        IPtzSettings settings,
        Func<TimeSpan> lensSpacing,
        Action<string>? log = null)
    {
        _endpoint = endpoint;
        _factory = factory;
        _sequence = sequence;
        _clock = clock;
        _settings = settings;
        _spacing = lensSpacing;
        _log = log;
    }

    /// <summary>
    /// The framing the camera last answered in. It is null until that is known.
    /// </summary>
    public bool? RememberedFraming { get { lock (_lock) return _framed; } }

    private IViscaTransport? Transport()
    {
        var ep = _endpoint();
        if (ep is null) return null;
        lock (_lock)
        {
            // A changed endpoint key means a different camera, so its framing is forgotten and
            // must be learned again.
            if (_transport is null || _key != ep.Key)
            {
                _transport?.Dispose();
                _transport = _factory.Create(ep, true);
                _transport.Reply += HandleReply;
                _key = ep.Key;
                _framed = null;
            }
            return _transport;
        }
    }

    private Task Send(byte[] payload, bool framed, byte payloadType)
    {
        var t = Transport();
        if (t is null) return Task.CompletedTask;
        var packet = framed ? ViscaFraming.Wrap(payloadType, _sequence.Next(), payload) : payload;
        return t.SendAsync(packet);
    }

    private void HandleReply(byte[] bytes)
    {
        var kind = ViscaReplies.Classify(bytes, out var payload);
        // Replies of this kind leave the pending inquiry waiting.
        if (kind == ViscaReplyKind.Other) return;   // acknowledgements, info, noise
        (object Token, TaskCompletionSource<byte[]?> Tcs)? w;
        // The waiter is taken and cleared in one step, so one reply settles at most one inquiry,
        // and it is always the latest.
        lock (_lock) { w = _waiter; _waiter = null; }
        if (w is { } pending)
            pending.Tcs.TrySetResult(kind == ViscaReplyKind.Answer ? payload : null);
    }

    private async Task<byte[]?> Ask(byte[] inquiry, bool framed)
    {
        var token = new object();
        // Continuations run asynchronously so the awaiting code never runs inside the reply
        // callback.
        var tcs = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one inquiry waits at a time; a newer one ends the older with null.
        lock (_lock) { var old = _waiter; _waiter = (token, tcs); old?.Tcs.TrySetResult(null); }
        await Send(inquiry, framed, 0x10).ConfigureAwait(false);
        // The timeout is what catches a camera that is powered down or does not answer
        // inquiries at all. A null return is a timeout, and it is coalesced with "a
        // different packet came back".
        using var cts = new CancellationTokenSource();
        var timeout = _clock.DelayAsync(TimeSpan.FromSeconds(_settings.Timing.InquiryReplySeconds), cts.Token);
        if (await Task.WhenAny(tcs.Task, timeout).ConfigureAwait(false) != tcs.Task)
        {
            // The token check makes a timeout clear only its own waiter, never one set by a newer
            // inquiry.
            lock (_lock) if (_waiter is { } w && w.Token == token) _waiter = null;
            return null;
        }
        // Stops the pending delay once the reply has won.
        cts.Cancel();
        return await tcs.Task.ConfigureAwait(false);
    }

    public async Task<bool> HoldAsync(CancellationToken ct = default)
    {
        if (Transport() is null) { _log?.Invoke("White balance hold: no VISCA address"); return false; }

        // Framed is tried first whenever no framing is remembered yet.
        var framed = RememberedFraming ?? true;
        // Ask both forms when the framing is not known: a camera that does not speak
        // framed inquiries must not be left unread.
        var mode = await Ask(ViscaEncoder.InquireWhiteBalanceMode, framed).ConfigureAwait(false);
        // The unframed retry happens only while framing is unknown; once remembered, a timeout is
        // simply a failure.
        if (mode is null && RememberedFraming is null)
        {
            framed = false;
            mode = await Ask(ViscaEncoder.InquireWhiteBalanceMode, framed).ConfigureAwait(false);
        }
        // The reply must be exactly 4 bytes with a mode byte no higher than 0x0F; otherwise
        // nothing is written.
        if (mode is not { Length: 4 } || mode[2] > 0x0F)
        { _log?.Invoke("White balance hold: camera did not report its white-balance mode - left as it is"); return false; }
        // Framing is remembered only after a valid answer.
        lock (_lock) _framed = framed;
        // Already in mode 0x05: nothing is sent, and this counts as success.
        if (mode[2] == 0x05) return true;

        var red = await Ask(ViscaEncoder.InquireRedGain, framed).ConfigureAwait(false);
        // Blue is not asked for when red got no answer.
        var blue = red is null ? null : await Ask(ViscaEncoder.InquireBlueGain, framed).ConfigureAwait(false);
        if (red is not { Length: 7 } || blue is not { Length: 7 })
        { _log?.Invoke("White balance hold: camera did not report its gains - left as it is"); return false; }

        var commands = new[]
        {
            ViscaEncoder.RedGainDirect(red[4], red[5]),
            ViscaEncoder.BlueGainDirect(blue[4], blue[5]),
            new byte[] { 0x81, 0x01, 0x04, 0x35, 0x05, 0xFF },
        };
        // The spacing goes between commands, not after the last one.
        for (var i = 0; i < commands.Length; i++)
        {
            // Commands go out with payload type 0x00; inquiries use 0x10.
            await Send(commands[i], framed, 0x00).ConfigureAwait(false);
            if (i < commands.Length - 1) await _clock.DelayAsync(_spacing(), ct).ConfigureAwait(false);
        }
        return true;
    }

    public void Dispose() { lock (_lock) { _transport?.Dispose(); _transport = null; } }
}
