using System.Net;
using System.Net.Sockets;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Connects the clock to a Cyrano scoring machine.
///
/// PelvaLia listens for the machine's UDP broadcasts on the configured port.
/// When a machine address is given, it also sends that machine a HELLO on every
/// tick of the interval, so the machine sends its scores here.
///
/// The decoding is <see cref="CyranoMessage"/>'s; this type is only sockets and
/// the tasks cancelling them.
/// </summary>
public sealed class CyranoLink : IDisposable
{
    private readonly Action<CyranoMessage> _onMessage;
    private readonly Action<string> _onProblem;
    private UdpClient? _listener;
    private UdpClient? _sender;
    private CancellationTokenSource? _cts;

    public CyranoLink(Action<CyranoMessage> onMessage, Action<string> onProblem)
    {
        _onMessage = onMessage;
        _onProblem = onProblem;
    }

    public bool IsRunning => _listener != null;

    /// <summary>The status line shown to the operator for these settings.</summary>
    public static string Status(SportsScoreboardSettings s) =>
        s.CyranoHost.Trim().Length == 0
            ? L10n.Get("Listening for a scoring machine on port %lld", (long)s.CyranoPort)
            : L10n.Get("Listening, and greeting the machine at %@", s.CyranoHost);

    /// <summary>The HELLO interval, clamped to the settings' range and never below one second.</summary>
    public static double HelloInterval(double helloSeconds) =>
        Math.Max(1, TolerantJson.Clamp(helloSeconds, SportsScoreboardSettings.HelloRange.Min,
            SportsScoreboardSettings.HelloRange.Max));

    public void Start(int port, string machineHost, string piste, string competition,
                      double helloSeconds)
    {
        // Stopping first lets Start be called again with new settings without leaving the old
        // sockets or loops running.
        Stop();
        // An out-of-range port starts nothing and reports no problem, so IsRunning stays false.
        if (port is < 1 or > 65535) return;
        try
        {
            _listener = new UdpClient(new IPEndPoint(IPAddress.Any, port)) { EnableBroadcast = true };
        }
        catch (SocketException e)                    // another program has the port
        {
            _onProblem(L10n.Get("The scoring machine listener could not start: %@", e.Message));
            return;
        }
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The loops get their own references, because Stop nulls these fields and a later Start
        // replaces them.
        var listener = _listener;
        _ = Task.Run(() => ReceiveLoop(listener, token), token);

        var host = machineHost.Trim();
        // With no machine address, PelvaLia only listens and sends no HELLO.
        if (host.Length == 0) return;
        _sender = new UdpClient();
        // The HELLO is encoded once and the same bytes are resent on every tick.
        var hello = System.Text.Encoding.UTF8.GetBytes(CyranoMessage.Hello(piste, competition));
        var interval = TimeSpan.FromSeconds(HelloInterval(helloSeconds));
        var sender = _sender;
        // The HELLO goes to the machine on the same port PelvaLia listens on.
        _ = Task.Run(() => HelloLoop(sender, hello, host, port, interval, token), token);
    }

    public void Stop()
    {
        // Cancelling before disposing lets the loops end on cancellation. A receive already
        // waiting ends on ObjectDisposedException, which the loop also takes as a stop.
        _cts?.Cancel();
        _cts = null;
        _listener?.Dispose();
        _listener = null;
        _sender?.Dispose();
        _sender = null;
    }

    public void Dispose() => Stop();

    private async Task ReceiveLoop(UdpClient listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var datagram = await listener.ReceiveAsync(token);
                // A datagram that does not parse is dropped without telling anyone.
                if (CyranoMessage.Parse(CyranoMessage.Decode(datagram.Buffer)) is { } message)
                    _onMessage(message);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { /* an ICMP port-unreachable is ordinary over UDP */ }
        }
    }

    private static async Task HelloLoop(UdpClient sender, byte[] hello, string host, int port, TimeSpan interval, CancellationToken token)
    {
        using var timer = new PeriodicTimer(interval);
        // The first HELLO goes out at once, and after that one goes out per tick. A cancelled wait
        // ends the loop.
        while (true)
        {
            try
            {
                await sender.SendAsync(hello, host, port, token);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or OperationCanceledException)
            {
                // The listener may still be running, and the next tick will be tried too.
            }
            if (!await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) break;
        }
    }
}
