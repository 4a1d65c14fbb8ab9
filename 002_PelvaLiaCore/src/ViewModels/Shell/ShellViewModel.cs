using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.State;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>The shell: what platform code binds to. Composes the level gate, tray coordinator, and
/// command router around one save point (BUC_spec §1, PelvaLia_Platform_Contract). Dependencies
/// are abstract; every step the round 11 shell audit specified is testable here.</summary>
public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    /// <summary>The notice/transient auto-hide interval (seconds), live-editable (pref key).</summary>
    public const string TransientSecondsKey = "shell.transientMessageSeconds";
    /// <summary>Live suppliers for dynamic menus (scene/camera/overlay lists).</summary>
    public DynamicMenuRegistry DynamicMenus { get; } = new();
    /// <summary>Entitlement truth: which modules this user may invoke (round 13 seam). Default
    /// everything; platform wiring binds it to the entitlement service's feature gates, and
    /// <see cref="NotifyEntitlementsChanged"/> pulses CanExecuteChanged so locked items re-dim.</summary>
    public System.Func<string, bool> ModuleUnlocked { get; set; } = _ => true;
    /// <summary>
    /// One timer serves every notice. Each ShowTransient starts it again, and it is disposed with
    /// the shell.
    /// </summary>
    private readonly PelvaLia.Core.Platform.IAppTimer _transientTimer;

    public ShellViewModel(Studio studio)
    {
        Studio = studio;
        Level = new ControlLevelService(studio);
        Tray = new TraySurfaceCoordinator();
        Router = new ShellCommandRouter();
        // The timer callback does not touch the property itself. It posts the clear to the
        // dispatcher so bound views see the change on the dispatcher's thread. The clear always
        // empties the text, whichever notice set it.
        _transientTimer = studio.Timers.Create(() =>
            studio.Dispatcher.Post(() => TransientMessage = ""));   // notice clear: one-shot FIRE
        // TrayEffectiveWidth reads Tray.IsOpen and Tray.Current. Any tray property change must
        // re-announce it, because the value is computed and never stored.
        Tray.PropertyChanged += (_, _) => RaiseTrayLayout();
        Level.Changed += () =>
        {
            // The level feeds the width computation, so a level change must re-announce the
            // derived width too.
            OnPropertyChanged(nameof(TrayEffectiveWidth));   // band change moves the width ceiling
            OnPropertyChanged(nameof(IsBigButtonMode));      // Advanced-only large buttons + mode chip
            Router.Invalidate();   // level change re-renders the View menu's availability (§4)
        };
        // Core routes are registered before the live menu commands, so both sets exist when the
        // constructor returns.
        RegisterCoreCommands();
        LiveMenuCommands.Register(this);
    }

    public Studio Studio { get; }
    public ControlLevelService Level { get; }
    public TraySurfaceCoordinator Tray { get; }
    public ShellCommandRouter Router { get; }

    /// <summary>Stage-supplied dynamic floor (e.g. the fixed scene grid's minimum occupied width).
    /// Read by the window width handler; extends TrayEffectiveWidth's ceiling computation.</summary>
    public double DynamicMinimumWidth { get; set; }

    /// <summary>Entitlement grants/revocations land here: bump the entitlement version (bound
    /// consumers) and invalidate the router so execute/availability re-read ModuleUnlocked.</summary>
    public void NotifyEntitlementsChanged()
    {
        // The version is bumped before the router is invalidated. Bound readers and CanExecute
        // checks then re-read ModuleUnlocked in the same pass.
        EntitlementsVersion++;
        Router.Invalidate();
    }

    /// <summary>Platform input sink (RRS): live window width, tray-open ceiling. WideOpen per the
    /// round-4 canon, Remembered reopens clamped into current bounds. Band change widens available
    /// width, so Remembered edges recompute from memory.</summary>
    [ObservableProperty] private double _windowWidth = 1400;

    /// <summary>
    /// The generated setter only raises WindowWidth, so the dependent width is raised here by hand.
    /// </summary>
    partial void OnWindowWidthChanged(double value) => OnPropertyChanged(nameof(TrayEffectiveWidth));

    /// <summary>Big-button large mode per the BSP cascade rule 10, live against the level+preference.</summary>
    public bool IsBigButtonMode => Level.IsBigButtonMode;

    /// <summary>Effective tray width for the platform to bind (CFTEW/CFTWSW/CFTOVW): proportional
    /// 66% ceiling under the 1400pt reference window (width as a bound PROPERTY, no refresh
    /// dependency), extended by the dynamic minimum and the open tray's content floor (fluid
    /// extension), hiding the scene strip with it (CFTHSS).</summary>
    public double TrayEffectiveWidth => TrayWidths.Effective(
        Tray.IsOpen, Studio.Settings.TrayWidth, System.Math.Max(0, WindowWidth - 30),
        Tray.Current?.PreferredMinWidth ?? 0, DynamicMinimumWidth);

    private void RaiseTrayLayout() => OnPropertyChanged(nameof(TrayEffectiveWidth));
    [ObservableProperty] private bool _calloutDismissed;

    /// <summary>Sync footer indicator text (CFSI), live-bound; Sync Telemetry's formula.</summary>
    [ObservableProperty] private string _onAirText = "";

    /// <summary>Build/version labels for the title row, About dialog, and telemetry, from the single
    /// product source (CFSPB).</summary>
    public string VersionText => TitleStatus.Version(BuildInfo.Version);
    public string BuildText => TitleStatus.Build(BuildInfo.Build);

    /// <summary>Entitlement truth version for bound lock/unlock reads (round 13 contract). Pulses on
    /// every grant/revoke; bound text (return trial menu item, locked module entry points) re-reads
    /// ModuleUnlocked on the bump, while executes go through the router's CanExecuteChanged path.</summary>
    [ObservableProperty] private int _entitlementsVersion;

    /// <summary>Laser-pointer mode flag: platforms set this from their modifier-state observer.</summary>
    [ObservableProperty] private bool _isCommandKeyHeld;

    /// <summary>Display capture lifecycle status text, per the Shell Behavior lifecycle table
    /// (Native Display Capture): Idle "Not carrying a source." through Capturing and Recovering.</summary>
    [ObservableProperty] private string _captureStateText = "";

    /// <summary>Transient status text, per the spec's capture messages ("Another app is sharing. Try
    /// again." etc.). Route-appropriate assignment: setup notices vs live alerts (AVM narrowing).</summary>
    [ObservableProperty] private string _transientMessage = "";

    /// <summary>Get Ready needs-attention latch (RPS Setup Behavior): set on launch when required
    /// onboarding steps remain; never reports permission-only failures before the permission event.</summary>
    [ObservableProperty] private bool _getReadyNeedsAttention;

    /// <summary>The Command Bar has its own modal state (overlays the tray), independent of the tray's
    /// own modal flag (AVM carry, round 11 discipline).</summary>
    [ObservableProperty] private bool _isPaletteOpen;

    /// <summary>Adopt a committed explicit tray width (drag release): snap then persist + notify-once,
    /// recompute the effective width from remembered first (CFTVRD/CFTR9C5).</summary>
    public void SetTrayWidth(double width)
    {
        // The snapped value is clamped afterwards, so the persisted width always stays within
        // 280..1200. A snapped 1500 is saved as 1200, and a snapped 150 as 280.
        Studio.Settings.TrayWidth = System.Math.Clamp(TrayWidths.Snap(width), 280, 1200);
        Studio.SettingsChanged();
        // Settings are saved and announced first, so the width recomputation reads the newly
        // stored width.
        RaiseTrayLayout();   // adopted width is the new origin in the same notification (RRS)
    }

    /// <summary>
    /// The drag translation is subtracted from the width currently shown. An effective width of 600
    /// with a translation of 50 requests 550, and a translation of -50 requests 650.
    /// </summary>
    public void TrayDragReleased(double translationX) => SetTrayWidth(TrayEffectiveWidth - translationX);

    /// <summary>Ctrl+]: widen to the next boundary up from the CURRENT width under the reference
    /// proportional ceiling, timing the correction by width first (Control-Levels Tray Width Wheel):
    /// crossing into the next band re-checks against that band's floor and switches setting (CFTWSW).</summary>
    public void StepWider()
    {
        // A null step means there is no further boundary, and nothing changes. The level is
        // switched only when it differs from the saved one, and before the width is stored. The
        // width is applied whether TrySet accepts the level or not.
        var step = Level.StepWider(TrayEffectiveWidth);
        if (step is { } s) { if (s.Level != Level.Saved) Level.TrySet(s.Level); SetTrayWidth(s.Width); }
    }
    /// <summary>Ctrl+[: mirror image of StepWider (CFTWND/CFTWSN), floor 280pt.</summary>
    public void StepNarrower()
    {
        // Same order as StepWider: level first, then width.
        var step = Level.StepNarrower(TrayEffectiveWidth);
        if (step is { } s) { if (s.Level != Level.Saved) Level.TrySet(s.Level); SetTrayWidth(s.Width); }
    }

    /// <summary>Transient notice with auto-clear on the injected timer (default
    /// shell.transientMessageSeconds, else the Confirmations setting; edits land on the next show). Assignment
    /// goes through this single API (AVM narrowing); the clear is a one-shot FIRE per show.</summary>
    public void ShowTransient(string text, double? seconds = null)
    {
        // The text is set before the timer starts, so a zero delay still shows it once before the
        // clear.
        TransientMessage = text;
        // The preference, or without it the Confirmations setting, is read on every show, so an
        // edited value takes effect at the next notice. An explicit argument overrides both.
        double s = seconds ?? Studio.Preferences.GetDouble(TransientSecondsKey, Studio.Settings.ConfirmationSeconds);
        // Negative durations are clamped to zero rather than passed to the timer. For example, -3
        // clears on the next tick.
        _transientTimer.Start(System.TimeSpan.FromSeconds(System.Math.Max(0, s)));
    }

    public void TogglePanel(PanelType p) => Tray.TogglePanel(p);

    private void RegisterCoreCommands()
    {
        Router.Register("app.settings", () => Tray.Present(TraySurface.Settings()));
        Router.Register("setup.settings", () => Tray.Present(TraySurface.Settings()));
        Router.Register("app.about", () => Tray.Present(TraySurface.About()));
        Router.Register("help.help", () => Tray.Present(TraySurface.Help()));
        Router.Register("help.shortcuts", () => Tray.Present(TraySurface.Help("Keyboard Shortcuts")));
        // HUC lesson launch: each Help Topics item presents its named topic (surface Payload)
        foreach (var hucTopic in MenuModel.Flatten().Where(e =>
            e.Id.StartsWith("help.topic.", System.StringComparison.Ordinal) && e.Kind == MenuKind.Item))
        {
            // The title is copied when the route is registered, so each route keeps its own topic.
            string topic = hucTopic.Title;
            Router.Register(hucTopic.Id, () => Tray.Present(TraySurface.Help(topic)));
        }
        Router.Register("view.nextControlLevel", () => Level.Next());
        // The second delegate reports the entry's state from the saved level, not from any pending
        // one.
        Router.Register("view.controls.basic", () => Level.TrySet(ControlLevel.Basic), isChecked: () => Level.Saved == ControlLevel.Basic);
        Router.Register("view.controls.more", () => Level.TrySet(ControlLevel.More), isChecked: () => Level.Saved == ControlLevel.More);
        Router.Register("view.controls.full", () => Level.TrySet(ControlLevel.Full), isChecked: () => Level.Saved == ControlLevel.Full);
        Router.Register("view.appearance.dark", () => SetAppearance(ThemeAppearance.Dark),
            isChecked: () => Studio.Settings.ThemeAppearance == ThemeAppearance.Dark);
        Router.Register("view.appearance.day", () => SetAppearance(ThemeAppearance.Day),
            isChecked: () => Studio.Settings.ThemeAppearance == ThemeAppearance.Day);
        Router.Register("view.appearance.automatic", () => SetAppearance(ThemeAppearance.Automatic),
            isChecked: () => Studio.Settings.ThemeAppearance == ThemeAppearance.Automatic);
        foreach (var (look, route, _) in ThemePalettes.Looks)
        {
            // The look is copied into a local so each route's delegates close over their own
            // style.
            var l = look;
            Router.Register(ThemePalettes.MenuId(route), () => SetStyle(l), isChecked: () => Studio.Settings.UiStyle == l);
        }
        Router.Register("view.workspace.pauseWhenInactive", () =>
        {
            // The flag is flipped and then saved. A repeated invoke toggles it back.
            Studio.Settings.PauseWhenInactive = !Studio.Settings.PauseWhenInactive;
            Studio.SettingsChanged();
        }, isChecked: () => Studio.Settings.PauseWhenInactive);
        // Menu IDs from two menus open the same panel. Both report state from whichever panel the
        // tray currently shows.
        Panel("live.cameras.showPanel", PanelType.Cameras);
        Panel("view.panels.cameras", PanelType.Cameras);
        Panel("live.scenes.showPanel", PanelType.Scenes);
        Panel("view.panels.scenes", PanelType.Scenes);
        Panel("create.showOverlays", PanelType.Overlays);
        Panel("view.panels.overlays", PanelType.Overlays);
        Panel("create.media.showPanel", PanelType.Stills);
        Panel("view.panels.stills", PanelType.Stills);
        Panel("live.autoSwitcher.open", PanelType.AutoSwitcher);
        Panel("view.panels.broadcast", PanelType.Broadcast);
        // Audio mixer panel
        Router.Register("view.panels.audio", () => Tray.Present(TraySurface.AudioMixer()));
        Router.Register("live.audio.settings", () => Tray.Present(TraySurface.AudioMixer()));
        // Read-only surfaces
        Router.Register("file.findRecording", () => Tray.Present(TraySurface.RecordingArchive()));
        Router.Register("file.compareTakes", () => Tray.Present(TraySurface.TakeComparison()));
        Router.Register("file.healthCharts", () => Tray.Present(TraySurface.MetricsCharts()));
        Router.Register("setup.manageProfiles", () => Tray.Present(TraySurface.Profiles()));
        Router.Register("app.getReady", () => Tray.Present(TraySurface.GetReadyChecklist()));
        Router.Register("setup.getReady", () => Tray.Present(TraySurface.GetReadyChecklist()));
        Router.Register("help.onboarding.getReady", () => Tray.Present(TraySurface.GetReadyChecklist()));
        Router.Register("setup.suiteMesh", () => Tray.Present(TraySurface.SuiteMeshPairing()));
        Router.Register("help.learn", () => Tray.Present(TraySurface.LearnHub()));
        // Scripture quick-lookup launcher
        Router.Register("setup.quickScripture", () => Tray.Present(TraySurface.QuickScripture()));
        Router.Register("live.overlays.quickLowerThird", () => Tray.Present(TraySurface.QuickLowerThird()));
        Router.Register("suite.commandPalette", () => IsPaletteOpen = true);
        // The loop ID is formatted while registering. The lambda captures p, not the shared loop
        // counter, which would read 7 by the time it runs. FromDigit must yield a panel for every
        // digit 1..6, or the Value access throws here during construction.
        for (int i = 1; i <= 6; i++)
        {
            PanelType p = PanelTypes.FromDigit(i)!.Value;
            Router.Register($"panel.toggle.{i}", () => Tray.TogglePanel(p));
        }
        // Escape dismisses the tray only while no Command Bar is open over it.
        Router.Register("key.escape", () => Tray.Dismiss(), () => Tray.IsOpen && !IsPaletteOpen);
        // The route exists with a no-op action and can never run, so the item shows disabled.
        Router.Register("setup.showTooltips", () => { }, () => false);   // disabled
    }

    private void Panel(string id, PanelType p)
    {
        // The state check compares against a newly built surface, so it can only hold if
        // TraySurface compares by value.
        Router.Register(id, () => Tray.TogglePanel(p), isChecked: () => Tray.Current == TraySurface.Panel(p));
    }

    private void SetAppearance(ThemeAppearance a)
    {
        Studio.Settings.ThemeAppearance = a;
        Studio.SettingsChanged();
        // Invalidation lets the three appearance entries re-read which one is current.
        Router.Invalidate();
        // The event fires after the save, so handlers read the new appearance from settings.
        AppearanceChanged?.Invoke();   // platform applies the mode
    }

    /// <summary>Set color look (replaces all four accents); route click-equivalent of clicking a
    /// swatch, with save-once notification and an appearance refresh pulse.</summary>
    public void SetStyle(UIStyle style)
    {
        Studio.Settings.UiStyle = style;
        Studio.SettingsChanged();
        Router.Invalidate();
        AppearanceChanged?.Invoke();
    }

    public event System.Action? AppearanceChanged;

    /// <summary>Command Bar activation: every result kind acts (settings open and scroll-to-target;
    /// scenes/cameras/overlays open the live module on their subject atop the live assets; commands
    /// execute through the router, live-gated, spec Conventions).</summary>
    public void Activate(PaletteResult r)
    {
        // The palette closes before any dispatch. Unparseable targets and unhandled kinds still
        // close it.
        IsPaletteOpen = false;
        switch (r.Kind)
        {
            case PaletteResultKind.Setting:
                Tray.Present(TraySurface.Settings(r.Target));
                break;
            case PaletteResultKind.Scene:
                // A target that is not a GUID is dropped silently, and no event fires.
                if (System.Guid.TryParse(r.Target, out var scene)) PaletteSceneActivated?.Invoke(scene);
                break;
            case PaletteResultKind.Camera:
                if (System.Guid.TryParse(r.Target, out var camera)) PaletteCameraToggled?.Invoke(camera);
                break;
            case PaletteResultKind.Overlay:
                if (System.Guid.TryParse(r.Target, out var overlay)) PaletteOverlayToggled?.Invoke(overlay);
                break;
            case PaletteResultKind.Action:
                // The "palette." prefix must match the one in SearchPalette's isEnabled check.
                // Otherwise a result shown as enabled has no route to run.
                Router.Execute("palette." + r.Target);
                break;
        }
    }

    /// <summary>Platform owners observe palette commands to act on the live workspace.</summary>
    public event System.Action<System.Guid>? PaletteSceneActivated, PaletteCameraToggled, PaletteOverlayToggled;

    /// <summary>Ranked search over the live catalog (live in-process). Each palette
    /// action's disposition wires back: Enabled registers a real route, any lesser disposition
    /// excludes it (settings and scenes cover the remaining surface vocabulary).</summary>
    public System.Collections.Generic.IReadOnlyList<PaletteResult> SearchPalette(string query) =>
        CommandPaletteSearch.Search(
            query,
            Studio.Scenes.Select(s => new PaletteScene(s.Id, s.Name ?? "", s.IsAutoScene)),
            Studio.Cameras.Select(c => new PaletteCamera(c.Id, c.DisplayName, c.Name)),
            Studio.Overlays.Select(o => new PaletteOverlay(o.Id, o.Name ?? "")),
            actionVisible: a => Router.IsRegistered("palette." + a),
            settingsHits: q => PelvaLia.Core.ViewModels.SettingsViews.SettingsSearchIndex.Search(q, Level.Effective)
                .Entries.Select(e => (e.Target, e.PaneId)));

    /// <summary>
    /// The timer is the only resource released here.
    /// </summary>
    public void Dispose() => _transientTimer.Dispose();
}
