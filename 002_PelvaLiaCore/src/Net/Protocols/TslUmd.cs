using System.Net.Sockets;
using System.Runtime.InteropServices;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Net.Protocols;

/// <summary>A TSL UMD display as it goes on the wire. Any index offset from
/// <see cref="TslUmdSender.Config.IndexOffset"/> is already applied to <see cref="Index"/>.</summary>
public sealed record TslDisplay(int Index, bool Program, bool Preview, string Label);

/// <summary>TSL UMD message building — pure, no socket, no clock.</summary>
public static class TslUmd
{
    /// <summary>Per-display tally colour, the V4.0 and V5.0 two-bit values.</summary>
    public const ushort Off = 0, Red = 1, Green = 2, Amber = 3;

    /// <summary>One 18-byte UMD V3.1 message for a single display: header, control, 16-char label.
    /// Brightness is clamped to the wire's 2 bits, the index to the 7-bit wire limit.</summary>
    public static byte[] V31Message(TslDisplay display, int brightness = 3)
    {
        // Indexes above 126 are sent as 126, so the header byte runs from 0x80 to 0xFE. For
        // example, index 5 gives 0x85 and index 300 gives 0xFE.
        var index = (byte)Math.Clamp(display.Index, 0, 0x7E);
        // Brightness sits in bits 4-5 with tally 1 and 2 in bits 0-1. Brightness 3 gives 0x30; on
        // program that becomes 0x31.
        var control = (byte)(Math.Clamp(brightness, 0, 3) << 4);
        if (display.Program) control |= 0x01;
        if (display.Preview) control |= 0x02;

        var packet = new byte[18];
        packet[0] = (byte)(0x80 | index);
        packet[1] = control;
        // The label always fills exactly 16 bytes, so every message is 18 bytes whatever the label
        // length.
        AsciiField(display.Label, 16).CopyTo(packet, 2);
        return packet;
    }

    /// <summary>One UMD V5.0 DMSG, without the preamble — what UDP carries whole,
    /// and what <see cref="V50TcpWrapped"/> frames for a TCP stream.</summary>
    public static byte[] V50Packet(IReadOnlyList<TslDisplay> displays, int screen = 0, int brightness = 3)
    {
        // These are the version and flags bytes, both zero, ahead of the 16-bit screen number.
        var body = new List<byte> { 0x00, 0x00 };
        body.AddRange(Le16(Clamp16(screen)));
        foreach (var d in displays)
        {
            // Program wins, so a camera on both program and preview shows red.
            ushort color = d.Program ? Red : d.Preview ? Green : Off;
            // The same colour fills three two-bit fields, with brightness in the top two bits.
            // Program at brightness 3 gives 1 + 4 + 16 + 192 = 0xD5.
            var control = (ushort)(color | color << 2 | color << 4 | Math.Clamp(brightness, 0, 3) << 6);
            // One byte per rune, so the 16-bit length field is the byte count, capped at 255.
            // Unlike the V3.1 field, control characters pass through unchanged.
            var label = AsciiOrQuestion(d.Label).Take(255).ToArray();
            body.AddRange(Le16(Clamp16(d.Index)));
            body.AddRange(Le16(control));
            body.AddRange(Le16((ushort)label.Length));
            body.AddRange(label);
        }
        var packet = new List<byte>(body.Count + 2);
        // The leading count covers the body only, not itself. One display labelled "CAM1" gives a
        // body of 4 + 6 + 4 = 14 bytes, so the prefix is 0x0E 0x00.
        packet.AddRange(Le16(Clamp16(body.Count)));
        packet.AddRange(body);
        return packet.ToArray();
    }

    /// <summary>Frames one DMSG for a TCP stream — the 0xFE 0x02 preamble, with any 0xFE in the
    /// payload doubled (byte stuffing), which is what lets the receiver tell frame starts apart.</summary>
    public static byte[] V50TcpWrapped(IReadOnlyList<byte> packet)
    {
        var bytes = new List<byte>(packet.Count + 4) { 0xFE, 0x02 };
        foreach (var b in packet)
        {
            bytes.Add(b);
            // 01 FE 02 goes out as FE 02 01 FE FE 02.
            if (b == 0xFE) bytes.Add(0xFE);
        }
        return bytes.ToArray();
    }

    /// <summary>The display list for a switcher. Program wins over Preview; the camera's index
    /// plus <paramref name="indexOffset"/> becomes the display index.</summary>
    public static List<TslDisplay> Displays(
        IEnumerable<(int Index, string Name, Guid Id)> cameras,
        IReadOnlySet<Guid> program,
        IReadOnlySet<Guid> preview,
        int indexOffset) =>
        cameras.Select(c =>
        {
            var isProgram = program.Contains(c.Id);
            // Preview is set only when the camera is not also on program.
            return new TslDisplay(c.Index + indexOffset, isProgram, !isProgram && preview.Contains(c.Id), c.Name);
        }).ToList();

    /// <summary>The payloads that put a display list on the wire: UMD V3.1 — one 18-byte message
    /// per display, concatenated into a single payload over TCP; V5.0 — one DMSG per 32 displays,
    /// preamble-wrapped over TCP. Empty when <paramref name="displays"/> is.</summary>
    public static List<byte[]> Payloads(
        IReadOnlyList<TslDisplay> displays, TslUmdVersion version, TslUmdTransport transport, int screen)
    {
        var payloads = new List<byte[]>();
        if (displays.Count == 0) return payloads;

        if (version == TslUmdVersion.V31)
        {
            payloads.AddRange(displays.Select(d => V31Message(d)));
            if (transport == TslUmdTransport.Tcp)
            {
                // A fixed 18-byte length lets the receiver split the stream. Three displays make
                // one 54-byte TCP payload, or three 18-byte UDP datagrams.
                var batched = new[] { payloads.SelectMany(p => p).ToArray() };
                payloads = batched.ToList();
            }
            return payloads;
        }

        // One DMSG holds at most 32 displays.
        for (var i = 0; i < displays.Count; i += 32)
        {
            // 70 displays give three DMSGs holding 32, 32 and 6.
            var packet = V50Packet(displays.Skip(i).Take(32).ToList(), screen);
            payloads.Add(transport == TslUmdTransport.Tcp ? V50TcpWrapped(packet) : packet);
        }
        return payloads;
    }

    /// <summary>Little-endian UInt16 — the V5.0 DMSG wire format's byte order.</summary>
    public static byte[] Le16(ushort v) => [(byte)(v & 0xFF), (byte)(v >> 8)];

    /// <summary>
    /// The clamp keeps a negative or oversized value from wrapping in the cast: -1 becomes 0, not
    /// 65535.
    /// </summary>
    private static ushort Clamp16(int v) => (ushort)Math.Clamp(v, 0, 0xFFFF);

    /// <summary>The UMD V3.1 label field: printable ASCII only (anything else becomes "?"),
    /// truncated or space-padded to <paramref name="length"/> bytes.</summary>
    public static byte[] AsciiField(string text, int length) =>
        text.EnumerateRunes().Select(r => r is { IsAscii: true } and { Value: >= 0x20 } ? (byte)r.Value : (byte)0x3F)
            .Concat(Enumerable.Repeat((byte)0x20, length)).Take(length).ToArray();

    private static IEnumerable<byte> AsciiOrQuestion(string text) =>
        text.EnumerateRunes().Select(r => r.IsAscii ? (byte)r.Value : (byte)0x3F);
}

/// <summary>Sends the current display list to one TSL UMD receiver, on change and optionally
/// on a periodic refresh.</summary>
public sealed class TslUmdSender : IDisposable
{
    /// <summary>Resolved TSL UMD settings. <paramref name="Screen"/> is the V5.0 screen;
    /// <paramref name="RefreshSeconds"/> is the periodic re-send interval, 0 = off.</summary>
    public sealed record Config(
        string Host, int Port, TslUmdVersion Version, TslUmdTransport Transport,
        int Screen, int IndexOffset, double RefreshSeconds);

    /// <summary>The settings last applied through <see cref="Configure"/>, null when none.</summary>
    public Config? CurrentConfig { get; private set; }

    /// <summary>The last error to come back from a send, null when the last send succeeded.</summary>
    public string? LastError { get { lock (_gate) return _lastError; } }
    /// <summary>
    /// Raised from the send chain's thread, after the lock is released, and only when the text
    /// actually changes.
    /// </summary>
    public event Action? LastErrorChanged;

    public TslUmdSender(ITimerFactory? timers = null, Func<Config, ITslConnection>? connect = null)
    {
        _timers = timers ?? SystemTimerFactory.Instance;
        _connect = connect ?? (c => new SocketTslConnection(c.Host, c.Port, c.Transport));
    }

    /// <summary>Applies new settings when anything changed: drops the current connection,
    /// retargets the refresh timer, and sends right away rather than waiting for the next refresh.
    /// No display list yet, or host absent or port out of range: nothing leaves the machine.</summary>
    public void Configure(Config? config)
    {
        // Record equality compares every field, so identical settings keep the live connection and
        // timer. Null followed by null is also a no-op.
        if (config == CurrentConfig) return;
        lock (_gate)
        {
            // The old connection is disposed under the gate so Transmit cannot hand it to a new
            // send. Sends already queued on it then return without sending.
            _connection?.Dispose();
            _connection = null;
            CurrentConfig = config;
        }
        _refreshTimer?.Dispose();
        _refreshTimer = null;

        // The config is still recorded here, so a null config or empty host leaves the sender idle
        // with no timer.
        if (config is null || config.Host.Length == 0) return;
        if (config.RefreshSeconds > 0)
        {
            _refreshTimer = _timers.Create(Transmit);
            var interval = TimeSpan.FromSeconds(config.RefreshSeconds);
            _refreshTimer.Start(interval, interval);
        }
        Transmit();
    }

    /// <summary>Updates the display list, sending when anything changed.</summary>
    public void Update(IReadOnlyList<TslDisplay> displays)
    {
        // TslDisplay compares by value, so an unchanged list sends nothing and only the refresh
        // timer resends it. The copy stops later changes to the caller's list from affecting this
        // comparison.
        if (displays.SequenceEqual(_lastDisplays)) return;
        _lastDisplays = displays.ToList();
        Transmit();
    }

    private IReadOnlyList<TslDisplay> _lastDisplays = [];

    /// <summary>Resolves and sends, on a task chain — one send in flight at a time, so the
    /// refresh timer and the on-change sends can't interleave on the socket.</summary>
    private void Transmit()
    {
        var config = CurrentConfig;
        if (config is null || config.Host.Length == 0 || _lastDisplays.Count == 0
            || config.Port is < 0 or > 0xFFFF) return;

        var payloads = TslUmd.Payloads(_lastDisplays, config.Version, config.Transport, config.Screen);

        lock (_gate)
        {
            // A dead connection is replaced on the next send. This is how a restarted receiver is
            // picked up by the next change or refresh.
            if (config != CurrentConfig) return;
            if (_connection is null || _connection.IsDead)
            {
                _connection?.Dispose();
                _connection = _connect(config);
            }
            var connection = _connection;
            // Unwrap makes the chain wait for the whole async send, not just its first await.
            // ContinueWith runs even after a faulted send, so one failure never stalls the chain.
            _sending = _sending.ContinueWith(async _ =>
            {
                foreach (var payload in payloads)
                {
                    string? error;
                    try { error = await connection!.SendAsync(payload).ConfigureAwait(false); }
                    catch (Exception ex) { error = ex.Message; }
                    // Set per payload, so the last payload's outcome wins: a success after a
                    // failure clears the error.
                    SetError(error);
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    private void SetError(string? error)
    {
        bool changed;
        lock (_gate)
        {
            changed = _lastError != error;
            _lastError = error;
        }
        if (changed) LastErrorChanged?.Invoke();
    }

    /// <summary>Completes once every queued send has reached the wire (or failed).</summary>
    public Task Idle { get { lock (_gate) return _sending; } }

    public void Dispose()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
        lock (_gate)
        {
            _connection?.Dispose();
            _connection = null;
        }
    }

    private readonly ITimerFactory _timers;
    private readonly Func<Config, ITslConnection> _connect;
    private readonly object _gate = new();
    private ITslConnection? _connection;
    private Task _sending = Task.CompletedTask;
    private IAppTimer? _refreshTimer;
    private string? _lastError;
}

/// <summary>A real UDP / TCP connection, broken on error or TCP timeout — the owner then
/// reconnects on the next send, which is how a restarted receiver comes back.</summary>
public sealed class SocketTslConnection(string host, int port, TslUmdTransport transport) : ITslConnection
{
    public bool IsDead => _dead || _disposed;

    /// <summary>Sends, opening the socket on first use; a socket failure marks the connection
    /// dead. Returns the failure text, null on success.</summary>
    public async Task<string?> SendAsync(byte[] payload)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // After Dispose, a send still waiting on the semaphore returns null, which the owner
            // records as success.
            if (_disposed) return null;
            if (transport == TslUmdTransport.Udp)
            {
                // No handshake — a host with nothing listening looks the same as one that's off.
                _udp ??= new UdpClient();
                await _udp.SendAsync(payload, payload.Length, host, port).ConfigureAwait(false);
            }
            else
            {
                if (_stream is null)
                {
                    _tcp = new TcpClient { NoDelay = true };
                    // The connect attempt is limited to 5 seconds, and its cancellation is
                    // reported as a connect failure.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await _tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
                    _stream = _tcp.GetStream();
                }
                await _stream.WriteAsync(payload).ConfigureAwait(false);
            }
            return null;
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            // A dead connection stays dead. The owner discards it and opens a fresh one rather
            // than reusing the broken stream.
            _dead = true;
            return ex is OperationCanceledException ? $"Could not connect to {host}:{port}." : ex.Message;
        }
        finally { _lock.Release(); }
    }

    public void Dispose()
    {
        // Dispose does not take the semaphore. A write in flight may then throw
        // ObjectDisposedException, which is caught and marks the connection dead.
        _disposed = true;
        _udp?.Dispose();
        _stream?.Dispose();
        _tcp?.Dispose();
    }

    // One send at a time per socket — the TCP byte stream has no message boundaries, so two
    // interleaved writes would corrupt each other's DMSG framing.
    private readonly SemaphoreSlim _lock = new(1, 1);
    private UdpClient? _udp;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private volatile bool _dead;
    private volatile bool _disposed;
}

/// <summary>TSL UMD protocol versions.</summary>
public enum TslUmdVersion
{
    V31,
    V50,

    V5 = V50,
}

public enum TslUmdTransport
{
    Udp,
    Tcp,
}

/// <summary>One open link to a tally receiver; dead after a socket failure.</summary>
public interface ITslConnection : IDisposable
{
    bool IsDead { get; }
    /// <summary>Sends one payload; returns the failure text, or null on success.</summary>
    Task<string?> SendAsync(byte[] payload);
}
