/*
 * Talks to a Vaddio camera over a Telnet-style line session on TCP port 23 and parses its readback
 * replies into nullable state fields. RunAsync lets one command use the session at a time, in
 * arrival order, through a gate flag and a waiter queue. It reuses one logged-in session that
 * SessionAsync opens lazily, and closes that session on any failure except a rejected reply.
 * RunLatestAsync keeps only the newest pending command per key, with a single caller draining
 * them. ReadStateAsync runs each readback command and feeds the reply lines to VaddioState.Apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Notables de estado de un Vaddio leídos por el puerto 23.</summary>
public sealed record VaddioState
{
    /// <summary>Nulos si faltan en la respuesta.</summary>
    public bool? Standby { get; set; }
    public bool? VideoMute { get; set; }
    public bool? Led { get; set; }
    public bool? AutoFocus { get; set; }
    public bool? AutoIris { get; set; }
    public bool? AutoWhiteBalance { get; set; }
    public bool? Backlight { get; set; }
    public bool? WideDynamicRange { get; set; }
    public int? Iris { get; set; }
    public int? Gain { get; set; }
    public int? Detail { get; set; }
    public int? Chroma { get; set; }
    public int? Gamma { get; set; }
    public int? RedGain { get; set; }
    public int? BlueGain { get; set; }

    /// <summary>Aplica las lineas de respuesta. Cada linea: palabra, argumento.</summary>
    public void Apply(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            // Colons become spaces, so "gain: 5" and "gain 5" both split into ["gain", "5"]; lines
            // with any other word count are skipped.
            var words = line.Replace(':', ' ')
                            .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 2)
                continue;
            var key = words[0].ToLowerInvariant();
            var arg = words[1].ToLowerInvariant();

            // Only "on" and "off" parse as booleans; any other argument leaves On null, so boolean
            // fields are left untouched.
            bool? On = arg == "on" ? true : arg == "off" ? false : null;
            // Tabs and spaces were already split away; "3.5" fails to parse and leaves Num null,
            // so numeric fields keep their earlier value.
            int? Num = int.TryParse(arg, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var n) ? n : null;
            // Unknown keys change nothing, and a later valid line for the same key overwrites an
            // earlier one.
            switch (key)
            {
                case "standby":
                    if (On != null) Standby = On;
                    break;
                case "mute":
                    if (On != null) VideoMute = On;
                    break;
                case "led":
                    if (On != null) Led = On;
                    break;
                case "auto_focus":
                    if (On != null) AutoFocus = On;
                    break;
                case "auto_iris":
                    if (On != null) AutoIris = On;
                    break;
                case "auto_white_balance":
                    if (On != null) AutoWhiteBalance = On;
                    break;
                case "backlight_compensation":
                    if (On != null) Backlight = On;
                    break;
                case "wide_dynamic_range":
                    if (On != null) WideDynamicRange = On;
                    break;
                case "iris":
                    if (Num != null) Iris = Num;
                    break;
                case "gain":
                    if (Num != null) Gain = Num;
                    break;
                case "detail":
                    if (Num != null) Detail = Num;
                    break;
                case "chroma":
                    if (Num != null) Chroma = Num;
                    break;
                case "gamma":
                    if (Num != null) Gamma = Num;
                    break;
                case "red_gain":
                    if (Num != null) RedGain = Num;
                    break;
                case "blue_gain":
                    if (Num != null) BlueGain = Num;
                    break;
            }
        }
    }
}

/// <summary>
/// Fallo de una orden al Vaddio.
/// </summary>
public sealed class VaddioException(VaddioErrorKind kind, string message) : Exception(message)
{
    /// <summary>
    /// In the shown code, Rejected marks a reply flagged as an error and NoLogin marks missing
    /// credentials.
    /// </summary>
    public VaddioErrorKind Kind { get; } = kind;
}

/// <summary>
/// Cliente Vaddio sobre TCP 23.
/// </summary>
/// <remarks>
/// Las ordenes se ponen en cola y comparten una sola sesion.
/// </remarks>
public sealed class VaddioCamera(string host, CameraCredentials credentials,
    TimeSpan timeout, ILineConnectionFactory? factory = null) : IDisposable
{
    private readonly string _host = host;
    /// <summary>
    /// If this is null, SessionAsync throws NoLogin before any connection is attempted.
    /// </summary>
    private readonly CameraCredentials? _credentials = credentials;
    private readonly TimeSpan _timeout = timeout;
    private readonly ILineConnectionFactory? _factory = factory;

    /// <summary>
    /// Null until the first SessionAsync and again after Close; it holds only a session that
    /// completed login.
    /// </summary>
    private CameraTcpLineClient? _client;

    /// <summary>
    /// _busy, _waiters, _draining and both latest collections are read and changed only under
    /// _gate.
    /// </summary>
    private bool _busy;
    private bool _draining;
    private readonly object _gate = new();
    private readonly Queue<TaskCompletionSource> _waiters = new();
    /// <summary>
    /// _latest maps a key to its newest pending command; _latestOrder lists each pending key once,
    /// in the order it was first queued.
    /// </summary>
    private readonly Dictionary<string, string> _latest = new();
    private readonly List<string> _latestOrder = new();

    public void Close()
    {
        _client?.Close();
        // With _client cleared, the next SessionAsync connects and logs in again.
        _client = null;
    }

    public void Dispose() => Close();

    /// <summary>Manda una orden y devuelve las lineas de respuesta. El error se lanza.</summary>
    public async Task<List<string>> RunAsync(string command)
    {
        // Release in the finally block passes the turn to the next waiter even when this call
        // throws.
        await AcquireAsync().ConfigureAwait(false);
        try
        {
            var tcp = await SessionAsync().ConfigureAwait(false);

            await tcp.SendAsync(command, "\r\n").ConfigureAwait(false);
            // The raw text up to the ">" prompt and the sent command both go to ReplyLines.
            var lines = VaddioTelnet.ReplyLines(
                await tcp.ReadUntilAsync(">").ConfigureAwait(false), command);

            if (VaddioTelnet.IsError(lines))
                throw new VaddioException(
                    VaddioErrorKind.Rejected, string.Join(" ", lines));

            return lines;
        }
        catch (VaddioException)
        {
            throw;
        }
        catch
        {
            Close();
            throw;
        }
        finally
        {
            Release();
        }
    }

    /// <summary>
    /// Guarda la ultima orden por clave y las manda en orden hasta vaciar la cola.
    /// </summary>
    public async Task RunLatestAsync(string key, string command)
    {
        lock (_gate)
        {
            // A key already pending keeps its queue position and only its command is replaced: B
            // then C queued while A runs means only C is sent.
            if (!_latest.ContainsKey(key))
                _latestOrder.Add(key);
            _latest[key] = command;
            // When another caller is already draining, this call returns at once, before its
            // command is sent.
            if (_draining)
                return;
            _draining = true;
        }

        while (true)
        {
            string next;
            lock (_gate)
            {
                // The empty check and clearing _draining happen under one lock, so a key added
                // concurrently is either taken here or starts a new drain.
                if (_latestOrder.Count == 0)
                {
                    _draining = false;
                    break;
                }
                var firstKey = _latestOrder[0];
                // The key is removed before sending, so a new command for it during the send is
                // queued again at the end.
                _latestOrder.RemoveAt(0);
                next = _latest[firstKey];
                _latest.Remove(firstKey);
            }
            try
            {
                // Each failure is swallowed so the rest of the pending commands are still sent.
                await RunAsync(next).ConfigureAwait(false);
            }
            catch
            {
                // Los errores de cada orden se ignoran.
            }
        }
    }

    /// <summary>
    /// Lee el estado con las ordenes de lectura; se para si la camara esta en standby.
    /// </summary>
    public async Task<VaddioState> ReadStateAsync()
    {
        var state = new VaddioState();
        // Replies accumulate into one state; after a reply reporting standby on, the remaining
        // commands are skipped and their fields stay null. RunAsync errors propagate.
        foreach (var command in VaddioTelnet.ReadbackCommands)
        {
            state.Apply(await RunAsync(command).ConfigureAwait(false));
            if (state.Standby == true)
                break;
        }
        return state;
    }

    /// <summary>
    /// Devuelve la sesion abierta o abre una nueva con login completo.
    /// </summary>
    private async Task<CameraTcpLineClient> SessionAsync()
    {
        // Called only while holding the gate, so two sessions are never opened at once.
        if (_client != null)
            return _client;
        if (_credentials is null)
            throw new VaddioException(VaddioErrorKind.NoLogin, "");

        var tcp = new CameraTcpLineClient(_host, 23, _timeout, _factory);
        try
        {
            await tcp.ConnectAsync().ConfigureAwait(false);
            await tcp.LoginAsync(
                ("ogin:", _credentials.User),
                ("assword:", _credentials.Password)).ConfigureAwait(false);
            // Reading to the first prompt consumes the login banner so it does not mix into the
            // first command's reply.
            await tcp.ReadUntilAsync(">").ConfigureAwait(false);
        }
        catch
        {
            // A failed connect or login is closed and never stored.
            tcp.Close();
            throw;
        }
        _client = tcp;
        return tcp;
    }

    private Task AcquireAsync()
    {
        lock (_gate)
        {
            if (!_busy)
            {
                _busy = true;
                return Task.CompletedTask;
            }
            // Asynchronous continuations keep the next waiter from running inline inside Release
            // while _gate is held.
            var wait = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Enqueue(wait);
            return wait.Task;
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            if (_waiters.Count == 0)
            {
                _busy = false;
                return;
            }
            // _busy stays true and the turn passes straight to the oldest waiter, so a new caller
            // cannot jump ahead.
            _waiters.Dequeue().TrySetResult();
        }
    }
}
