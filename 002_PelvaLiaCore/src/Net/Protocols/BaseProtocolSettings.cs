using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Net.Protocols;

/// <summary>
/// Values every engine reads on every switch or stream start: the latency to ask of SRT receivers, the ICE gathering wait, and the
/// TSL/UMD tally output settings.
/// </summary>
public sealed record BaseProtocolSettings
{
    /// The default everything falls back to, and what "reset" means.
    public static readonly BaseProtocolSettings Defaults = new();

    /// Latency asked of SRT receivers for new mounts.
    public int SrtLatencyMilliseconds { get; init; }

    /// How long ICE gathering may run before the answer goes out.
    public double WhipIceGatherSeconds { get; init; } = 2;

    // ── TSL/UMD tally sender ─────────────────────────────────────────────────

    public bool TslEnabled { get; init; }
    /// Where TSL/UMD tallies are sent. Empty means nothing is sent.
    public string TslHost { get; init; } = "";
    public int TslPort { get; init; } = 8900;
    public TslUmdVersion TslVersion { get; init; } = TslUmdVersion.V50;
    public TslUmdTransport TslTransport { get; init; }
    public int TslScreen { get; init; }
    public int TslIndexOffset { get; init; }
    public double TslRefreshSeconds { get; init; } = 2;

    /// The sender to run: null when tally sending is off or there is nowhere to send it.
    public TslUmdSender.Config? TslConfig
    {
        get
        {
            // Trimmed so a whitespace-only host counts as empty. The sender gets the trimmed host,
            // while TslHost keeps the raw text.
            var host = TslHost.Trim();
            return TslEnabled && host.Length != 0
                ? new TslUmdSender.Config(host, TslPort, TslVersion, TslTransport, TslScreen, TslIndexOffset, TslRefreshSeconds)
                : null;
        }
    }

    /// Absent and mistyped keys read as the defaults below: a settings format grows, so a blob written before a field existed is the normal case, not corruption.
    public static BaseProtocolSettings Decode(JsonObject? o)
    {
        var d = Defaults;
        if (o is null) return d;

        // A key holding another JSON type reads as the fallback: "tslPort": "9000", a string,
        // decodes as 8900.
        T Get<T>(string key, T fallback)
        {
            try { return o[key] is JsonValue v && v.TryGetValue<T>(out var x) ? x : fallback; }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException) { return fallback; }
        }
        int GetInt(string key, int fallback) => Get(key, fallback);

        return new BaseProtocolSettings
        {
            SrtLatencyMilliseconds = GetInt("srtLatencyMilliseconds", d.SrtLatencyMilliseconds),
            WhipIceGatherSeconds   = Get<double>("whipIceGatherSeconds", d.WhipIceGatherSeconds),

            TslEnabled = Get("tslEnabled", d.TslEnabled),
            TslHost    = Get("tslHost", d.TslHost),
            TslPort    = GetInt("tslPort", d.TslPort),
            TslVersion   = TslUmdNames.VersionFromRaw(Get<string?>("tslVersion", null))   ?? d.TslVersion,
            TslTransport = TslUmdNames.TransportFromRaw(Get<string?>("tslTransport", null)) ?? d.TslTransport,
            TslScreen      = GetInt("tslScreen", d.TslScreen),
            TslIndexOffset = GetInt("tslIndexOffset", d.TslIndexOffset),
            TslRefreshSeconds = Get<double>("tslRefreshSeconds", d.TslRefreshSeconds),
        };
    }

    /// <summary>
    /// Writing into an existing object keeps any keys this record does not know about.
    /// </summary>
    public JsonObject Encode(JsonObject? into = null)
    {
        var o = into ?? new JsonObject();
        o["srtLatencyMilliseconds"] = SrtLatencyMilliseconds;
        o["whipIceGatherSeconds"]   = WhipIceGatherSeconds;

        o["tslEnabled"] = TslEnabled;
        o["tslHost"]    = TslHost;
        o["tslPort"]    = TslPort;
        o["tslVersion"]   = TslVersion.Raw();
        o["tslTransport"] = TslTransport.Raw();
        o["tslScreen"]      = TslScreen;
        o["tslIndexOffset"] = TslIndexOffset;
        o["tslRefreshSeconds"] = TslRefreshSeconds;
        return o;
    }
}

/// The cross-protocol settings store: loads the shared BaseProtocolSettings blob from preferences and owns the TSL tally sender it configures.
public sealed class BaseProtocols : IDisposable
{
    public const string StorageKey = "BaseProtocolSettings";

    private readonly PelvaLia.Core.Platform.IPreferences _prefs;
    private BaseProtocolSettings _settings;

    /// A saved configuration is applied as part of construction.
    public BaseProtocols(PelvaLia.Core.Platform.IPreferences prefs, TslUmdSender? tsl = null)
    {
        _prefs = prefs;
        // Injected or not, the sender is disposed along with this object.
        Tsl = tsl ?? new TslUmdSender(null, null);
        // Decode yields Defaults when nothing is stored or the stored text is not a JSON object.
        _settings = BaseProtocolSettings.Decode(Load());
        Apply();
    }

    /// The UMD tally sender, owned here alongside the settings that configure it.
    public TslUmdSender Tsl { get; }

    /// Raised after a change is applied and persisted.
    public event Action? Changed;

    public BaseProtocolSettings Settings
    {
        get => _settings;
        set
        {
            // Record value equality: assigning equal settings neither writes preferences nor
            // raises Changed.
            if (value == _settings) return;
            _settings = value;
            // Encoded over the stored blob so foreign keys survive. It is persisted before Apply,
            // and Changed fires last.
            _prefs.SetString(StorageKey, value.Encode(Load()).ToJsonString());
            Apply();
            Changed?.Invoke();
        }
    }

    private JsonObject? Load()
    {
        var raw = _prefs.GetString(StorageKey);
        if (raw is null) return null;
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return null; }
    }

    public void Apply() => Tsl.Configure(_settings.TslConfig);

    public void UpdateTally(IEnumerable<(int Number, string Name, Guid Id)> cameras, IReadOnlySet<Guid> program, IReadOnlySet<Guid> preview)
    {
        // With no sender config, no displays are computed or sent.
        if (_settings.TslConfig is null) return;
        Tsl.Update(TslUmd.Displays(cameras, program, preview, _settings.TslIndexOffset));
    }

    public void Dispose() => Tsl.Dispose();
}

public static class TslUmdNames
{
    /// <summary>
    /// Any version other than V31 writes "5.0", and VersionFromRaw reads both back, so every value
    /// round-trips.
    /// </summary>
    public static string Raw(this TslUmdVersion v) => v == TslUmdVersion.V31 ? "3.1" : "5.0";
    public static string Raw(this TslUmdTransport t) => t == TslUmdTransport.Udp ? "UDP" : "TCP";

    public static TslUmdVersion? VersionFromRaw(string? raw) => raw switch
    {
        "3.1" => TslUmdVersion.V31,
        "5.0" => TslUmdVersion.V50,
        _ => null,
    };

    public static TslUmdTransport? TransportFromRaw(string? raw) => raw switch
    {
        "UDP" => TslUmdTransport.Udp,
        "TCP" => TslUmdTransport.Tcp,
        _ => null,
    };
}
