/*
 * Defines the fixed set of command-deck tile kinds as string constants and answers what the deck
 * needs to know about each one: its group, whether it acts on a target or is a computed widget,
 * its minimum grid span, preview support, the module gating it, and its title, caption, symbol
 * name and default color. Every method matches the kind string exactly and case-sensitively. Each
 * method also has a fallback for unrecognized kinds: no target, not a widget, a 1×1 span, no
 * module, the kind itself as title, "square" as symbol and "#2C2C2E" as color.
 */
namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// The fixed critical-shortcuts vocabulary.
/// </summary>
public static class CommandDeckKind
{
    /// <summary>
    /// Values are lower camel case strings. Because every lookup compares them exactly, "Camera" or
    /// "CAMERA" fall through to the fallback arms and do not match Camera.
    /// </summary>
    public const string ProgramPreview = "programPreview";
    public const string AutoswitcherStatus = "autoswitcherStatus";
    public const string Camera = "camera";
    public const string CutToMe = "cutToMe";
    public const string Scene = "scene";
    public const string Overlay = "overlay";
    public const string AutoswitchNext = "autoswitchNext";
    public const string AutoswitchPause = "autoswitchPause";
    public const string Record = "record";
    public const string Broadcast = "broadcast";
    public const string ScripturePick = "scripturePick";
    public const string ScriptureNext = "scriptureNext";
    public const string ScripturePrevious = "scripturePrevious";
    public const string ScriptureToggle = "scriptureToggle";
    public const string Zone = "zone";
    public const string GroupMix = "groupMix";
    public const string ZoneAwareness = "zoneAwareness";
    public const string GapAwareness = "gapAwareness";
    public const string MusicAwareness = "musicAwareness";
    public const string BibleSelector = "bibleSelector";
    public const string PackAction = "packAction";

    /// <summary>
    /// Holds all 21 constants in declaration order. IsKnown scans only this list, so a new kind
    /// constant must be added here too, or it reports as unknown even where the switch methods
    /// handle it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        ProgramPreview, AutoswitcherStatus, Camera, CutToMe, Scene, Overlay,
        AutoswitchNext, AutoswitchPause, Record, Broadcast,
        ScripturePick, ScriptureNext, ScripturePrevious, ScriptureToggle, Zone,
        GroupMix, ZoneAwareness, GapAwareness, MusicAwareness, BibleSelector, PackAction,
    ];

    /// <summary>The studio control kinds.</summary>
    public static readonly IReadOnlyList<string> StudioKinds =
    [
        ProgramPreview, AutoswitcherStatus, AutoswitchPause, AutoswitchNext, Record, Broadcast, CutToMe,
    ];

    /// <summary>
    /// Contains the four verse kinds that Module gates behind "ministry". BibleSelector shares that
    /// gate but is not listed here.
    /// </summary>
    public static readonly IReadOnlyList<string> ScriptureKinds =
    [
        ScripturePick, ScripturePrevious, ScriptureNext, ScriptureToggle,
    ];

    /// <summary>
    /// GroupMix appears here and is also a widget, which MinSpan sizes at 2×2 cells.
    /// </summary>
    public static readonly IReadOnlyList<string> AwarenessKinds =
    [
        GroupMix, ZoneAwareness, GapAwareness, MusicAwareness,
    ];

    /// <summary>
    /// A linear, case-sensitive search of All. "camera" is known, but "Camera", null or any string
    /// outside the list returns false.
    /// </summary>
    public static bool IsKnown(string kind) => All.Contains(kind);

    /// <summary>Action tiles that act on a target.</summary>
    public static bool NeedsTarget(string kind) =>
        kind is Camera or Scene or Overlay or Zone or PackAction;

    /// <summary>Computed tiles.</summary>
    public static bool IsWidget(string kind) =>
        kind is ProgramPreview or AutoswitcherStatus or GroupMix or BibleSelector;

    /// <summary>The residual widgets that need more than one grid cell.</summary>
    public static (int Columns, int Rows) MinSpan(string kind) =>
        kind switch
        {
            BibleSelector => (3, 2),
            GroupMix => (2, 2),
            _ => (1, 1),
        };

    /// <summary>Kinds that can show a preview.</summary>
    public static bool SupportsPreview(string kind) =>
        kind is ProgramPreview or Camera or Scene or Zone;

    /// <summary>Only program preview shows its preview by default.</summary>
    public static bool PreviewByDefault(string kind) => kind is ProgramPreview;

    /// <summary>
    /// The module a kind's capability is gated behind, if any. The scripture
    /// kinds and the Bible selector sit behind the ministry module.
    /// </summary>
    public static string? Module(string kind) => kind switch
    {
        ScripturePick or ScriptureNext or ScripturePrevious or ScriptureToggle or BibleSelector => "ministry",
        MusicAwareness => MusicAwareness,
        _ => null,
    };

    /// <summary>
    /// Broadcast, for example, shows "Go Live", and CutToMe shows "Cut to This", which Caption
    /// pairs with the lead-in "Hold to".
    /// </summary>
    public static string Title(string kind) => kind switch
    {
        ProgramPreview => "Program",
        AutoswitcherStatus => "AutoSwitcher",
        Camera => "Camera",
        CutToMe => "Cut to This",
        Scene => "Scene",
        Overlay => "Overlay",
        AutoswitchNext => "Next",
        AutoswitchPause => "Pause",
        Record => "Record",
        Broadcast => "Go Live",
        ScripturePick => "Pick Verse",
        ScriptureNext => "Next Verse",
        ScripturePrevious => "Previous Verse",
        ScriptureToggle => "Show/Hide Scripture",
        Zone => "Zone",
        GroupMix => "Group Mix",
        ZoneAwareness => "Zone Awareness",
        GapAwareness => "Gap Awareness",
        MusicAwareness => "Music Awareness",
        BibleSelector => "Bible Selector",
        PackAction => "Action",
        // Unknown kinds render verbatim.
        _ => kind,
    };

    /// <summary>The one title that reads better with a lead-in than as a bare noun.</summary>
    public static string? Caption(string kind) => kind is CutToMe ? "Hold to" : null;

    /// <summary>
    /// Kinds without their own arm, including unknown strings, get the generic "square" symbol.
    /// </summary>
    public static string Symbol(string kind) => kind switch
    {
        ProgramPreview => "play.rectangle.fill",
        AutoswitcherStatus => "arrow.triangle.2.circlepath",
        Camera => "video.fill",
        CutToMe => "hand.point.up.left.fill",
        Scene => "rectangle.on.rectangle",
        Overlay => "square.3.layers.3d",
        AutoswitchNext => "forward.end.fill",
        AutoswitchPause => "pause.fill",
        Record => "record.circle",
        Broadcast => "dot.radiowaves.left.and.right",
        ScripturePick => "book.fill",
        ScriptureNext => "forward.fill",
        ScripturePrevious => "backward.fill",
        ScriptureToggle => "eye.fill",
        Zone => "viewfinder",
        GroupMix => "chart.bar.fill",
        ZoneAwareness => "person.crop.rectangle",
        GapAwareness => "waveform",
        MusicAwareness => "music.note",
        BibleSelector => "books.vertical.fill",
        PackAction => "bolt.fill",
        _ => "square",
    };

    /// <summary>
    /// Colors are "#RRGGBB" strings. AutoswitcherStatus, GroupMix and BibleSelector share "#2C2C2E"
    /// with the fallback arm, so an unknown kind is colored like those tiles.
    /// </summary>
    public static string DefaultColorHex(string kind) => kind switch
    {
        ProgramPreview => "#1C1C1E",
        AutoswitcherStatus => "#2C2C2E",
        Camera => "#0A84FF",
        CutToMe => "#FF9F0A",
        Scene => "#5E5CE6",
        Overlay => "#30B0C7",
        AutoswitchNext => "#34C759",
        AutoswitchPause => "#8E8E93",
        Record => "#FF3B30",
        Broadcast => "#FF2D55",
        Zone => "#A2845E",
        GroupMix => "#2C2C2E",
        MusicAwareness or ZoneAwareness or GapAwareness => "#3A6EA5",
        BibleSelector => "#2C2C2E",
        PackAction => "#3A3A3C",
        ScriptureToggle or ScripturePick or ScriptureNext or ScripturePrevious => "#AF52DE",
        _ => "#2C2C2E",
    };
}
