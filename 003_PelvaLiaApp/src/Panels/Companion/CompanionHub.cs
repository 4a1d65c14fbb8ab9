using PelvaLia.Core.Control;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;

using CompanionLink = PelvaLia.Core.Companion.Link;

namespace PelvaLia.App.Panels.Companion;

/// <summary>
/// App-side singleton and model wiring for the Companion pages. It owns no domain logic; it maps
/// the shell's <see cref="CompanionHost"/> and preferences onto the view-models the two
/// pages bind to, created once and reused while the managers remain current.
/// </summary>
public static class CompanionHub
{
    public const string WalkieHoldKey = "companion.walkieHoldSeconds";
    public const string WalkieFlashKey = "companion.walkieUnreadFlashSeconds";

    static CompanionChangeFeed? _feed;
    static CompanionLink.CompanionCameraManager? _feedFor;
    static CompanionLink.CompanionCameraManager? _watched;
    static CompanionOfflineClipsViewModel? _clips;
    static CompanionLink.CompanionCameraManager? _clipsFor;

    /// <summary>The suite mesh pairing client, injected by the app once the SuiteMesh service is
    /// running.</summary>
    public static PelvaLia.Core.Suite.SuiteMeshPairingClient SuiteMesh { get; set; }

    /// <summary>The Core-side Studio Suite hub client (spec 09 §21), injected by the app once
    /// the network service is running.</summary>
    public static PelvaLia.Core.Suite.StudioConnectClient StudioConnect { get; set; }

    /// <summary>The Studio Suite preferences, injected at startup.</summary>
    public static PelvaLia.Core.Suite.SuiteOptions SuiteOptions { get; set; }

    /// <summary>The certificate-backed TLS channel status, injected once the child is launched.</summary>
    public static PelvaLia.Core.Suite.StudioConnectTlsStatus TlsStatus { get; set; }

    /// <summary>Places a finished clip in the media pool. Fail-safe; injected by the app.</summary>
    public static Action<Guid>? AddToPool { get; set; }

    /// <summary>The masters' control-action tiles, enumerated once across all enabled packs
    /// (spec 09 §18.3); injected by the app once the pack service has loaded.</summary>
    public static Func<IReadOnlyList<(string PackId, string PackDisplayName, string Id, string Name)>>?
        PackActionItems { get; set; }

    /// <summary>The master scope's recorder zones as (Id, MasterId, Name): the deck toolbox's
    /// record-zone buttons bind to them (spec 09 §18.2).</summary>
    public static Func<IReadOnlyList<(Guid Id, Guid MasterId, string Name)>>? Zones { get; set; }

    /// <summary>The layout studio's owned document boundary (spec 09 §9) — the visual command deck
    /// editor must never read or write runtime MasterState.</summary>
    public static PelvaLia.Core.Companion.Master.ICommandDeckStudio DeckStudio { get; set; }

    /// <summary>The enabled packs' control actions as the deck studio's toolbox tiles
    /// (spec 09 §18.3) — injected by the app once the pack registry has loaded.</summary>
    public static PelvaLia.Core.Companion.Master.IPackActionCatalog PackCatalog { get; set; }

    /// <summary>
    /// Callers must null-check the result: with no companion host this returns null despite the
    /// non-nullable signature. The pane base does this check.
    /// </summary>
    public static CompanionChangeFeed Feed(ShellViewModel shell)
    {
        CompanionHost? host = shell.Studio.Companion;
        if (host is null) return null!;
        // Reuse is decided by reference identity of the manager alone. A different manager
        // instance gets a fresh feed, and repeated calls with the same one share a single feed.
        if (_feed is null || !ReferenceEquals(_feedFor, host.Manager))
        {
            // The previous feed is disposed before its reference is dropped, because nothing else
            // here keeps it.
            _feed?.Dispose();
            _feed = new CompanionChangeFeed(host.Manager, host.Master, host.Walkie);
            _feedFor = host.Manager;
        }
        return _feed;
    }

    /// <summary>The module gate the Master half answers to.</summary>
    public static ICompanionModuleGate Gate(ShellViewModel shell) =>
        new FuncModuleGate(id => shell.Studio.ModuleUnlocked(id));

    /// <summary>Per-camera policy reads and staged writes over the state boundary (spec 09 §8).</summary>
    public static ICompanionPolicyStore Policies(ShellViewModel shell) =>
        new CompanionLink.AppSettingsPolicyStore(() => shell.Studio.Settings, shell.Studio.SettingsChanged);

    /// <summary>The level gate the Camera half renders by; live as the level changes.</summary>
    public static Func<ControlLevel, bool> Visible(ShellViewModel shell) => shell.Level.IsVisible;

    /// <summary>
    /// The preference is read on every call, so a changed value applies on the next read. When no
    /// value is stored, this falls back to 0.1 seconds.
    /// </summary>
    public static double WalkieHoldSeconds(ShellViewModel shell) =>
        shell.Studio.Preferences.GetDouble(WalkieHoldKey, 0.1);

    /// <summary>
    /// When no value is stored, this falls back to 0.5 seconds. It is read fresh on every call.
    /// </summary>
    public static double WalkieFlashSeconds(ShellViewModel shell) =>
        shell.Studio.Preferences.GetDouble(WalkieFlashKey, 0.5);

    /// <summary>
    /// Requires a companion host, since Manager is dereferenced without a check. Sources missing
    /// from AlwaysAvailableSources count as not always available. Each call builds a new view model
    /// over the shared feed.
    /// </summary>
    public static CompanionPhoneViewModel PhoneViewModel(ShellViewModel shell, Guid cameraId) =>
        new(shell.Studio.Companion.Manager,
            Policies(shell),
            id => shell.Studio.Settings.AlwaysAvailableSources.GetValueOrDefault(id, false),
            Gate(shell),
            Visible(shell),
            cameraId,
            Feed(shell));

    /// <summary>
    /// Subscribes once to the events that must wake the shell: the link manager's registration
    /// requests (the claim token for this device) and the mode queue's arrivals. Both are raised
    /// off the UI thread, so the wake itself hops back (spec 09 §14); one watcher per services
    /// instance, so a re-wired test shell never piles handlers up on a still-live manager.
    /// </summary>
    public static void WatchRequests(ShellViewModel shell)
    {
        CompanionHost? host = shell.Studio.Companion;
        // One set of handlers per manager instance, so repeated calls for the same manager never
        // stack handlers. A null host skips subscribing without marking anything as watched.
        if (host is null || ReferenceEquals(_watched, host.Manager)) return;
        _watched = host.Manager;

        // The events arrive off the UI thread, so presenting the tray is posted to the dispatcher
        // rather than run inline.
        void Wake(TraySurface surface) => shell.Studio.Dispatcher.Post(() => shell.Tray.Present(surface));
        host.Manager.RegistrationReceived += _ => Wake(TraySurface.CompanionRegistration());
        host.Manager.Modes.ModesChanged += _ =>
        {
            // A mode-queue change only surfaces the tray while requests are still pending. A
            // change that empties the queue stays quiet.
            if (host.Manager.Modes.PendingModeRequests.Count > 0)
                Wake(TraySurface.CompanionRegistration());
        };
        host.Master.RequestArrived += _ => Wake(TraySurface.MasterModeRequest());
    }

    /// <summary>One offline-clip ledger over the live manager, reused while the manager remains the
    /// same instance (spec 09 §13.7).</summary>
    public static CompanionOfflineClipsViewModel Clips(ShellViewModel shell)
    {
        // Requires a companion host. Companion and Manager are dereferenced without a null check.
        CompanionLink.CompanionCameraManager manager = shell.Studio.Companion.Manager;
        // The ledger is reused while the manager is the same instance. A new manager disposes the
        // old ledger before building its replacement.
        if (_clips is not null && ReferenceEquals(_clipsFor, manager))
            return _clips;
        _clips?.Dispose();
        _clips = new CompanionOfflineClipsViewModel(manager, Policies(shell));
        _clipsFor = manager;
        return _clips;
    }

    /// <summary>
    /// Built fresh on each call. AddToPool is passed as-is and may still be null if the app has not
    /// injected it.
    /// </summary>
    public static MasterModeViewModel MasterViewModel(ShellViewModel shell) =>
        new(shell.Studio.Companion.Manager, shell.Studio.Companion.Master, Gate(shell), AddToPool);

    /// <summary>
    /// The assignment callback converts the letter through FromLetter before handing it to the
    /// studio.
    /// </summary>
    public static CompanionDevicesViewModel DevicesViewModel(ShellViewModel shell) =>
        new(shell.Studio.Companion.Manager,
            shell.Studio.Companion.Server,
            () => shell.Studio.Settings,
            shell.Studio.SettingsChanged,
            Visible(shell),
            (id, letter) => shell.Studio.AssignCamera(id, letter.FromLetter()),
            Environment.MachineName);
}
