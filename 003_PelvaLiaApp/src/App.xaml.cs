using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Windows.AppLifecycle;
using PelvaLia.Core.Control;
using PelvaLia.Core.Platform;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Platform;
using PelvaLia.App.Shell;

namespace PelvaLia.App;

public partial class App : Application, IXamlMetadataProvider
{
    /// <summary>
    /// The registered key that ties every launch of the app together: the first one holds it, later ones forward to it.
    /// </summary>
    private const string InstanceKey = "PelvaLia-main";

    /// <summary>
    /// The running shell window.
    /// </summary>
    public static MainWindow? Main { get; private set; }

    public App()
    {
        InitializeComponent();

        // Element re-parent failures (0x800F1000) are logged at first chance, with the stack of the throwing thread.
        AppDomain.CurrentDomain.FirstChanceException += static (_, e) =>
        {
            // Only this HRESULT is logged. Other first-chance exceptions are frequent and usually
            // caught, so they are ignored. Before AppHost.Create sets Instance, the log is
            // skipped.
            if (e.Exception is COMException com && e.Exception.HResult == unchecked((int)0x800F1000))
                AppHost.Instance?.Log.Error("App", "Element re-parent failure (0x800F1000) at\n" + new StackTrace(1, fNeedFileInfo: true), com);
        };
        UnhandledException += (_, e) =>
        {
            AppHost.Instance?.Log.Error("App", "Unhandled exception", e.Exception);
            // Marking the exception handled keeps the app running after any unhandled UI-thread
            // exception; it is only logged.
            e.Handled = true;
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Single instance: if another copy already holds the registered key and this launch carries verbs or a link,
        // hand the launch's arguments to it and bow out before any window is built.
        var key = AppInstance.FindOrRegisterForKey(InstanceKey);
        // A pelvalia:// link, or a launch that carries verbs, is forwarded to the holder without asking.
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        if (!key.IsCurrent && (activation.Kind == ExtendedActivationKind.Protocol || ShortcutActivation.Verbs(activation).Count > 0))
        {
            await key.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
            // Exit ends the process here, so nothing after the redirect runs.
            Environment.Exit(0);
            return;
        }

        if (!key.IsCurrent)
        {
            var others = DuplicateInstanceDialog.OtherCopies();
            // Nothing else was found holding the key, so there is no one to ask and the launch
            // goes ahead.
            var choice = others.Count == 0 ? DuplicateChoice.QuitOther : DuplicateInstanceDialog.Ask(others);
            if (choice == DuplicateChoice.QuitThis)
            {
                await key.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
                Environment.Exit(0);
                return;
            }
            // Any other choice falls through, and this copy starts without taking the key.
            if (choice == DuplicateChoice.QuitOther)
            {
                // Stop the other copies, then take the key for this one.
                DuplicateInstanceDialog.QuitOthers(others, new Core.Platform.JsonFilePreferences(Path.Combine(new Core.Platform.AppPaths().AppDataDirectory, "preferences.json")));
                // The result is not checked. If another process still holds the key after
                // QuitOthers, this copy runs on without it.
                AppInstance.FindOrRegisterForKey(InstanceKey);
            }
        }

        var paths = new Core.Platform.AppPaths();
        var settingsFile = new Core.Platform.JsonFilePreferences(Path.Combine(paths.AppDataDirectory, "preferences.json"));

        // Before any view is built, so a reset clears what it would otherwise load.
        if (FactoryResetDialog.OfferAtLaunch(paths, settingsFile))
        {
            Environment.Exit(0);
            return;
        }

        // This is taken on the UI thread during launch. Activated handlers and the license
        // callback use it to reach the UI thread.
        var queue = DispatcherQueue.GetForCurrentThread();

        var host = AppHost.Create(queue, Environment.GetCommandLineArgs());
        // pelvalia:// links (sign-in returns, shortcut links) open as protocol activations of this exe.
        try { ActivationRegistrationManager.RegisterForProtocolActivation("pelvalia", Environment.ProcessPath + ",0", "PelvaLia", Environment.ProcessPath); }
        catch (Exception ex) { host.Log.Warn("App", "The pelvalia: link scheme could not be registered", ex); }
        Main = new MainWindow(host);
        AppHost.ApplyFlowDirection();

        // A launch while the app is already running arrives through this event rather than through OnLaunched;
        // both deliver the same command vocabulary, so both paths call the same handler.
        AppInstance.GetCurrent().Activated += (_, e) =>
        {
            var shortcuts = ShortcutActivation.Verbs(e);
            if (shortcuts.Count > 0)
                ShortcutActivation.Run(shortcuts);
            else if (e.Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocol && protocol.Uri is { } uri)
                HubWiring.Activations.Deliver(uri);
            // Activated can be raised off the UI thread, so the window is brought forward through
            // the UI queue.
            queue.TryEnqueue(() => Main?.BringToFront());
        };

        // The window is shown before the platform starts, so the first view does not wait on
        // service startup.
        Main.Activate();
        await host.StartPlatformAsync(queue);

        // Anything passed at launch, a link included, goes through the same handler a running instance uses.
        ShortcutActivation.Run(ShortcutActivation.Verbs(activation));

        // The machine must not sleep while the studio is running.
        PowerManager.PreventSleep();
    }
}

/// <summary>
/// Process-wide services, created once at startup and handed to the views that need them.
/// </summary>
public sealed class AppHost
{
    public const string LanguagePreference = "appLanguage";
    public const string DebugLogPreference = "debugLogEnabled";

    public required Core.Platform.IAppPaths Paths { get; init; }
    public required Core.Platform.IPreferences Preferences { get; init; }
    public required FileLog Log { get; init; }
    /// <summary>
    /// The studio: the document model and the long-running managers. Started in Create.
    /// </summary>
    public required Core.State.Studio Studio { get; init; }
    public required Core.Licensing.LicenseService License { get; init; }
    public required ShellViewModel Shell { get; init; }
    public required DeferredNotifier Notifier { get; init; }
    public required PelvaLia.Media.Platform.MediaServices Media { get; init; }
    /// <summary>The studio with its local services, composed onto <see cref="Studio"/>.</summary>
    public required Core.State.StudioHost Services { get; init; }
    /// <summary>The application instance, for code that runs without a view.</summary>
    public static AppHost? Instance { get; private set; }

    public static AppHost Create(Microsoft.UI.Dispatching.DispatcherQueue queue, string[] args)
    {
        var paths = new Core.Platform.AppPaths();
        System.IO.Directory.CreateDirectory(paths.AppDataDirectory);
        var preferences = new Core.Platform.JsonFilePreferences(System.IO.Path.Combine(paths.AppDataDirectory, "preferences.json"));
        var log = new FileLog(paths.LogsDirectory);
        // Setup › Debug Logging's saved choice; a factory reset clears it, which turns it off.
        FileLog.DebugEnabled = preferences.GetBool(DebugLogPreference);

        var language = preferences.GetString(LanguagePreference);
        // The locale is set before the studio and shell exist, so their first strings load in the
        // chosen language.
        if (!string.IsNullOrEmpty(language)) Core.Localization.L10n.SetLocale(language);

        var notifier = new DeferredNotifier();
        var media = new PelvaLia.Media.Platform.MediaServices(paths, log);

        // The root: the document model and everything over it.
        var studio = new Core.State.Studio(paths, preferences, log,
            dispatcher: new WinDispatcher(queue), notifier: notifier, secrets: media.Secrets);

        var license = new Core.Licensing.LicenseService(preferences, secrets: media.Secrets);
        // One resolver for which modules are unlocked, shared by the studio and the shell.
        var unlocked = Core.ViewModels.SettingsViews.PackCatalog.Resolver(license.IsModuleUnlocked);
        studio.ModuleUnlocked = unlocked;

        // A studio that fails to start is logged, and startup continues; media binding is still
        // attempted on it.
        try
        { studio.Start(); }
        catch (Exception ex) { log.Error("Startup", "Studio failed to start", ex); }

        PelvaLia.Core.State.StudioPlatform platform;
        try
        {
            // After Start, so the media services bind to a running studio.
            platform = media.Bind(studio);
        }
        catch (Exception ex)
        {
            log.Error("Startup", "The media services failed to start; the studio runs without them", ex);
            // An empty platform lets StudioHost compose without media services.
            platform = new();
        }

        var services = new PelvaLia.Core.State.StudioHost(studio, platform);
        media.Configure(services.Commands);
        try
        {
            // After the hubs so no command runs before there is a registry for it to run through.
            HubWiring.Wire(studio, media, services.Commands, log);
        }
        catch (Exception ex)
        { log.Error("Startup", "The panel hubs could not be wired", ex); }

        var shell = new ShellViewModel(studio) { ModuleUnlocked = unlocked };
        shell.Router.Register("setup.debugLogging", () =>
        {
            FileLog.DebugEnabled = !FileLog.DebugEnabled;
            preferences.SetBool(DebugLogPreference, FileLog.DebugEnabled);
        }, isChecked: () => FileLog.DebugEnabled);
        // Changed may arrive on any thread, so the shell is notified on the UI queue.
        license.Changed += () => queue.TryEnqueue(shell.NotifyEntitlementsChanged);

        var host = new AppHost
        {
            Paths = paths,
            Preferences = preferences,
            Log = log,
            Studio = studio,
            License = license,
            Shell = shell,
            Notifier = notifier,
            Media = media,
            Services = services,
        };
        // Instance is set only once everything is built. Log calls made through Instance before
        // this point are dropped.
        Instance = host;
        return host;
    }

    /// <summary>
    /// Brings the studio's platform up: the local services, then the remote producers and the media
    /// services over them. The shell has already shown its first view; this runs under it.
    /// </summary>
    public async Task StartPlatformAsync(Microsoft.UI.Dispatching.DispatcherQueue queue)
    {
        // The first failure skips every later step here; nothing is retried.
        try
        {
            await Services.StartAsync();

            // The lambda reads RemoteProducers when it is called, after StartAsync above has run.
            PelvaLia.Media.Producers.ProducerMedia.AttachProgram(Media, () => Services.RemoteProducers!);
            Media.Started(Studio);

            HubWiring.AfterStart(Studio, Media, queue);
        }
        catch (Exception ex)
        {
            Log.Error("Startup", "The studio platform failed to start", ex);
        }
    }

    /// <summary>Stops the studio's services, then the media services.</summary>
    public async Task ShutdownAsync()
    {
        try { await Services.DisposeAsync(); }
        catch (Exception ex) { Log.Warn("Shell", "The studio did not stop cleanly", ex); }
        // This sits in its own try, so media is disposed even when the studio's services fail to
        // stop.
        try { Media.Dispose(); }
        catch (Exception ex) { Log.Warn("Shell", "The media services did not stop cleanly", ex); }
    }

    /// <summary>
    /// Sets the interface language without a restart.
    /// <para>Null or empty returns to the device locale, the way a fresh install starts.</para>
    /// </summary>
    public void SetLanguage(string? code)
    {
        // Empty input is stored as null, so CurrentLanguage reports null rather than an empty
        // string.
        Preferences.SetString(LanguagePreference, string.IsNullOrEmpty(code) ? null : code);
        Core.Localization.L10n.SetLocale(code);
        ApplyFlowDirection();
        // Invalidating the router rebuilds views, so their text picks up the new locale.
        Shell.Router.Invalidate();
    }

    /// <summary>The explicit override, or null when the device locale is in use.</summary>
    public string? CurrentLanguage => Preferences.GetString(LanguagePreference);

    /// <summary>The main window lays out right to left while Arabic or Hebrew is in effect.</summary>
    public static void ApplyFlowDirection()
    {
        if (App.Main?.Content is FrameworkElement root)
            root.FlowDirection = Core.Localization.AppLanguages.IsRightToLeft(Core.Localization.L10n.Locale)
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}
