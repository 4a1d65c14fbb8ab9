using PelvaLia.Core.Companion.Master;

namespace PelvaLia.Core.Companion.Modes;

/// <summary>
/// What a paired device can be told to become. Which of these are offered is
/// decided by the installed add-ons.
/// </summary>
public static class CompanionModes
{
    /// <summary>Stable on the wire. <b>Never change an existing value</b> — a
    /// device paired with an older build sends these, and a stored grant under
    /// one of these ids must still mean the same thing. Add new ids for new
    /// modes; do not rename the old ones.</summary>
    public static string WireId(this CompanionMode mode) => mode switch
    {
        CompanionMode.Camera => "camera",
        CompanionMode.MasterMode => "masterMode",
        CompanionMode.Teleprompter => "teleprompter",
        CompanionMode.Tally => "tally",
        CompanionMode.Review => "review",
        CompanionMode.Scorekeeper => "scorekeeper",
        CompanionMode.Replay => "replay",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// The inverse of WireId. The match is exact and case-sensitive. An unknown id gives null
    /// rather than throwing, so an id from a newer build is simply ignored.
    /// </summary>
    public static CompanionMode? FromWireId(string id) => id switch
    {
        "camera" => CompanionMode.Camera,
        "masterMode" => CompanionMode.MasterMode,
        "teleprompter" => CompanionMode.Teleprompter,
        "tally" => CompanionMode.Tally,
        "review" => CompanionMode.Review,
        "scorekeeper" => CompanionMode.Scorekeeper,
        "replay" => CompanionMode.Replay,
        _ => null
    };

    /// <summary>What the device's screen is called. User-facing, so the
    /// spelling here is the spelling everywhere.</summary>
    public static string DisplayName(this CompanionMode mode) => mode switch
    {
        CompanionMode.Camera => "Camera",
        CompanionMode.MasterMode => "Master Mode",
        CompanionMode.Teleprompter => "Teleprompter",
        CompanionMode.Tally => "Tally Monitor",
        CompanionMode.Review => "Review Station",
        CompanionMode.Scorekeeper => "Scorekeeper",
        CompanionMode.Replay => "Replay",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>SF Symbol name. UI-neutral — a string, so Core stays free of any
    /// UI framework while both clients still agree on the symbol.</summary>
    public static string Symbol(this CompanionMode mode) => mode switch
    {
        CompanionMode.Camera => "video.fill",
        CompanionMode.MasterMode => "crown.fill",
        CompanionMode.Teleprompter => "text.alignleft",
        CompanionMode.Tally => "dot.radiowaves.left.and.right",
        CompanionMode.Review => "flag.fill",
        CompanionMode.Scorekeeper => "number.square.fill",
        CompanionMode.Replay => "gobackward",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Like the other per-mode lookups, this throws for a value outside the enum instead of
    /// returning a fallback.
    /// </summary>
    public static string Detail(this CompanionMode mode) => mode switch
    {
        CompanionMode.Camera => "Sends its video feed to the studio",
        CompanionMode.MasterMode => "May take control of switching, recording and streaming",
        CompanionMode.Teleprompter => "Shows the prompter script full screen",
        CompanionMode.Tally => "Shows who is live and who is next",
        CompanionMode.Review => "Opens the Review Station when a play goes under review",
        CompanionMode.Scorekeeper => "Keeps the score and the clock",
        CompanionMode.Replay => "Fires replays and draws on frozen frames",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>Whether the studio has the add-on this mode belongs to.
    /// Camera, Master Mode and Tally are always offered; everything else
    /// depends on its module being unlocked.</summary>
    public static bool IsOffered(this CompanionMode mode, ICompanionModuleGate gate) => mode switch
    {
        CompanionMode.Camera or CompanionMode.MasterMode or CompanionMode.Tally => true,
        CompanionMode.Teleprompter => gate.IsUnlocked("teleprompter"),
        CompanionMode.Review or CompanionMode.Replay => gate.IsUnlocked("sportsReplay"),
        CompanionMode.Scorekeeper => gate.IsUnlocked("sportsScoreboard"),
        _ => false
    };

    /// <summary>The modes this studio can actually put a device into, in
    /// picker order, filtered by installed add-ons.</summary>
    public static IReadOnlyList<CompanionMode> Offered(ICompanionModuleGate gate)
        => All.Where(m => m.IsOffered(gate)).ToList();

    /// <summary>The Sports Replay role this mode stands for, or null when it
    /// has none.</summary>
    public static string? SportsRole(this CompanionMode mode) => mode switch
    {
        CompanionMode.Review => "review",
        CompanionMode.Scorekeeper => "scorekeeper",
        CompanionMode.Replay => "replay",
        _ => null
    };

    /// <summary>
    /// The inverse of SportsRole. Any other role gives null, which callers treat as "no mode".
    /// </summary>
    public static CompanionMode? FromSportsRole(string role) => role switch
    {
        "review" => CompanionMode.Review,
        "scorekeeper" => CompanionMode.Scorekeeper,
        "replay" => CompanionMode.Replay,
        _ => null
    };

    /// <summary>The canonical order — the one a device's mode picker uses, so
    /// the list looks the same on every device and after every restart.</summary>
    public static List<CompanionMode> Ordered(IEnumerable<CompanionMode> modes)
    {
        // The set drops duplicates and discards the caller's order. [Tally, Camera, Tally] becomes
        // [Camera, Tally].
        var set = modes.ToHashSet();
        // Walking All rather than the input is what fixes the order. A value that is not a
        // declared enum member never appears in the result.
        return All.Where(set.Contains).ToList();
    }

    /// <summary>A composed screen travels as comma-separated wire ids —
    /// `"masterMode,tally"`. Unknown ids are dropped; the result is in
    /// canonical order.</summary>
    public static List<CompanionMode> Parse(string? list)
    {
        // Null and empty both give an empty screen, not an error.
        if (string.IsNullOrEmpty(list)) return new();
        // Parts that are blank after trimming, or that are unknown, yield no mode. "tally,,bogus"
        // gives [Tally].
        var named = new List<CompanionMode>();
        foreach (var part in list.Split(','))
            if (FromWireId(part.Trim()) is { } mode) named.Add(mode);
        // Ordered also collapses repeats, so "tally,tally" gives a single Tally.
        return Ordered(named);
    }

    /// <summary>What a stored grant list decodes to. Every value is checked
    /// rather than trusted — an id this build does not know reads as
    /// nothing.</summary>
    public static List<CompanionMode> ParseStored(IEnumerable<string>? stored)
        => stored is null
            ? new()
            : Ordered(stored.Select(FromWireId).Where(m => m is not null)!.Select(m => m!.Value));

    /// <summary>A screen as the wire carries it. Ordered and deduplicated, so
    /// the same composition is the same string however a client assembled
    /// it.</summary>
    public static string Wire(IEnumerable<CompanionMode> modes)
        => string.Join(",", Ordered(modes).Select(m => m.WireId()));

    /// <summary>Every mode, in picker order.</summary>
    public static readonly IReadOnlyList<CompanionMode> All = Enum.GetValues<CompanionMode>();
}
