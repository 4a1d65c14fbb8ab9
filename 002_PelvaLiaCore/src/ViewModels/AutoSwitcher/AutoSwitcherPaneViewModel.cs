/*
 * Builds the AutoSwitcher panel state for the studio's active scene. Rebuild scans the scene's
 * overlays and wraps up to two AutoSwitcher overlays in deck view models. The pane also exposes
 * localized labels, empty-state flags and the Next Cam command around those decks. The live state,
 * control level, commands, health monitor, session and bpm sources are shared by every deck it
 * creates. Decks is a snapshot, so callers must call Rebuild again when the scene or its overlays
 * change, and call Poll repeatedly so each deck can refresh.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>
/// The panel-level view model: one or two <see cref="AutoSwitcherDeckViewModel"/>
/// rows plus the shared "Next Cam" skip button and the "AI Director" shortcut.
/// </summary>
public sealed class AutoSwitcherPaneViewModel
{
    readonly Studio _studio;
    readonly ICameraLiveState _live;
    readonly System.Func<ControlLevel> _level;
    readonly IAutoSwitcherCommands _commands;
    readonly CameraHealthMonitor? _health;
    readonly System.Func<bool>? _session;
    readonly System.Func<int?>? _bpm;

    public IReadOnlyList<AutoSwitcherDeckViewModel> Decks { get; private set; } = [];

    public AutoSwitcherPaneViewModel(
        Studio studio,
        ICameraLiveState? live = null,
        System.Func<ControlLevel>? level = null,
        IAutoSwitcherCommands? commands = null,
        CameraHealthMonitor? health = null,
        System.Func<bool>? controlSessionActive = null,
        System.Func<int?>? bpm = null)
    {
        _studio = studio;
        // Missing collaborators get defaults: a null live state, Full control level and commands
        // built over the studio. Health, session and bpm stay null and are passed to the decks as
        // they are.
        _live = live ?? NullCameraLiveState.Instance;
        _level = level ?? (() => ControlLevel.Full);
        _commands = commands ?? new StudioAutoSwitcherCommands(studio);
        _health = health;
        _session = controlSessionActive;
        _bpm = bpm;
        // Calling Rebuild here means Decks and IsEmpty are populated as soon as construction
        // finishes.
        Rebuild();
    }

    // --- Banner & section labels --------------------------------------
    public string Title => L10n.Get("AutoSwitcher");
    public string BannerEyebrow => L10n.Get("AutoSwitcher");
    public string BannerHeadline => L10n.Get("Every cut.");
    public string BannerAccent => L10n.Get("Right on cue.");
    public string NextCamLabel => L10n.Get("Next Cam");
    public string NextCamTooltip => L10n.Get("Skip to the next camera");
    public string AiDirectorLabel => L10n.Get("AI Director");
    public string AiDirectorTooltip => L10n.Get("Open the full AI Director panel (Ctrl+Shift+D)");

    /// <summary>
    /// "AI Director" opens the Director panel, so it is shown only at the
    /// Full control level.
    /// </summary>
    public bool ShowsAiDirectorButton => _level() >= ControlLevel.Full;

    // --------------- Empty state (no AutoSwitcher in this scene) ------
    public bool ShowsNextCam => Decks.Count > 0 && _studio.ProgramAutoSwitcher is not null;
    public string EmptyTitle => L10n.Get("No AutoSwitcher in this scene");
    public string EmptyText => L10n.Get("Add an AutoSwitcher overlay from the Overlays panel to control automatic camera switching.");
    /// <summary>
    /// This reflects only the last Rebuild, not the scene's current overlays.
    /// </summary>
    public bool IsEmpty => Decks.Count == 0;

    // --- Commands -----------------------------------------------------
    public void SkipToNext() => _commands.SkipToNext();

    public void Rebuild()
    {
        var decks = new List<AutoSwitcherDeckViewModel>();
        var scene = _studio.ActiveScene;
        if (scene is not null)
        {
            foreach (var so in scene.Overlays)
            {
                var overlay = _studio.OverlayById(so.OverlayId);
                // Overlays that are missing or of another type are skipped before the cap check,
                // so they never use up a deck slot.
                if (overlay is null || overlay.Type != OverlayType.AutoSwitcher) continue;
                // For example, three AutoSwitcher overlays yield two decks, and the third is
                // ignored.
                if (decks.Count >= 2) break; // at most two decks (program + second)
                // Only the first deck gets context and an empty id suffix. The second is told
                // apart by the suffix "2".
                decks.Add(new AutoSwitcherDeckViewModel(
                    _studio, overlay,
                    hasContext: decks.Count == 0,
                    idSuffix: decks.Count == 0 ? "" : "2",
                    _live, _level, _commands, _health, null, _session, _bpm));
            }
        }

        // The list is replaced as a whole, and Appear runs on each new deck only after it is
        // published.
        Decks = decks;
        foreach (var d in decks) d.Appear();
    }

    public void Poll()
    {
        // Polling follows whichever list the latest Rebuild published.
        foreach (var d in Decks) d.Poll();
    }
}
