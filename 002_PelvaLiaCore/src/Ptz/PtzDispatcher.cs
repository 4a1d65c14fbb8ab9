/*
 * Routes each PTZ command to the transport for the camera's configured protocol. The config is
 * read fresh from the config function on every send, so a change takes effect on the next command.
 * Each protocol keeps one cached connection with a key built from its connection settings. When
 * the key changes, the old connection is disposed and a new one is made under _gate; the send
 * itself happens outside the lock. NDI and UVC go through injected providers, and ONVIF and UVC
 * presets write back into the config through the update callback.
 */
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.Ptz;

public sealed class PtzDispatcher : IPtzCommandSink, IDisposable
{
    private readonly Guid _sourceId;
    private readonly Func<PtzConnectionConfig> _config;
    private readonly Func<ObsbotModel?> _obsbotModel;
    private readonly IPtzSettings _settings;
    private readonly Func<string, int, ICameraHttpClient>? _httpFactory;
    private readonly INdiPtzChannelProvider? _ndi;
    private readonly ISerialLinkFactory? _serial;
    private readonly Action<string>? _log;
    private readonly Func<Guid, CameraCredentials?>? _credentials;
    private readonly Func<Guid, IUvcControl?>? _uvc;
    private readonly Action<Func<PtzConnectionConfig, PtzConnectionConfig>>? _updateConfig;
    /// <summary>
    /// Guards only the cached connections and their keys; sends are awaited outside it.
    /// </summary>
    private readonly object _gate;
    private readonly IViscaTransportFactory _visca;
    private readonly PtzDispatcherOptions _options;
    /// <summary>
    /// Sequence counter shared by framed VISCA control sends.
    /// </summary>
    private readonly ViscaSequence _sequence = new();
    private IViscaTransport? _viscaTransport;
    /// <summary>
    /// Each key records the settings its cached connection was built from; a mismatch on the next
    /// send rebuilds that connection.
    /// </summary>
    private string? _viscaKey;
    private IViscaTransport? _serialTransport;
    private string? _serialKey;
    private ICameraHttpClient? _http;
    private string? _httpKey;
    private OnvifPtzConnection? _onvif;
    private string? _onvifKey;
    private IViscaTransport? _pelco;
    private string? _pelcoKey;

    public PtzDispatcher(Guid sourceId, Func<PtzConnectionConfig> config, Func<ObsbotModel?> obsbotModel, IPtzSettings settings, IViscaTransportFactory? viscaFactory = null, Func<string, int, ICameraHttpClient>? httpFactory = null, INdiPtzChannelProvider? ndi = null, ISerialLinkFactory? serial = null, PtzDispatcherOptions? options = null, Action<string>? log = null, Func<Guid, CameraCredentials?>? credentials = null, Func<Guid, IUvcControl?>? uvc = null, Action<Func<PtzConnectionConfig, PtzConnectionConfig>>? updateConfig = null)
    {
        _sourceId = sourceId;
        _config = config;
        _obsbotModel = obsbotModel;
        _settings = settings;
        _httpFactory = httpFactory;
        _ndi = ndi;
        _serial = serial;
        _log = log;
        _credentials = credentials;
        _uvc = uvc;
        _updateConfig = updateConfig;
        _gate = new();
        _visca = viscaFactory ?? new DefaultViscaTransportFactory();
        _options = options ?? new PtzDispatcherOptions();
    }

    public Task SendAsync(PtzCommand command, CancellationToken ct = default)
    {
        var config = _config();
        // Any protocol value not listed, including serial VISCA, falls through to SendSerial.
        return config.Protocol switch
        {
            PtzProtocol.Ndi => SendNdi(command),
            PtzProtocol.ViscaTcp or PtzProtocol.ViscaUdp => SendVisca(config, command, ct),
            PtzProtocol.HttpCgi => SendHttp(config, command, ct),
            PtzProtocol.Onvif => SendOnvif(config, command, ct),
            PtzProtocol.PelcoD => SendPelcoD(config, command, ct),
            PtzProtocol.Uvc => SendUvc(config, command),
            _ => SendSerial(config, command, ct),
        };
    }

    /// <summary>
    /// Sends over VISCA network control whatever protocol is configured, using the current config's
    /// endpoint.
    /// </summary>
    public Task SendViscaAsync(PtzCommand command, CancellationToken ct = default) => SendVisca(_config(), command, ct);

    private Task SendNdi(PtzCommand command)
    {
        // Without a provider or a channel for this source, the command is dropped silently.
        var channel = _ndi?.ChannelFor(_sourceId);
        if (channel is not null)
        {
            NdiPtzMapper.Apply(channel, command);
        }
        return Task.CompletedTask;
    }

    private async Task SendVisca(PtzConnectionConfig cfg, PtzCommand command, CancellationToken ct)
    {
        var endpoint = ViscaEndpointResolver.Control(cfg);
        // Nothing is sent when there is no control endpoint or when the command has no VISCA
        // encoding for the current model.
        if (endpoint is null)
        {
            return;
        }
        var payload = ViscaEncoder.Bytes(command, _obsbotModel());
        if (payload is null)
        {
            return;
        }
        IViscaTransport transport;
        lock (_gate)
        {
            if (_viscaTransport is null || _viscaKey != endpoint.Key)
            {
                _viscaTransport?.Dispose();
                // Control transports are created without reply listening; zoom readback keeps its
                // own listening transport.
                _viscaTransport = _visca.Create(endpoint, false);
                _viscaKey = endpoint.Key;
            }
            transport = _viscaTransport;
        }
        var frame = Frame(payload);
        await transport.SendAsync(frame, ct).ConfigureAwait(false);
        // A Stop is followed by a separate ZoomStop frame; in Sony framing each frame takes its
        // own sequence number.
        if (command is PtzCommand.Stop)
        {
            await transport.SendAsync(Frame(ViscaEncoder.ZoomStop), ct).ConfigureAwait(false);
        }
        // The log line follows both sends, so a send that throws skips it, and the exception
        // reaches the caller.
        _log?.Invoke($"VISCA {endpoint.Key} cmd={ViscaEncoder.Hex(payload)}");
    }

    /// <summary>
    /// Sony framing wraps the payload with 0 and the next sequence number; any other option sends
    /// the raw payload.
    /// </summary>
    private byte[] Frame(byte[] payload) => _options.ControlFraming == ViscaControlFraming.Sony
                                                ? ViscaFraming.Wrap(0, _sequence.Next(), payload)
                                                : payload;

    private async Task SendHttp(PtzConnectionConfig cfg, PtzCommand command, CancellationToken ct)
    {
        var parameters = HttpCgiEncoder.Params(command);
        if (parameters is null || string.IsNullOrEmpty(cfg.HttpHost))
        {
            return;
        }
        ICameraHttpClient client;
        // The key is host and port only, so a change of HttpPath reuses the existing client.
        var key = $"{cfg.HttpHost}:{cfg.HttpPort}";
        lock (_gate)
        {
            if (_http is null || _httpKey != key)
            {
                (_http as IDisposable)?.Dispose();
                // The injected factory is used when present; otherwise a default client is built
                // with the configured request timeout.
                _http = _httpFactory?.Invoke(cfg.HttpHost, cfg.HttpPort) ??
                    new CameraHttpClient(cfg.HttpHost, cfg.HttpPort, null, TimeSpan.FromSeconds(_settings.Timing.CameraRequestTimeoutSeconds), false);
                _httpKey = key;
            }
            client = _http;
        }
        try
        {
            await client.GetAsync(cfg.HttpPath + "?" + parameters, ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _log?.Invoke("HTTP PTZ error: " + error.Message);
        }
    }

    private async Task SendSerial(PtzConnectionConfig cfg, PtzCommand command, CancellationToken ct)
    {
        // With no serial factory or an unusable device path, nothing is sent.
        if (_serial is null || !SerialSettings.IsUsableDevicePath(cfg.Rs232DevicePath))
        {
            return;
        }
        var payload = ViscaEncoder.Bytes(command, _obsbotModel());
        if (payload is null)
        {
            return;
        }
        // Changing either the device path or the baud rate rebuilds the serial transport.
        var key = $"{cfg.Rs232DevicePath}@{cfg.Rs232BaudRate}";
        IViscaTransport transport;
        lock (_gate)
        {
            if (_serialTransport is null || _serialKey != key)
            {
                _serialTransport?.Dispose();
                _serialTransport = new SerialViscaTransport(_serial, cfg.Rs232DevicePath, cfg.Rs232BaudRate);
                _serialKey = key;
            }
            transport = _serialTransport;
        }
        await transport.SendAsync(payload, ct).ConfigureAwait(false);
        // As with network VISCA, a Stop adds a ZoomStop, sent here unframed.
        if (command is PtzCommand.Stop)
        {
            await transport.SendAsync(ViscaEncoder.ZoomStop, ct).ConfigureAwait(false);
        }
    }

    private Task SendOnvif(PtzConnectionConfig cfg, PtzCommand command, CancellationToken ct)
    {
        // An empty host or profile token makes the call a no-op.
        if (cfg.OnvifHost.Length == 0 || cfg.OnvifProfileToken.Length == 0)
        {
            return Task.CompletedTask;
        }
        var credentials = _credentials?.Invoke(_sourceId);
        // The key includes the user and the password's hash code, so changed credentials rebuild
        // the connection.
        var key = $"{cfg.OnvifHost}:{cfg.OnvifPort}/{cfg.OnvifProfileToken}/{credentials?.User}/{credentials?.Password?.GetHashCode()}";
        OnvifPtzConnection connection;
        lock (_gate)
        {
            if (_onvif is null || _onvifKey != key)
            {
                _onvif?.Dispose();
                var client = new OnvifClient(cfg.OnvifHost, cfg.OnvifPort, credentials,
                    TimeSpan.FromSeconds(Math.Max(0.5, _settings.Timing.CameraRequestTimeoutSeconds)));
                // When the connection reports a preset token for a slot, the callback writes it
                // into a copy of the config's preset dictionary through updateConfig.
                _onvif = new OnvifPtzConnection(client, cfg.OnvifProfileToken, cfg.OnvifPresetTokens,
                    (slot, token) => _updateConfig?.Invoke(c => c with
                    {
                        OnvifPresetTokens = new Dictionary<int, string>(c.OnvifPresetTokens) { [slot] = token },
                    }),
                    _log);
                _onvifKey = key;
            }
            connection = _onvif;
        }
        return connection.SendAsync(command, ct);
    }

    private async Task SendPelcoD(PtzConnectionConfig cfg, PtzCommand command, CancellationToken ct)
    {
        string key;
        // PelcoUsesSerial chooses the transport; the serial: and tcp: prefixes keep the two kinds
        // apart, so switching between them always rebuilds.
        if (cfg.PelcoUsesSerial)
        {
            if (_serial is null || !SerialSettings.IsUsableDevicePath(cfg.Rs232DevicePath))
            {
                return;
            }
            key = $"serial:{cfg.Rs232DevicePath}@{cfg.Rs232BaudRate}";
        }
        else
        {
            if (cfg.PelcoHost.Length == 0 || cfg.PelcoPort <= 0)
            {
                return;
            }
            key = $"tcp:{cfg.PelcoHost}:{cfg.PelcoPort}";
        }
        // One command can yield several messages, which are sent in order. The first failure stops
        // the rest and is logged; cancellation propagates.
        var messages = PelcoD.Messages(command, cfg.PelcoAddress);
        if (messages is null)
        {
            return;
        }
        IViscaTransport transport;
        lock (_gate)
        {
            if (_pelco is null || _pelcoKey != key)
            {
                _pelco?.Dispose();
                _pelco = cfg.PelcoUsesSerial
                    ? new SerialViscaTransport(_serial!, cfg.Rs232DevicePath, cfg.Rs232BaudRate)
                    : new PelcoDTcpTransport(cfg.PelcoHost, cfg.PelcoPort);
                _pelcoKey = key;
            }
            transport = _pelco;
        }
        try
        {
            foreach (var message in messages)
            {
                await transport.SendAsync(message, ct).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _log?.Invoke($"Pelco-D {key} failed: {error.Message}");
        }
    }

    private Task SendUvc(PtzConnectionConfig cfg, PtzCommand command)
    {
        var device = _uvc?.Invoke(_sourceId);
        if (device is null)
        {
            return Task.CompletedTask;
        }
        if (command is PtzCommand.StorePreset store)
        {
            // Storing a preset captures the device's current position; if the device reports none,
            // nothing is stored.
            var current = device.CurrentPosition();
            if (current is { } position)
            {
                _updateConfig?.Invoke(c => c with
                {
                    UvcPresets = new Dictionary<int, UvcPosition>(c.UvcPresets) { [store.Index] = position },
                });
            }
        }
        else if (command is PtzCommand.RecallPreset recall)
        {
            // Recalling an index with no stored position does nothing.
            if (cfg.UvcPresets.TryGetValue(recall.Index, out var position))
            {
                device.MoveTo(position);
            }
        }
        else
        {
            // All other commands are translated for the device by UvcMath.
            UvcMath.Apply(device, command);
        }
        return Task.CompletedTask;
    }

    public void ResetConnections()
    {
        lock (_gate)
        {
            // All cached connections are disposed and their keys cleared under the lock, so the
            // next send of any protocol builds a fresh one.
            _viscaTransport?.Dispose();
            _viscaTransport = null;
            _viscaKey = null;
            _serialTransport?.Dispose();
            _serialTransport = null;
            _serialKey = null;
            (_http as IDisposable)?.Dispose();
            _http = null;
            _httpKey = null;
            _onvif?.Dispose();
            _onvif = null;
            _onvifKey = null;
            _pelco?.Dispose();
            _pelco = null;
            _pelcoKey = null;
        }
    }

    public void Dispose() => ResetConnections();
}
