using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The overlay panel's own choices, and everything about it that is pure rather than a screen.
///
/// The panel decides very little: it reads the scene's overlays and publishes a command. What it does own is how
/// it chooses to be shown - a list or a grid, how large the previews are - because an operator remembers that
/// between visits.
/// </summary>
public static class OverlayPresentation
{
    /// <summary>UserDefaults key for the list/grid choice.</summary>
    public const string ViewModeKey = "overlaysPanelViewMode";

    /// <summary>UserDefaults key for the preview size.</summary>
    public const string PreviewSizeKey = "overlaysPanelPreviewSize";

    /// <summary>The preview width the panel opens on.</summary>
    public const double DefaultPreviewSize = 150;

    /// <summary>The narrowest the operator may make a preview.</summary>
    public const double MinPreviewSize = 96;

    /// <summary>The widest the operator may make a preview.</summary>
    public const double MaxPreviewSize = 340;

    /// <summary>The width of the icon fallback tile, in points.</summary>
    public const double IconTileWidth = 92;

    /// <summary>An overlay type's glyph. Every type has one, so no overlay is ever a blank tile.</summary>
    public static string Icon(OverlayType t) => t switch
    {
        OverlayType.Image => "\uEB9F",         // image         (NSImage "photo")
        OverlayType.Video => "\uE714",         // play circle   (play.rectangle.fill)
        OverlayType.LowerThird => "\uE8D2",    // name badge    (person.crop.square)
        OverlayType.Scripture => "\uE736",     // reading       (text.book.closed)
        OverlayType.NdiGraphics => "\uE7F4",   // broadcast     (dot.radiowaves.left.and.right)
        OverlayType.WindowCapture => "\uE737", // picture       (macwindow)
        OverlayType.AutoSwitcher => "\uE8B3",  // cycling       (repeat)
        OverlayType.RollingCredits => "\uE8A5",// scrolling     (list.and.film)
        OverlayType.LiveCaptions => "\uE8F2",  // dialog        (captions.bubble.fill)
        OverlayType.DynamicMedia => "\uE8B9",  // picture       (shared live media)
        OverlayType.Countdown => "\uE916",     // clock         (stopwatch)
        OverlayType.Slate => "\uE8B2",         // slide show   (recordingslate)
        OverlayType.NetworkLogo => "\uE774",   // bug          (globe)
        OverlayType.Ticker => "\uE8AB",        // crawl
        _ => "\uE81E",                          // filmstrip
    };

    /// <summary>An overlay type's name.</summary>
    public static string TypeName(OverlayType t) =>
        L10n.Get(OverlayTypeInfo.DisplayName(t));

    /// <summary>What an overlay type draws, told the way the operator would: a sentence, not an enum.</summary>
    public static string Description(OverlayType t) => t switch
    {
        OverlayType.Image => L10n.Get("Display an image file as an overlay"),
        OverlayType.Video => L10n.Get("Display a video file as an overlay"),
        OverlayType.LowerThird => L10n.Get("Name and title bar for identifying speakers"),
        OverlayType.Scripture => L10n.Get("Display Bible verses with reference"),
        OverlayType.NdiGraphics => L10n.Get("Use an NDI source as a graphics overlay"),
        OverlayType.WindowCapture => L10n.Get("Show a live window: crop, filter and place it anywhere"),
        OverlayType.AutoSwitcher => L10n.Get("Auto-switching camera view with its own pool"),
        OverlayType.RollingCredits => L10n.Get("Scrolling credits with optional video panels and music"),
        OverlayType.LiveCaptions => L10n.Get("Real-time on-screen speech transcription"),
        OverlayType.DynamicMedia => L10n.Get("Shared live media surface for WordOnTop, Scripture, text, images, and video"),
        OverlayType.Countdown => L10n.Get("A clock, a timer that counts up, or a countdown to a length, a time or the broadcast"),
        OverlayType.Slate => L10n.Get("Film slate: production, scene, take and roll, with a clap that marks the sync point"),
        OverlayType.NetworkLogo => L10n.Get("Your network's logo or animated bug, on top of everything — even the scorebug"),
        _ => L10n.Get("A news-style crawl along the bottom or top: your own lines, plus live scores and sponsors"),
    };

    /// <summary>Where an overlay comes on, told the way the first-run wizard presents the same choice.</summary>
    public static string TransitionName(OverlayTransitionKind t) =>
        L10n.Get(OverlayTransitionInfo.DisplayName(t));

    /// <summary>How a lower third puts its card up, told the way the style picker names it.</summary>
    public static string StyleName(LowerThirdStyle s) =>
        L10n.Get(LowerThirdStyleInfo.DisplayName(s));

    /// <summary>What a looping video does when it reaches its end.</summary>
    public static string LoopModeName(VideoLoopMode m) =>
        L10n.Get(VideoLoopModeInfo.DisplayName(m));

    /// <summary>
    /// The list's summary line: the whole point of it is how many of the overlays are on the programme now.
    /// </summary>
    public static string ListSummary(int count, int onProgram) =>
        onProgram <= 0
            ? L10n.Get("%lld overlays", count)
            : L10n.Get("%lld overlays · %lld on the program", count, onProgram);

    /// <summary>
    /// What is on the scene in place of the overlays alone: keys bind to placements, so the scene's own
    /// items can be on the programme while no overlay is. Each voice keeps its own wording, as everywhere else
    /// the scene is named.
    /// </summary>
    public static string OnSceneSummary(IReadOnlyList<string> names) => names.Count switch
    {
        0 => L10n.Get("Nothing on the scene"),
        1 => L10n.Get("%@ on the scene", names[0]),
        _ => L10n.Get("%lld items on the scene", names.Count),
    };

    /// <summary>The per-placement eye's tooltip: what the operator is about to do, not what the state is.</summary>
    public static string EyeHelp(string name, bool inScene, bool visible) => inScene
        ? L10n.Get(visible ? "Hide %@" : "Show %@ on the program", name)
        : L10n.Get("%@ is not in the active scene", name);

    /// <summary>The On-scene group's empty state, told the way the studio and the scene places name a scene.</summary>
    public static string OnSceneEmptyText(bool hasActiveScene) => L10n.Get(
        hasActiveScene ? "Nothing is showing in the active scene." : "No scene is on the program.");

    /// <summary>
    /// What a new overlay of this type is called until its source is chosen: the type's own name, numbered
    /// from the second overlay of that type - easier to tell apart than a hash. The count is the overlays of
    /// that same type, and counting only that type keeps "Lower Third 2" even when three videos sit between two
    /// lower thirds.
    /// </summary>
    public static string SuggestedName(OverlayType type, IReadOnlyCollection<Overlay> overlays)
    {
        // Dynamic Media always gets this one fixed name and is never numbered, however many
        // already exist.
        if (type == OverlayType.DynamicMedia)
        {
            return L10n.Get("PelvaLia Dynamic Media");
        }

        // Only overlays of the same type are counted. With two lower thirds and three videos, the
        // next lower third is "Lower Third 3".
        int existing = overlays.Count(o => o.Type == type);
        // The second AutoSwitcher is "AutoSwitcher 2", never "AutoSwitcher 1", because existing is
        // already 1. Both branches use the fixed word rather than TypeName.
        if (type == OverlayType.AutoSwitcher)
        {
            // The first AutoSwitcher shows the type's plain name, unnumbered.
            return existing == 0 ? L10n.Get("AutoSwitcher") : $"{L10n.Get("AutoSwitcher")} {existing + 1}";
        }

        // Every other type is numbered even when it is the first: with none of that type yet,
        // existing is 0 and the suffix is 1.
        return $"{TypeName(type)} {existing + 1}";
    }

    /// <summary>Names read as a list: "A", "A and B", "A, B and C".</summary>
    public static string JoinNames(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        2 => L10n.Get("%@ and %@", names[0], names[1]),
        _ => string.Join(", ", names.Take(names.Count - 1)) + ", " + L10n.Get("and %@", names[^1]),
    };

    /// <summary>The label a binding is shown under: the operator's words, or nothing until he types one.</summary>
    public static string ShortcutText(string key) => OverlayShortcutsText(key);
    /// <summary>
    /// A missing binding (Normalize giving null) becomes an empty string, so the label is blank
    /// rather than null.
    /// </summary>
    static string OverlayShortcutsText(string key) => OverlayShortcuts.Normalize(key) ?? "";
}

/// <summary>One slot a row of the panel shows: the overlay, how it reads, and whether it is on.</summary>
public sealed record OverlaySlot(Overlay Overlay, string Name, string Glyph, string ShortcutText, bool IsOn, bool InScene)
{
    /// <summary>
    /// A slot's Id is its overlay's Id, which Toggle takes to find the overlay again.
    /// </summary>
    public Guid Id => Overlay.Id;

    /// <summary>Whether this build knows the overlay's type; a type saved by a newer build is drawn as a skeleton.</summary>
    public bool Recognized => Enum.IsDefined(Overlay.Type);
}

/// <summary>
/// The panel's rack of overlay slots: each overlay's state is the active scene's reading, and a slot's switch
/// flips it through the studio's command.
/// </summary>
public sealed class OverlaySlotsViewModel
{
    readonly Studio _studio;

    /// <summary>
    /// The rack is two columns: an icon chooser reads best in squares, and two columns is what fits the panel's
    /// width at every scale the operator picks.
    /// </summary>
    public const int Columns = 2;

    /// <summary>One slot's square size, in points.</summary>
    public const double SlotSize = 58;

    /// <summary>Either side of one slot in the grid.</summary>
    public const double SlotSpacing = 8;

    public OverlaySlotsViewModel(Studio studio)
    {
        _studio = studio;
    }

    /// <summary>
    /// How many overlays the rack shows at once. Eight slots fill the default height; a taller window shows more
    /// because there is room for them.
    /// </summary>
    public static int VisibleCount(double windowHeight, bool condensed = false) =>
        // A condensed column keeps only a few slots, so the whole column fits without scrolling.
        condensed ? 4 : windowHeight switch
        {
            >= 980 => 16,
            >= 860 => 12,
            _ => 8,
        };

    /// <summary>The slot at the front of the rack, however many rows the overlays fill.</summary>
    public IReadOnlyList<OverlaySlot> Slots(int count) => _studio.Overlays.Take(Math.Max(0, count)).Select(o =>
    {
        // On the programme anywhere in the scene, answered by the same function that decides whether the
        // composite is off the air: a placement the operator hid is not on the programme, and must not
        // glow as though it were.
        bool inScene = Studio.IsSceneWideOverlay(o) || _studio.ActivePlacements(o).Any();
        // IsOn needs both inScene and IsOverlayVisible, so an overlay with no active placement
        // never reads as on. InScene is passed separately so a row can tell "off" from "not in the
        // scene".
        return new OverlaySlot(
            o, o.Name, OverlayPresentation.Icon(o.Type),
            OverlayShortcuts.Normalize(o.KeyboardShortcut) ?? "",
            inScene && _studio.IsOverlayVisible(o), inScene);
    }).ToList();

    /// <summary>
    /// Returns an empty result (null, false) for an unknown id or an overlay not in the active
    /// scene. Otherwise it returns the studio's own result.
    /// </summary>
    public OverlayToggleResult Toggle(Guid id)
    {
        var overlay = _studio.OverlayById(id);
        // An id that no longer resolves gets the same empty result as an out-of-scene overlay,
        // rather than throwing.
        if (overlay is null) return new OverlayToggleResult(null, false);
        // Flips through the studio's command. An overlay with no placement in the active scene, and not
        // scene-wide, is left alone.
        if (!Studio.IsSceneWideOverlay(overlay)
            && !_studio.ActivePlacements(overlay).Any())
        {
            // This is the same test Slots uses for InScene, so a slot shown with InScene false can
            // never be flipped from here.
            return new OverlayToggleResult(null, false);
        }

        return _studio.ToggleOverlayInActiveScene(overlay);
    }
}

/// <summary>One overlay showing on the programme now, positioned the way it is drawn (OnProgramDismiss.Item).</summary>
public sealed record DismissItem(Guid PlacementId, Overlay Overlay, double X, double Y, string Help);

/// <summary>
/// The programme view's dismiss control, the run-of-show's insurance against a source failing over on
/// air. The control tears a placement off the air only - it never deletes. The operator turns it back
/// on from the Overlays panel or his shortcut, and the undo says so.
/// </summary>
public sealed class ProgramDismissViewModel
{
    readonly Studio _studio;

    public ProgramDismissViewModel(Studio studio)
    {
        _studio = studio;
    }

    /// <summary>Everything on the programme that a click may tear off the air right now, bottom of the stack first.</summary>
    public IReadOnlyList<DismissItem> Items()
    {
        var scene = _studio.ActiveScene;
        // With no active scene there is nothing on the programme, so there is nothing to dismiss.
        if (scene is null) return [];
        // The canvas size turns each frame's origin into a fraction of the canvas. For example, X
        // 960 on a 1920-wide canvas gives 0.5.
        var canvas = ProgrammeTargetInfo.CanvasSize(scene.CanvasTarget);
        // Only visible placements are listed, in ascending ZIndex, which puts the bottom of the
        // stack first. Several are dropped: AutoSwitchers, auto-scripture, scene-wide overlays,
        // and placements whose overlay no longer resolves. The pattern match already rejects a
        // null overlay, so the later ! only satisfies the nullable analysis.
        return scene.Overlays.Where(p => p.IsVisible).OrderBy(p => p.ZIndex)
            .Select(p => (Placement: p, Overlay: _studio.OverlayById(p.OverlayId)))
            .Where(x => x.Overlay is { Type: not OverlayType.AutoSwitcher, IsAutoScripture: false }
                        && !Studio.IsSceneWideOverlay(x.Overlay))
            .Select(x => new DismissItem(
                x.Placement.Id, x.Overlay!,
                x.Placement.Frame.X / canvas.Width, x.Placement.Frame.Y / canvas.Height,
                L10n.Get("Take %@ off the program now. Turn it back on from the Overlays panel or its shortcut.", x.Overlay!.Name)))
            .ToList();
    }

    /// <summary>Tear this placement off the air, through the studio's command so the undo steps.</summary>
    public void Dismiss(Guid placementId)
    {
        // The placement is looked up again in the scene active now. An id from an earlier Items
        // list that has since left the scene matches nothing.
        var placement = _studio.ActiveScene?.Overlays.FirstOrDefault(p => p.Id == placementId);
        var overlay = placement is null ? null : _studio.OverlayById(placement.OverlayId);
        // A placement or overlay that cannot be found is ignored without error.
        if (placement is null || overlay is null) return;
        // Only visibility changes; the placement and overlay both remain, which is what lets the
        // operator turn it back on.
        _studio.SetPlacementVisible(placement, overlay, visible: false);
    }
}
