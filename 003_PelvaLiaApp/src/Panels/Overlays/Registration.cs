/*
 * Registers the Overlays panel and three tray surfaces (create, quick lower third, overlay editor)
 * at assembly load. Setup that needs a ready shell is deferred through ShellSlots.WhenReady:
 * commands, optional persistent dynamic media, the slots view, a dismiss layer over the program
 * monitor HUD, and a confirmation prompt before hiding the AutoSwitcher. The editor surface
 * carries its target in its dot-separated Id: an overlay GUID in part 1 and a scene GUID in part
 * 2. EditorTitle and EditorFor both parse that Id. Factories in Editors take precedence over the
 * built-in editor choice.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Controls;
using PelvaLia.App.Shell;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Overlays;

/// Panel wiring: the Overlays panel, the overlay surfaces, the overlay slots,
/// and the dismiss layer over the program monitor.
internal static class Registration
{
    /// <summary>
    /// A factory registered for an overlay type replaces that type's built-in editor. Its usage and
    /// scene arguments are both null when the overlay is not placed in the identified scene.
    /// </summary>
    internal static readonly Dictionary<OverlayType, Func<ShellViewModel, Overlay, SceneOverlay?, StudioScene?, UIElement>> Editors = new();

    /// <summary>
    /// Set once the shell is ready. _dismiss stays null if no program monitor host exists at that
    /// moment.
    /// </summary>
    private static OverlaySlotsView? _slots;
    private static DismissLayer? _dismiss;

    /// <summary>
    /// ModuleInitializer makes the runtime call Init when the assembly loads, so these
    /// registrations exist without an explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.RegisterPanel(PanelType.Overlays, shell => new OverlaysPane(shell));
        TrayPanelRegistry.Register(TraySurfaceKind.CreateOverlay, shell => new CreateOverlayPane(shell),
            title: "Create New Overlay");
        TrayPanelRegistry.Register(TraySurfaceKind.QuickLowerThird, shell => new QuickLowerThirdPane(shell),
            title: "Quick Lower Third");
        TrayPanelRegistry.Register(TraySurfaceKind.OverlayEditor, EditorFor, title: "Edit Overlay", titleOf: EditorTitle);

        // The registrations above only store factories. Everything here needs a live shell
        // instance, so it waits until the shell is ready.
        ShellSlots.WhenReady(shell =>
        {
            OverlayCommands.Register(shell);
            // Persistent dynamic media is prepared only when the "snappresenter" module is
            // unlocked.
            if (shell.ModuleUnlocked("snappresenter"))
                DynamicMediaOverlays.EnsurePersistentReady(shell.Studio);
            _slots = new OverlaySlotsView(shell);
            ShellSlots.OverlaySlots.Content = _slots;
            if (ProgramMonitorHost.Current is { } monitor)
                _dismiss = new DismissLayer(shell, monitor.HudLayer);
            // The event handler cannot await, so the Task is discarded. The confirmed callback
            // runs later, only if the hide goes ahead.
            shell.Studio.AutoSwitcherHideRequested += (overlays, confirmed) => _ = ConfirmHideAutoSwitcher(overlays, confirmed);
        });
    }

    /// Names the overlay in the editor header without instantiating the pane.
    private static string? EditorTitle(ShellViewModel shell, TraySurface surface)
    {
        // Only two parts are needed here. A malformed Id or an unknown overlay returns null.
        var parts = surface.Id.Split('.');
        if (parts.Length >= 2 && Guid.TryParse(parts[1], out var overlayId)
            && shell.Studio.OverlayById(overlayId) is { } overlay)
            return L10n.Get("Edit %@", overlay.Name);
        return null;
    }

    private static UIElement EditorFor(ShellViewModel shell)
    {
        // With no current surface, the empty string splits into a single part and falls through to
        // the placeholder.
        var parts = (shell.Tray.Current?.Id ?? "").Split('.');
        // This needs three parts, for example "x.{overlayGuid}.{sceneGuid}", because the scene
        // part is read below.
        if (parts.Length < 3
            || !Guid.TryParse(parts[1], out var overlayId)
            || shell.Studio.OverlayById(overlayId) is not { } overlay)
            return new PlaceholderPane(L10n.Get("Overlay not found"));
        // An unparseable or unknown scene Id gives a null scene and usage. Clearing the scene when
        // it lacks this overlay keeps scene and usage consistent.
        var scene = Guid.TryParse(parts[2], out var sceneId) ? shell.Studio.SceneById(sceneId) : null;
        var usage = scene?.Overlays.FirstOrDefault(p => p.OverlayId == overlayId);
        if (usage is null) scene = null;
        if (Editors.TryGetValue(overlay.Type, out var make)) return make(shell, overlay, usage, scene);
        // The built-in fallbacks are used only when Editors has no entry. Scripture and captions
        // editors come from their own panels' registrations, credits get a dedicated pane, and
        // every other type gets the generic editor.
        return overlay.Type switch
        {
            OverlayType.Scripture => PelvaLia.App.Panels.Scripture.Registration.ScriptureEditor(shell, overlay, usage, scene),
            OverlayType.LiveCaptions => PelvaLia.App.Panels.Captions.Registration.CaptionsEditor(shell, overlay, usage, scene),
            OverlayType.RollingCredits => new CreditsEditorPane(shell, overlay, usage, scene),
            _ => new OverlayEditorPane(shell, overlay, usage, scene)
        };
    }

    /// The protected hide: name the exact containers, "Keep It On" default.
    private static async Task ConfirmHideAutoSwitcher(IReadOnlyList<Overlay> overlays, Action confirmed)
    {
        // ContentDialog requires a XamlRoot. The slots root is preferred, and the main window's
        // content root is the fallback.
        var root = ShellSlots.OverlaySlots.XamlRoot ?? App.Main?.Content?.XamlRoot;
        // With no root, no dialog can appear, so the hide proceeds without asking.
        if (root is null) { confirmed(); return; }
        var names = OverlayPresentation.JoinNames(overlays.Select(o => o.Name).ToList());
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L10n.Get("Hide the AutoSwitcher?"),
            Content = new TextBlock
            {
                Text = L10n.Get("AutoScene and the AutoSwitcher are the foundation of a smooth PelvaLia broadcast. Hiding %@ takes automatic camera switching off the program.", names),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420
            },
            PrimaryButtonText = L10n.Get("Keep It On"),
            CloseButtonText = L10n.Get("Hide Anyway"),
            DefaultButton = ContentDialogButton.Primary
        };
        // Primary is the default button, so Enter keeps the overlays on. Hide Anyway and any other
        // dismissal return a non-Primary result and carry out the hide.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) confirmed();
    }
}
