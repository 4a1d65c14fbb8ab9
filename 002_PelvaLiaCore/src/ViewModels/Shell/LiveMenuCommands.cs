using System.Collections.Generic;
using PelvaLia.Core.Audio;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Streaming;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// Registers the menu commands the dynamic regions call by ID - the app's command surface for the
/// sections whose content depends on live state. Each calls the same `Studio` verb the controls
/// use, so a menu command and a control never do different things.
/// </summary>
public static class LiveMenuCommands
{
    /// <summary>The interval choices, in display order, as their stored raw values ("Manual" is stored capitalised).</summary>
    public static readonly IReadOnlyList<string> Intervals = new List<string>
    { "3", "5", "7", "10", "15", "20", "30", "45", "60", "Manual" };

    public static void Register(ShellViewModel shell)
    {
        var studio = shell.Studio;
        var r = shell.Router;
        var b = shell.DynamicMenus;
        RegisterEffects(shell);
        RegisterAutoSwitcher(shell);
        // The palette's scene, camera and overlay rows act through the verbs the panels use.
        shell.PaletteSceneActivated += id => studio.ActivateScene(id);
        shell.PaletteCameraToggled += new StudioCameraCommands(studio).ToggleOverride;
        shell.PaletteOverlayToggled += id => { if (studio.OverlayById(id) is { } o) studio.ToggleOverlayInActiveScene(o); };

        // The Scenes menu: the project's scenes, the active one selected; the first nine are numbered.
        b.Register("live.scenes.list", () => studio.Scenes.Count > 0
            ? new DynamicMenuContent([.. studio.Scenes.Select((s, i) =>
                new DynamicMenuItem(i < 9 ? $"{i + 1}  {s.Name}" : s.Name,
                    () => studio.ActivateScene(s.Id), Checked: studio.ActiveSceneId == s.Id))])
            : new DynamicMenuContent([DynamicMenuItem.Header(L10n.Get("No scenes yet"))]));

        // The Cameras menu's sources - each device expands to its per-camera submenu (Camera
        // Settings… / Camera Actions… / Group). Network cameras list only the assigned ones;
        // the rest show under Unassigned & Missing.
        b.Register("live.cameras.network", () => CameraSection(shell, L10n.Get("Network Cameras"),
            CamerasOfType(studio, CameraSourceType.Ndi, true)));
        b.Register("live.cameras.phones", () => CameraSection(shell, L10n.Get("Phones"),
            PhoneCameras(studio)));
        b.Register("live.cameras.thisMac", () => CameraSection(shell, L10n.Get("This PC"),
            CamerasOfType(studio, CameraSourceType.Local, null)));
        // Unlike the network section above, this one lists unassigned cameras of every type as
        // well as undiscovered NDI ones.
        b.Register("live.cameras.unassigned", () => UnassignedSection(shell));

        // "Revoke Master Mode (name)" - only while a phone holds master mode.
        b.Register("live.cameras.revokeMaster", () =>
        {
            var manager = studio.Companion?.Master;
            // This returns null, so nothing is shown, when there is no companion link, no master
            // manager, or no phone holding master mode.
            if (manager?.MasterModeDeviceId is not { } holder) return null;
            // `studio.Companion` is non-null here because `manager` came from it. An unregistered
            // holder or a missing name falls back to "Phone".
            var name = studio.Companion.Manager.RegisteredCameras
                .FirstOrDefault(c => c.DeviceId == holder)?.AssignedName ?? L10n.Get("Phone");
            return new DynamicMenuContent([
                new DynamicMenuItem(L10n.Get("Revoke Master Mode (%@)", name), manager.Revoke)], HandlesKeys: true);
        });

        // The Audio header's Input Device button: empty below More and with no detected inputs.
        b.Register("live.audio.inputDevice", () =>
        {
            var engine = studio.AudioEngine;
            // All three checks must pass. Otherwise the Input Device button has no menu content.
            if (engine is null || engine.InputDevices.Count == 0 || shell.Level.Effective < ControlLevel.More) return null;
            return new DynamicMenuContent(DynamicMenuRegistry.Choices(
                engine.InputDevices, dev => dev.Name, dev => engine.SelectedName == dev.Name,
                dev => engine.SelectInputDevice(dev.Name, persist: true)));
        });

        // Outputs and view options.
        r.Register("live.outputs.stopAll", () => OutputsHub.External?.StopAll(),
            canExecute: null, isChecked: null);
        r.Register("live.outputs.ndi",
            execute: () => OutputsHub.SetNdi?.Invoke("toggle"),
            canExecute: () => OutputsHub.SetNdi is not null, isChecked: () => studio.IsNdiOutputEnabled);
        r.Register("live.outputs.virtualCamera",
            execute: () => OutputsHub.SetVirtualCamera?.Invoke(!studio.IsVirtualCameraEnabled),
            canExecute: () => OutputsHub.SetVirtualCamera is not null && OutputsHub.VirtualCameraInstalled?.Invoke() == true,
            isChecked: () => studio.IsVirtualCameraEnabled);
        // Program Preview on the companion phones.
        r.Register("live.outputs.companions", () =>
        {
            if (studio.Companion?.Manager is { } manager)
            {
                // The toggle applies only when a manager exists. Invalidate refreshes the check
                // mark, which reads the same flag.
                manager.IsProgramPreviewEnabled = !manager.IsProgramPreviewEnabled;
                r.Invalidate();
            }
        }, canExecute: () => studio.Companion is not null,
           isChecked: () => studio.Companion?.Manager.IsProgramPreviewEnabled == true);

        // Displays: add a floating output window, or send a chosen content to a screen.
        b.Register("live.outputs.displays", () => DisplaysMenu(studio));

        // NDI Output Size (Pro).
        b.Register("setup.ndiOutputSize", () =>
        {
            // This returns null below Pro, so the size picker has no rows.
            if (shell.Level.Effective < ControlLevel.Full) return null;
            return new DynamicMenuContent(DynamicMenuRegistry.Choices(
                OutputsViewModel.Resolutions, OutputsViewModel.ResolutionName,
                v => studio.Settings.NdiOutputResolution == v,
                v => { studio.Settings.NdiOutputResolution = v; studio.SettingsChanged(); }));
        });
        // Opens the Broadcast settings panel.
        r.Register("setup.broadcastSettings", () => shell.Tray.Present(TraySurface.Panel(PanelType.Broadcast)));

        // The Cameras menu's discovery actions, available while a source provider exists.
        r.Register("setup.refreshNdi", studio.RefreshNdiSources, () => studio.Sources is not null);
        // The Fix-It card's Retry now is the same refresh.
        r.Register("live.cameras.refresh", studio.RefreshNdiSources, () => studio.Sources is not null);
        // Like Refresh, reset is offered only while a source provider exists.
        r.Register("setup.resetCameraConnections", studio.ResetCameraConnections, () => studio.Sources is not null);

        // Sports-replay self-test: runs on test cameras of its own; refused while it is already
        // running or while a replay or held frame is on program.
        r.Register("setup.replaySelfTest", () =>
        {
            // A false result means the test was refused; the message tells which case applied.
            if (!studio.StartSportsReplaySelfTest())
                shell.ShowTransient(L10n.Get(
                    "The replay self-test cannot start while it is running, or while a replay or held frame is on program."), 3);
            else
                shell.ShowTransient(L10n.Get(
                    "Replay self-test running. It uses test cameras of its own; program is not touched."), 3);
        }, canExecute: () => shell.ModuleUnlocked("sportsReplay"));

        // Portrait Broadcast Mode: on/off.
        r.Register("view.workspace.portrait", () =>
        {
            // Flip, persist through `SettingsChanged`, then invalidate so the check mark follows
            // the stored value.
            studio.Settings.PortraitBroadcastMode = !studio.Settings.PortraitBroadcastMode;
            studio.SettingsChanged();
            r.Invalidate();
        }, canExecute: null, isChecked: () => studio.Settings.PortraitBroadcastMode);

        // The quality-chip metric picker (Pro).
        b.Register("view.display.qualityChip", () => shell.Level.Effective >= ControlLevel.Full
            ? new DynamicMenuContent(DynamicMenuRegistry.Choices(
                (QualityChipMetric[])Enum.GetValues(typeof(QualityChipMetric)), CameraPresentation.ChipDisplayName,
                m => studio.Settings.QualityChipMetric == m,
                m => { studio.Settings.QualityChipMetric = m; studio.SettingsChanged(); }))
            : null);
    }

    /// <summary>
    /// The effect commands - a punch-in on the program camera and the one-shot impacts (the
    /// toggle kinds check-marked from their state). Each gates on the `creatorEffects` unlock.
    /// </summary>
    private static void RegisterEffects(ShellViewModel shell)
    {
        var studio = shell.Studio;
        shell.Router.Register("live.effects.punchIn", () =>
        {
            // With nothing on program, a short notice is shown and no punch-in is triggered.
            if (studio.ProgramSourceId is not { } source)
            {
                shell.ShowTransient(L10n.Get("No camera is live."), 2);
                return;
            }
            studio.Effects.TriggerPunchIn(source, studio.FaceBottomLeft(source), Studio.EffectsNow);
        }, canExecute: () => shell.ModuleUnlocked("creatorEffects"), isChecked: null);

        // The menu IDs are "live.effects." plus these names, so a name here must match the ID the
        // menus call. "hit" maps to Shake, not a kind named Hit.
        var kinds = new[]
        {
            ("flash", ImpactKind.Flash), ("hit", ImpactKind.Shake), ("freeze", ImpactKind.Freeze),
            ("pulse", ImpactKind.ZoomPulse), ("strobe", ImpactKind.Strobe), ("dip", ImpactKind.DipToBlack),
            ("glitch", ImpactKind.Glitch), ("blackWhite", ImpactKind.Mono),
            ("spotlight", ImpactKind.Spotlight), ("spotlightBw", ImpactKind.SpotlightMono),
        };
        // Each foreach iteration gets its own `name` and `kind`, so every lambda fires the impact
        // it was registered for. Only toggle kinds get an `isChecked`; the rest show no check mark.
        foreach (var (name, kind) in kinds)
            shell.Router.Register("live.effects." + name,
                () => studio.Effects.Impact.Hit(kind, Studio.EffectsNow),
                canExecute: () => shell.ModuleUnlocked("creatorEffects"),
                isChecked: ImpactKindInfo.IsToggle(kind) ? () => studio.Effects.Impact.IsOn(kind) : null);
    }

    /// <summary>
    /// Where the menu writes the auto-switcher settings: the program switcher when one is on air,
    /// else any auto-switcher overlay in the catalogue.
    /// </summary>
    private static Overlay? MenuOverlay(Studio s)
        => s.ProgramAutoSwitcherOverlay() ?? s.Overlays.FirstOrDefault(o => o.Type == OverlayType.AutoSwitcher);

    /// <summary>
    /// Applies one edit to a fresh copy of the overlay's settings and pushes it through
    /// `PushOverlaySettings`.
    /// </summary>
    private static void EditAutoSwitcher(Studio s, Action<AutoSwitcherOverlaySettings> edit)
    {
        // With no auto-switcher overlay on program or in the catalogue, the edit is dropped
        // without notice.
        if (MenuOverlay(s) is not { } overlay) return;
        // The edit lands on a clone. Missing settings start from a new default object, so the
        // overlay only changes through `PushOverlaySettings`.
        var settings = AutoSwitcherSettingsOps.Clone(overlay.AutoSwitcherSettings ?? new());
        edit(settings);
        s.PushOverlaySettings(overlay, settings);
    }

    /// <summary>The interval rows' visible text: "Manual", else the number and "seconds".</summary>
    public static string IntervalTitle(string raw)
        => raw == "Manual" ? L10n.Get("Manual") : L10n.Get("%@ seconds", raw);

    /// <summary>
    /// The auto-switcher commands: Random Timing and Pause On Speech (toggles), the interval
    /// picker, and the Auto-Selection and No Good Camera pickers.
    /// </summary>
    private static void RegisterAutoSwitcher(ShellViewModel shell)
    {
        var s = shell.Studio;
        var r = shell.Router;
        var b = shell.DynamicMenus;
        r.Register("live.autoSwitcher.randomTiming",
            () => EditAutoSwitcher(s, x => x.IsRandomMode = !x.IsRandomMode),
            () => MenuOverlay(s) is not null, () => MenuOverlay(s)?.AutoSwitcherSettings?.IsRandomMode == true);
        // Pause On Speech reads as on unless the setting is explicitly false, so it shows checked
        // with no switcher or no stored settings. Random Timing (above) shows checked only when
        // the setting is true.
        r.Register("live.autoSwitcher.pauseOnSilence",
            () => EditAutoSwitcher(s, x => x.SpeechPauseEnabled = !x.SpeechPauseEnabled),
            () => MenuOverlay(s) is not null, () => MenuOverlay(s)?.AutoSwitcherSettings?.SpeechPauseEnabled != false);
        b.Register("live.autoSwitcher.interval", () => AutoSwitcherRows(s, shell,
            cur => DynamicMenuRegistry.Choices(
                Intervals, IntervalTitle,
                v => cur.IntervalRawValue == v,
                v => EditAutoSwitcher(s, x => x.IntervalRawValue = v))));
        b.Register("live.autoSwitcher.selectionMode", () => AutoSwitcherRows(s, shell,
            cur => DynamicMenuRegistry.Choices(
                Enum.GetValues<AutoSwitcherSelectionMode>(),
                m => AutoSwitcherSelectionModeInfo.DisplayName(m),
                m => AutoSwitcherSelectionModeInfo.Parse(cur.SelectionMode) == m,
                m => EditAutoSwitcher(s, x => x.SelectionMode = AutoSwitcherSelectionModeInfo.Raw(m)))));
        b.Register("live.autoSwitcher.noCameraAction", () => AutoSwitcherRows(s, shell,
            cur => DynamicMenuRegistry.Choices(
                Enum.GetValues<AutoSwitcherNoGoodCameraAction>(),
                a => AutoSwitcherNoGoodCameraActionInfo.DisplayName(a),
                a => AutoSwitcherNoGoodCameraActionInfo.Parse(cur.NoGoodCameraAction) == a,
                a => EditAutoSwitcher(s, x => x.NoGoodCameraAction = AutoSwitcherNoGoodCameraActionInfo.Raw(a)))));
    }

    /// <summary>Shared shape of the choice sub-menus: More+, a switcher on the canvas, rows from its settings.</summary>
    private static DynamicMenuContent? AutoSwitcherRows(
        Studio s, ShellViewModel shell, Func<AutoSwitcherOverlaySettings, IReadOnlyList<DynamicMenuItem>> rows)
    {
        // Returning null hides the submenu below More or when no auto-switcher overlay exists.
        if (shell.Level.Effective < ControlLevel.More || MenuOverlay(s) is not { } overlay) return null;
        // With no stored settings, the rows are judged against a default settings object, the same
        // one an edit would start from.
        return new DynamicMenuContent(rows(overlay.AutoSwitcherSettings ?? new()));
    }

    /// <summary>One Cameras-menu camera source: its id, title and optional detail.</summary>
    private sealed record CameraRow(Guid Id, string Title, string? Detail);

    /// <summary>A camera section - its header and its devices - or nothing when there are no rows.</summary>
    private static DynamicMenuContent? CameraSection(ShellViewModel shell, string header, IReadOnlyList<CameraRow> rows)
    {
        // Returning null rather than empty content keeps the separator and header from showing for
        // an empty section.
        if (rows.Count == 0) return null;
        List<DynamicMenuItem> items = [DynamicMenuItem.Separator, DynamicMenuItem.Header(header)];
        // The detail is shown only when it is non-empty and differs from the title. For example,
        // title "Desk" with detail "CAM-2" gives "Desk  (CAM-2)", while "Desk"/"Desk" gives just
        // "Desk".
        items.AddRange(rows.Select(row =>
            new DynamicMenuItem(row.Detail is { Length: > 0 } d && d != row.Title ? $"{row.Title}  ({d})" : row.Title,
                Children: CameraItems(shell, row.Id))));
        return new DynamicMenuContent(items, HandlesKeys: true);
    }

    /// <summary>
    /// The cameras of one source type. `assigned` keeps only the assigned (true) or the
    /// unassigned (false) ones; null keeps both.
    /// </summary>
    private static IReadOnlyList<CameraRow> CamerasOfType(Studio s, CameraSourceType type, bool? assigned)
    {
        List<CameraRow> rows = [];
        foreach (var e in s.Cameras)
            if (s.CameraTypeOf(e.Id) == type && (assigned is not { } a || a == (e.Group != CameraGroup.Unassigned)))
                rows.Add(new(e.Id, e.DisplayName, e.Name));
        return rows;
    }

    /// <summary>The Phones section's rows: the connected phones.</summary>
    private static IReadOnlyList<CameraRow> PhoneCameras(Studio s)
        => s.Companion?.Manager.RegisteredCameras.Where(c => c.IsConnected)
            .Select(c => new CameraRow(c.StableSourceId, c.AssignedName, c.DeviceName)).ToList() ?? [];

    /// <summary>
    /// The Unassigned & Missing Cameras section (Pro+): the cleanup command, then each stale
    /// camera with its reasons and its camera submenu.
    /// </summary>
    private static DynamicMenuContent? UnassignedSection(ShellViewModel shell)
    {
        if (shell.Level.Effective < ControlLevel.Full) return null;
        var s = shell.Studio;
        // Currently discovered NDI sources.
        var live = s.Sources?.NdiSources.Select(n => n.Id).ToHashSet() ?? [];
        // (the Unassigned group plus NDI cameras that are not discovered).
        var stale = s.Cameras.Where(c => c.Group == CameraGroup.Unassigned
            || (s.CameraTypeOf(c.Id) == CameraSourceType.Ndi && !live.Contains(c.Id))).ToList();
        if (stale.Count == 0) return null;
        List<DynamicMenuItem> items = [];
        // The cleanup row appears only if some other part registered the command. It runs through
        // the router by ID.
        if (shell.Router.IsRegistered("live.cameras.removeStale"))
            items.Add(new DynamicMenuItem(
                L10n.Get("Remove Unassigned & Missing Cameras…"),
                () => shell.Router.Execute("live.cameras.removeStale")));
        items.Add(DynamicMenuItem.Separator);
        foreach (var e in stale)
        {
            // `OfType<string>` drops the null entries, so the text is "Unassigned", "Offline" or
            // "Unassigned, Offline".
            var reasons = string.Join(", ", new[]
            {
                e.Group == CameraGroup.Unassigned ? L10n.Get("Unassigned") : null,
                s.CameraTypeOf(e.Id) == CameraSourceType.Ndi && !live.Contains(e.Id) ? L10n.Get("Offline") : null,
            }.OfType<string>());
            // `Name` is preferred when present; `DisplayName` covers a null name.
            items.Add(new DynamicMenuItem($"{e.Name ?? e.DisplayName} ({reasons})",
                Children: CameraItems(shell, e.Id)));
        }
        // The count goes into the title as a long to match the `%lld` placeholder.
        return new DynamicMenuContent(items,
            L10n.Get("Unassigned & Missing Cameras (%lld)", (long)stale.Count));
    }

    /// <summary>One camera's submenu: settings, actions, and its group.</summary>
    private static IReadOnlyList<DynamicMenuItem> CameraItems(ShellViewModel shell, Guid id)
    {
        var s = shell.Studio;
        // `entry` is null when the id is not in `s.Cameras`. The group rows are still built, but
        // none is marked selected.
        var entry = s.Cameras.FirstOrDefault(c => c.Id == id);
        List<DynamicMenuItem> items =
        [
            new(L10n.Get("Camera Settings…"), () => shell.Tray.Present(TraySurface.CameraSettings(id))),
            new(L10n.Get("Camera Actions…"), () => shell.Tray.Present(TraySurface.CameraActions(id))),
            DynamicMenuItem.Separator,
        ];
        // There is one row per `CameraGroup` value. Invalidate after assigning so the Cameras
        // sections rebuild with the camera in its new group.
        items.Add(new DynamicMenuItem(L10n.Get("Group"), Children: Enum.GetValues<CameraGroup>().Select(g =>
            new DynamicMenuItem(L10n.Get(g.Raw()), () => { s.AssignCamera(id, g); shell.Router.Invalidate(); },
                Checked: entry?.Group == g)).ToList()));
        return items;
    }

    /// <summary>The Displays menu - one submenu per attached screen - or null when external outputs are unavailable.</summary>
    private static DynamicMenuContent? DisplaysMenu(Studio s)
    {
        var ext = OutputsHub.External;
        if (ext is null) return null;
        List<DynamicMenuItem> items = [];
        var screens = ext.Screens();
        // With no screens, a header says so. The open-window and stop-all rows still follow.
        if (screens.Count == 0) items.Add(DynamicMenuItem.Header(OutputsViewModel.ExternalNone));
        foreach (var screen in screens)
        {
            // Read once per screen. It decides both the Stop row and the title suffix.
            var sending = ext.IsSending(screen.Id);
            List<DynamicMenuItem> kids =
            [
                new(L10n.Get("Program Output"), () => ext.SendToScreen(screen.Id, OutputContent.Program),
                    Checked: ext.ContentOn(screen.Id)?.Kind == OutputContentKind.Program),
                new(L10n.Get("Multiview"), () => ext.SendToScreen(screen.Id, OutputContent.Multiview),
                    Checked: ext.ContentOn(screen.Id)?.Kind == OutputContentKind.Multiview),
            ];
            // The camera row appears only when `Cameras()` has entries. Each entry's first item is
            // the id used for the check mark, the second its title.
            if (ext.Cameras() is { Count: > 0 } cams)
                kids.Add(new DynamicMenuItem(OutputsViewModel.CameraTo(screen.Name),
                    Children: cams.Select(c => new DynamicMenuItem(c.Item2,
                        () => ext.SendToScreen(screen.Id, OutputContent.Camera(c.Item1, c.Item2)),
                        Checked: ext.ContentOn(screen.Id)?.CameraId == c.Item1)).ToList()));
            // Stop is part of the screen's own submenu.
            if (sending)
            {
                kids.Add(DynamicMenuItem.Separator);
                kids.Add(new DynamicMenuItem(OutputsViewModel.StopLabel, () => ext.StopScreen(screen.Id)));
            }
            items.Add(new DynamicMenuItem(sending ? $"{screen.Name} {ext.SuffixFor(screen.Id)}" : screen.Name, Children: kids));
        }
        items.Add(DynamicMenuItem.Separator);
        items.Add(new DynamicMenuItem(OutputsViewModel.OpenInWindow, ext.OpenFloating));
        items.Add(new DynamicMenuItem(OutputsViewModel.StopAllExternal, ext.StopAll));
        return new DynamicMenuContent(items);
    }
}
