using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using PelvaLia.Core.Coach;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Coach;

/// <summary>
/// Process-lifetime state for the Coach Hub: the one shared coach session and the
/// first-service video manifest, fetched once in the background. The hub's own pane VMs
/// are built fresh per <see cref="LearnHubPane"/> instance; only these two facts survive.
/// </summary>
internal static class CoachHub
{
    private static CoachSession? _session;
    private static Task? _manifestTask;

    /// <summary>The live coach session every coaching surface shares. Asking for it also
    /// starts the one-time manifest fetch.</summary>
    public static CoachSession Session(ShellViewModel shell)
    {
        // Called on every request; only the first call starts a fetch.
        LoadManifest();
        // Built once, from the first shell passed in. Its callbacks keep reading and writing that
        // shell's studio even when a later call passes another shell.
        return _session ??= new CoachSession(
            shell.Studio.Preferences,
            () => CoachFacts.From(shell.Studio, false, Core.ViewModels.SettingsViews.SnapPresenterHub.State.IsConnected),
            shell.ModuleUnlocked,
            () => shell.Studio.Settings.ProductionKind,
            k =>
            {
                shell.Studio.Settings.ProductionKind = k;
                // Writing the setting alone does not notify listeners, so SettingsChanged follows
                // it.
                shell.Studio.SettingsChanged();
            });
    }

    /// <summary>The resolved first-service manifest, published once the background fetch
    /// lands — `null` until then.</summary>
    public static CoachVideoManifest? Manifest { get; private set; }

    /// <summary>
    /// Raised on the app's own dispatcher thread (<see cref="App.Main"/>'s queue,
    /// captured before the `Task.Run` hop), so subscribers may touch the UI directly.
    /// </summary>
    public static event System.Action? ManifestLoaded;

    private static void LoadManifest()
    {
        // The task stays set after failure, so a failed fetch is never retried.
        if (_manifestTask is not null) return;
        // The queue is read on the calling thread before the hop. If App.Main is null here, the
        // fetch still runs but Manifest is never published.
        var queue = App.Main?.DispatcherQueue;
        _manifestTask = Task.Run(async () =>
        {
            try
            {
                // A timeout surfaces as TaskCanceledException, which is caught below.
                using var client = new HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };
                var json = await client.GetStringAsync("https://pelvalia.example/learn/first-service.json").ConfigureAwait(false);
                var m = CoachVideoManifest.Parse(json);
                // Unparseable content leaves Manifest null and raises no event.
                if (m is null) return;
                queue?.TryEnqueue(() =>
                {
                    // Manifest is assigned before the event fires, so handlers can read it.
                    Manifest = m;
                    ManifestLoaded?.Invoke();
                });
            }
            catch (System.Net.Http.HttpRequestException) { }
            catch (System.Threading.Tasks.TaskCanceledException) { }
            catch (System.InvalidOperationException) { }
        });
    }
}
