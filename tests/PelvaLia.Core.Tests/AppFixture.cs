using System.Text.Json.Nodes;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Licensing;
using PelvaLia.Core.Platform;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvaLia.Core.Tests;

/// <summary>
/// The Core joined as the App's AppHost.Create joins it, in a temp folder: paths and preferences,
/// the studio, the licence (fresh trial, never unlocked), the pack resolver, the studio started,
/// an empty platform (the media services are Windows-only), the host and the shell. The one
/// setting changed is where the local listeners bind: the control server and the companion link
/// take free loopback-or-any ports the system picks, so a copy of the app already running on this
/// machine (holding 8765 / 8770) cannot stall the tests.
/// </summary>
public sealed class AppFixture : IAsyncDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "pelvalia-tests-" + Guid.NewGuid().ToString("N"));
    public AppPaths Paths { get; }
    public JsonFilePreferences Preferences { get; }
    public ListLog Log { get; } = new();
    public InMemorySecretStore Secrets { get; } = new();
    public Studio Studio { get; }
    public LicenseService License { get; }
    public Func<string, bool> Unlocked { get; }
    public StudioHost Host { get; }
    public ShellViewModel Shell { get; }
    private string? _token;

    /// <summary>A test that drives time hands in the clock and timers; <paramref name="ptz"/> is the PTZ host, as a platform with one passes it.</summary>
    public AppFixture(IClock? clock = null, ITimerFactory? timers = null, Studio.PtzPlatform? ptz = null)
    {
        Paths = new AppPaths(Dir);
        Directory.CreateDirectory(Paths.AppDataDirectory);
        Preferences = new JsonFilePreferences(Path.Combine(Paths.AppDataDirectory, "preferences.json"));
        Studio = new Studio(Paths, Preferences, Log, clock, timers, dispatcher: ImmediateDispatcher.Instance,
            notifier: NullNotifier.Instance, secrets: Secrets);
        License = new LicenseService(Preferences, secrets: Secrets);
        Unlocked = PackCatalog.Resolver(License.IsModuleUnlocked);
        Studio.ModuleUnlocked = Unlocked;
        Studio.Start();
        Host = new StudioHost(Studio, new StudioPlatform
        {
            Ptz = ptz,
            Companion = new CompanionPlatform { ControlOptions = () => new CompanionControlServerOptions { ControlPort = 0, TlsPort = 0 } },
        });
        Shell = new ShellViewModel(Studio) { ModuleUnlocked = Unlocked };
    }

    public StudioCommands Commands => Host.Commands;

    /// <summary>As AppHost.StartPlatformAsync: the local services, the control server on a free loopback port.</summary>
    public async Task<AppFixture> StartAsync()
    {
        Studio.Settings.ControlServerPort = 0;
        await Host.StartAsync();
        return this;
    }

    public static async Task<AppFixture> StartedAsync()
    {
        var app = new AppFixture();
        // A start that has not finished in a minute is a failure, not a hang.
        try { return await app.StartAsync().WaitAsync(TimeSpan.FromMinutes(1)); }
        catch { await app.DisposeAsync(); throw; }
    }

    /// <summary>One control API call, under a session the operator armed (on-air allowed unless said).</summary>
    public async Task<JsonObject> Call(string method, JsonObject? p = null, bool onAir = true)
    {
        if (_token is null)
        {
            Host.ControlSessions!.ArmedAllowsOnAir = onAir;
            Host.ControlSessions.SetArmed(true);
            var granted = await Route(new JsonObject { ["method"] = "request_control", ["params"] = new JsonObject { ["client"] = "tests" } });
            _token = (string?)granted["result"]?["token"];
        }
        return await Route(new JsonObject { ["method"] = method, ["params"] = p ?? new JsonObject(), ["token"] = _token });
    }

    public Task<JsonObject> Route(JsonObject body) =>
        Host.Control!.RouteAsync(System.Text.Encoding.UTF8.GetBytes(body.ToJsonString()));

    public static bool Ok(JsonObject reply) => (bool?)reply["ok"] == true;
    public static string? Error(JsonObject reply) => (string?)reply["error"]?["code"];
    public static JsonNode? Result(JsonObject reply, string key) => reply["result"]?[key];

    public async ValueTask DisposeAsync()
    {
        try { await Host.DisposeAsync(); } catch { }
        try { Shell.Dispose(); } catch { }
        try { Studio.Dispose(); } catch { }
        try { Directory.Delete(Dir, recursive: true); } catch { }
    }
}

/// <summary>A log that keeps its lines, so a test can see what the code reported.</summary>
public sealed class ListLog : ILog
{
    private readonly List<string> _lines = new();
    public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToArray(); } }
    public void Write(LogLevel level, string category, string message, Exception? exception = null)
    {
        lock (_lines) _lines.Add($"{level} [{category}] {message}");
    }
}
