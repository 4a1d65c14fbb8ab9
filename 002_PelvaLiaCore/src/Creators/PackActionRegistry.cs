/*
 * Defines every action a companion can ask an installed Pack to run, and resolves, labels, checks
 * and dispatches them. Build runs once in the constructor and produces the fixed, ordered list of
 * PackActionDef. Overlays, movements, sound pads, companions and unlocked modules are read live
 * through PackActionLookups whenever a picker, label or availability check needs them. An action
 * id travels as "key:param", where the key carries a group prefix such as "sports." and the
 * optional param picks the target; Split and Id convert between the two forms. Run and State look
 * up a handler under the prefixed key, so a Pack must Register its handler before Run can do
 * anything but report through its fail callback.
 */
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Models;
using static PelvaLia.Core.Localization.L10n;

namespace PelvaLia.Core.Creators;

/// <summary>
/// Everything a companion can ASK an installed Pack to do: the buttons a creator can put on a sheet.
///
/// The actions fall into three groups: Sports, Creators and Ministry. A creator taps a card, the
/// companion names the key, and the handler a Pack registered through Register does the work.
/// An action is offered only when one of the modules it requires is unlocked.
/// </summary>
public sealed class PackActionRegistry : IPackActionCatalog
{
    /// <summary>How far each press of the prompter speed buttons moves the rate.</summary>
    public const double PrompterRateStep = 10;

    // ---------------------------------------------------------------- Groups ---

    static readonly string[] SportsAny = { "sportsReplay", "sportsScoreboard" };
    /// <summary>
    /// Joins the ids from CompanionModuleIds.Creators with four more ids. The message, countdown
    /// and timer actions use this array, so they appear as soon as any one of these modules is
    /// unlocked.
    /// </summary>
    static readonly string[] CreatorsAny = [.. CompanionModuleIds.Creators, "cinematicMotion",
                                            "takeReview", "isoRecording",
                                            "creatorEffects"];

    // ------------------------------------------------------------- Colours ---
    // Hex, because the phone renders them.
    const string Teal = "#1F7A8C", Green = "#2E7D32", Red = "#C0392B", Amber = "#B26A00", Gray = "#6E6E73";
    /// <summary>
    /// CreatorTeal ("#00838F") is a separate shade from Teal ("#1F7A8C"), which the sports replay
    /// cards use.
    /// </summary>
    const string Blue = "#2563A8", Orange = "#D35400", Pink = "#C2185B", Violet = "#6A4CC2", CreatorTeal = "#00838F";

    /// <summary>The purple and blue the Ministry cards use, as hex.</summary>
    const string MinistryPurple = "#7D4FD1";
    /// <summary>
    /// The Ministry helper in Build does not pick a colour by default, so each Ministry card passes
    /// one of these two values itself.
    /// </summary>
    const string MinistryBlue = "#3A6EA5";

    // -------------------------------------------------------------- Wiring ---

    readonly PackActionLookups _lookups;
    /// <summary>
    /// Keys here are the full prefixed keys such as "sports.replay", never ids with a param. Lookup
    /// uses the default ordinal comparer, so a key that differs only in case is a different key and
    /// finds no handler.
    /// </summary>
    readonly Dictionary<string, PackActionHandler> _handlers = new();

    /// <summary>Every action, in the order the sheet shows them. Built once; the lists never change at runtime.</summary>
    public IReadOnlyList<PackActionDef> All { get; }

    /// <summary>
    /// The lookups are only stored here. They are queried later, when a picker, label or
    /// availability check runs.
    /// </summary>
    public PackActionRegistry(PackActionLookups lookups)
    {
        // This is assigned before Build so that the gamePreview picker closure finds the lookups
        // whenever it is called later.
        _lookups = lookups;
        // Titles and details pass through Get once, at this moment, so they keep the language
        // active during construction. Choice lists built by closures are localized again on every
        // call.
        All = Build();
    }

    /// <summary>
    /// The result is lazy and keeps the sheet order of All, so a caller that enumerates it twice
    /// filters twice.
    /// </summary>
    public IEnumerable<PackActionDef> InGroup(PackActionGroup group) => All.Where(d => d.Group == group);

    /// <summary>The title the sheet shows for a group: "Sports", "Creators" or "Ministry".</summary>
    public static string GroupTitle(PackActionGroup g) => g switch
    {
        PackActionGroup.Sports    => Get("Sports"),
        PackActionGroup.Creators  => Get("Creators"),
        _                         => Get("Ministry")
    };

    /// <summary>
    /// Hooks up a Pack's handler for a key. A later registration for the same key replaces the earlier one.
    /// </summary>
    public void Register(string key, PackActionHandler handler) => _handlers[key] = handler;

    /// <summary>Register a handler from its parts.</summary>
    public void Register(string key, Action<string, Action<string>> run, Func<string, bool>? isOn = null)
        => _handlers[key] = new PackActionHandler(run, isOn);

    // ------------------------------------------------- The optional parameter ---

    /// <summary>"variant:RED" -> (variant, "RED"). "scriptureAutoDetect" -> (key, null). A param that is empty counts as none.</summary>
    public static (string Key, string? Param) Split(string id)
    {
        // Only the first colon splits the id, so any later colons stay in the param: "a:b:c"
        // becomes ("a", "b:c").
        int i = id.IndexOf(':');
        // An id without a colon is taken whole as the key, and its param is null.
        if (i < 0) return (id, null);
        string p = id[(i + 1)..];
        // A trailing colon, as in "variant:", gives ("variant", null), the same result as the bare
        // key "variant".
        return (id[..i], p.Length == 0 ? null : p);
    }

    /// <summary>
    /// Builds "key:param"; a null param yields the bare key, which is what a reply wants when the
    /// action has no picker.
    /// </summary>
    public static string Id(string key, string? param) => param is null ? key : key + ":" + param;

    // --------------------------------------------------------- IPackActionCatalog ---

    public PackActionDef? DefinitionFor(string? id) => id is null ? null : All.FirstOrDefault(d => d.Key == Split(id).Key);

    /// <summary>
    /// Projects the matched definition into its key, symbol and colour. The param part of the id is
    /// dropped, so "sports.timeout:first" and "sports.timeout:second" give the same info.
    /// </summary>
    public PackActionInfo? Definition(string? id)
    {
        // Matching uses only the key part of the id, so a param that no longer resolves still
        // finds the definition.
        var d = DefinitionFor(id);
        return d is null ? null : new(d.Key, d.Symbol, d.ColorHex);
    }

    /// <summary>
    /// Because Any on an empty list is false, a definition with no required modules would never be
    /// available.
    /// </summary>
    public bool IsAvailable(string? id)
    {
        var d = DefinitionFor(id);
        // Any, not All: one unlocked module out of the required ones is enough.
        return d is not null && d.Requires.Any(_lookups.ModuleUnlocked);
    }

    /// <summary>
    /// The chip text a companion draws. Null when there is nothing to resolve - a malformed id, or an
    /// overlay that no longer exists.
    /// </summary>
    public string? Label(string? id)
    {
        // A null id and an id whose key matches no definition both stop here with null.
        if (id is null || DefinitionFor(id) is not { } d) return null;
        // This is null both when the id has no colon and when the text after it is empty.
        string? p = Split(id).Param;

        // Each kind of param builds its label differently. None gives the bare title. Text needs a
        // param and passes it through its formatter, so "sports.playerGraphic:7" gives "Player 7",
        // while the bare key gives null even though a default exists. Choices gives title plus the
        // chosen name, for example "sports.timeout:first" gives "Timeout · Home". Overlay gives
        // the title only while the overlay exists. Movement and SoundPad give the item's own name.
        // The last arm parses a GUID and adds the companion's name.
        return d.Param switch
        {
            PackActionParam.None => d.Title,
            PackActionParam.Text t => p is null ? null : t.Label(p),
            PackActionParam.Choices => Choices(d).FirstOrDefault(c => c.Value == p) is { } choice ? d.Title + " · " + choice.Name : null,
            PackActionParam.Overlay => OverlayFor(p) is not null ? d.Title : null,
            PackActionParam.Movement => _lookups.Movements().FirstOrDefault(m => m.Id == p).Name,
            PackActionParam.SoundPad => PadFor(p) is { } pad ? pad.Name : null,
            _ => Guid.TryParse(p, out Guid g) && _lookups.Companions().FirstOrDefault(c => c.Id == g).Name is { } name ? d.Title + " · " + name : null
        };
    }

    /// <summary>On or off for a card that is lit up; null for one that is not a toggle.</summary>
    public bool? State(string? id)
    {
        // Matching uses the key part, but the full id is kept so that its param can be passed to
        // IsOn.
        var d = DefinitionFor(id);
        // Actions that are not toggles have no on or off state, so they give null rather than
        // false.
        if (id is null || d is null || !d.IsToggle) return null;
        // A toggle with no registered handler, or a handler without IsOn, reads as off. IsOn
        // receives the param, so a countdown toggle can report its state for each overlay
        // separately.
        return _handlers.TryGetValue(d.Key, out var handler) && handler.IsOn is { } isOn && isOn(Split(id).Param);
    }

    // ----------------------------------------------------------- Catalog ---

    /// <summary>The overlay a param names, or null when it no longer exists or has no name.</summary>
    public (Guid Id, string Name, OverlayType Type)? OverlayFor(string? param) =>
        Guid.TryParse(param, out Guid g) && _lookups.Overlays().FirstOrDefault(o => o.Id == g) is { Name: not null } overlay ? overlay : null;

    /// <summary>
    /// File names are matched without regard to case. If nothing matches, FirstOrDefault yields the
    /// default tuple, whose Name is null, so the result is null. A pad marked Added still resolves
    /// here, even though Choices leaves it out of the picker.
    /// </summary>
    public (string File, string? Name, bool Added)? PadFor(string? param) =>
        param is null ? null :
        _lookups.SoundPads().FirstOrDefault(p => string.Equals(p.File, param, StringComparison.OrdinalIgnoreCase)) is var pad && pad.Name is not null ? pad : null;

    /// <summary>
    /// Overlay and companion GUIDs are written in uppercase "D" format. Guid.TryParse in OverlayFor
    /// and Label ignores case, so these values map back to the same item. Sound pads already marked
    /// Added are left out of the picker.
    /// </summary>
    public IReadOnlyList<PackActionChoice> Choices(PackActionDef d) => d.Param switch
    {
        PackActionParam.Choices c => c.Get(),
        PackActionParam.Overlay o => _lookups.Overlays().Where(x => Matches(o.Filter, x.Type)).Select(x => new PackActionChoice(x.Id.ToString("D").ToUpperInvariant(), x.Name)).ToList(),
        PackActionParam.Movement => _lookups.Movements().Select(m => new PackActionChoice(m.Id, m.Name)).ToList(),
        PackActionParam.SoundPad => _lookups.SoundPads().Where(p => !p.Added).Select(p => new PackActionChoice(p.File, p.Name!)).ToList(),
        PackActionParam.Companion => _lookups.Companions().Select(c => new PackActionChoice(c.Id.ToString("D").ToUpperInvariant(), c.Name)).ToList(),
        _ => Array.Empty<PackActionChoice>()
    };

    /// <summary>A text param's own default, otherwise the picker's first row; null when the picker is empty.</summary>
    public string? DefaultParam(PackActionDef d) => d.Param switch
    {
        PackActionParam.Text t => t.Default,
        _ => Choices(d).FirstOrDefault()?.Value
    };

    /// <summary>Whether an overlay of the given type passes a picker's filter; Any passes every type.</summary>
    static bool Matches(PackOverlayFilter filter, OverlayType type) => filter switch
    {
        PackOverlayFilter.LowerThird => type == OverlayType.LowerThird,
        PackOverlayFilter.Countdown => type == OverlayType.Countdown,
        _ => true
    };

    // --------------------------------------------------------------- Run ---

    /// <summary>False for an id that does not resolve, is not unlocked, or has no label. An id with no
    /// registered handler reports through <paramref name="fail"/> and still returns true.</summary>
    public bool Run(string? id, Action<string> fail)
    {
        // This resolves by key first; the checks below then confirm that the full id, including
        // its param, is usable.
        var d = DefinitionFor(id);
        // The Label check rejects an id whose param no longer resolves, before any handler runs.
        // Examples are a deleted overlay, an unknown choice, or a Text action sent without a
        // param.
        if (id is null || d is null || !IsAvailable(id) || Label(id) is null) return false;

        // The id itself was valid, so this returns true. The missing handler is reported only
        // through fail, with a localized message.
        if (!_handlers.TryGetValue(d.Key, out var handler)) { fail(Get("That action is not available here.")); return true; }

        // The handler gets only the param. The key has already chosen which handler runs.
        handler.Run(Split(id).Param, fail);
        // True means the request was passed on. The handler may still report a failure through
        // fail.
        return true;
    }

    /// <summary>id -> "true"|"false" for every toggle among the ids.</summary>
    public Dictionary<string, string> States(IEnumerable<string?> ids)
    {
        // The dictionary is keyed by the exact id strings given, params included, so the same
        // toggle can appear once for each target.
        var states = new Dictionary<string, string>();
        // Distinct removes repeated ids before State is asked. A null id and any action that is
        // not a toggle give a null State and are left out.
        foreach (string id in ids.Distinct())
            if (State(id) is bool on) states[id] = on ? "true" : "false";
        // Values are the lowercase strings "true" and "false", not booleans.
        return states;
    }

    // ---------------------------------------------------------------- Build ---

    /// <summary>The two-button choice every sports action that names a side uses.</summary>
    static IReadOnlyList<PackActionChoice> Sides() => [new("first", Get("Home")), new("second", Get("Away"))];

    /// <summary>
    /// The local helpers below prefix each key with its group and localize the title and detail
    /// once, as each definition is created.
    /// </summary>
    IReadOnlyList<PackActionDef> Build()
    {
        // One None instance is shared as the default param by every action that has no picker.
        var none = new PackActionParam.None();

        // A null param falls back to the shared None, so callers can leave the param out for
        // actions without a picker.
        PackActionDef Def(string key, PackActionGroup g, string title, string detail, string symbol, string color, IReadOnlyList<string> requires,
                          PackActionParam? param = null, bool toggle = false)
            => new(key, g, Get(title), Get(detail), symbol, color, requires, param ?? none, toggle);

        // The "sports." prefix keeps the key distinct from actions that share the short name, such
        // as "creators.commercialBreak".
        PackActionDef Sports(string key, string title, string detail, string symbol, string color, string[] requires, PackActionParam? param = null, bool toggle = false)
            => Def("sports." + key, PackActionGroup.Sports, title, detail, symbol, color, requires, param, toggle);

        // The "creators." prefix also separates countdown, timerStartStop and timerReset from
        // their Ministry versions with the same short key.
        PackActionDef Creators(string key, string title, string detail, string symbol, string color, string[] requires, PackActionParam? param = null, bool toggle = false)
            => Def("creators." + key, PackActionGroup.Creators, title, detail, symbol, color, requires, param, toggle);

        // A null requires list becomes ["ministry"]. Lyrics is the only Ministry action that names
        // its own module ("snapPresenter").
        PackActionDef Ministry(string key, string title, string detail, string symbol, string color, string[]? requires = null, PackActionParam? param = null, bool toggle = false)
            => Def("ministry." + key, PackActionGroup.Ministry, title, detail, symbol, color, requires ?? ["ministry"], param, toggle);

        // These three picker params are shared by several actions. The filter decides which
        // overlay types each picker lists: Any lists all of them.
        var anyOverlay = new PackActionParam.Overlay(PackOverlayFilter.Any);
        // Used by the Creators and Ministry countdown and timer actions, so their pickers list
        // only Countdown overlays.
        var countdown = new PackActionParam.Overlay(PackOverlayFilter.Countdown);
        // Used by speakerName and prayerRequest, so their pickers list only LowerThird overlays.
        var lowerThird = new PackActionParam.Overlay(PackOverlayFilter.LowerThird);

        // The order of this list is the order the sheet shows. DefaultParam takes the first row of
        // a picker, so the order inside each Choices list also decides its default. The
        // scoringPlay picker produces six rows, "first.1" through "second.3", named for example
        // "Home +2".
        return
        [
            // ----------------------------------------------------------- Sports ---
            Sports("replay",          "Instant Replay",     "Plays the latest saved replay", "arrow.counterclockwise", Teal, ["sportsReplay"]),
            Sports("slowReplay",      "Slow-Mo Replay",     "Plays the latest saved replay in slow motion", "tortoise.fill", Teal, ["sportsReplay"]),
            Sports("stopReplay",      "Stop Replay",        "Stops the replay and returns to live", "stop.fill", Gray, ["sportsReplay"]),
            Sports("markMoment",      "Mark Moment",        "Marks the end of a moment for replay", "bookmark.fill", Teal, ["sportsReplay"]),
            Sports("highlightReel",   "Highlight Reel",     "Plays every saved replay in a row", "film.fill", Teal, ["sportsReplay"]),

            Sports("homePlus1",       "Home +1",            "Adds one point to the home score", "plus.circle.fill", Green, ["sportsScoreboard"]),
            Sports("awayPlus1",       "Away +1",            "Adds one point to the away score", "plus.circle.fill", Green, ["sportsScoreboard"]),
            Sports("homeMinus1",      "Home −1",            "Takes one point off the home score", "minus.circle.fill", Red, ["sportsScoreboard"]),
            Sports("awayMinus1",      "Away −1",            "Takes one point off the away score", "minus.circle.fill", Red, ["sportsScoreboard"]),
            Sports("scorebug",        "Scorebug",           "Shows or hides the scorebug", "chart.bar.fill", Blue, ["sportsScoreboard"], toggle: true),
            Sports("clock",           "Game Clock",         "Starts or stops the game clock", "clock.fill", Blue, ["sportsScoreboard"], toggle: true),
            Sports("shotClockReset",  "Shot Clock",         "Resets the shot clock to full", "timer", Blue, ["sportsScoreboard"]),
            Sports("scoringPlay",     "Scoring Play",       "Credits points to a side and queues the replay", "star.fill", Green, ["sportsScoreboard"],
                   new PackActionParam.Choices(
                       () => Sides().SelectMany(s => Enumerable.Range(1, 3).Select(p => new PackActionChoice($"{s.Value}.{p}", $"{s.Name} +{p}"))).ToList())),

            Sports("halftime",        "Halftime Screen",    "Puts the halftime screen up, or takes it down", "pause.fill", Amber, ["sportsScoreboard"], toggle: true),
            Sports("commercialBreak", "Commercial Break",   "Starts a commercial break, or goes back to live", "play.rectangle.fill", Amber, ["commercialBreak"], toggle: true),
            Sports("timeout",         "Timeout",            "Puts a team's timeout card up, or takes it down", "hand.raised.fill", Amber, ["sportsScoreboard"],
                   new PackActionParam.Choices(Sides), toggle: true),
            Sports("playerGraphic",   "Player Graphic",     "Shows the player with this code, or takes the graphic down", "person.fill", Blue, ["sportsScoreboard"],
                   new PackActionParam.Text("1", kbp("Player code"), code => Get("Player %@", code)), toggle: true),
            Sports("gameCard",        "Game Card",          "Shows the FINAL card, or goes back to the game", "flag.fill", Amber, ["sportsScoreboard"],
                   new PackActionParam.Choices(() => [new("final", kbp("Final")), new("resume", kbp("Resume Play"))])),
            Sports("gamePreview",     "Game Preview",       "Previews a game graphic before it goes to program", "eye.fill", Blue, ["sportsScoreboard"],
                   new PackActionParam.Choices(() =>
                   {
                       // This list is rebuilt on every call, so it reflects what is unlocked at
                       // the moment the picker opens.
                       var list = new List<PackActionChoice>
                       {
                           new("show.timeoutFirst", kbp("Home Timeout")),
                           new("show.timeoutSecond", kbp("Away Timeout")),
                           new("show.halftime", kbp("Halftime")),
                           new("show.final", kbp("Final")),
                       };
                       // The break screen row is offered only while the commercialBreak module is
                       // unlocked. Otherwise the list has six rows instead of seven.
                       if (_lookups.ModuleUnlocked("commercialBreak"))
                           list.Add(new("show.break", kbp("Break Screen")));
                       // Take and cancel always come after the show rows. The first row, and so
                       // the default, stays "show.timeoutFirst".
                       list.Add(new("take", kbp("Take Preview")));
                       list.Add(new("cancel", kbp("Cancel Preview")));
                       // Each call returns a new list, so a caller that changes it does not affect
                       // the next call.
                       return list;
                   })),

            Sports("holdFrame",       "Hold Frame",         "Freezes the picture as a photo finish or a spotlight", "snowflake", Teal, ["sportsReplay"],
                   new PackActionParam.Choices(() => [new("photoFinish", kbp("Photo Finish")), new("spotlight", kbp("Spotlight"))]), toggle: true),

            Sports("multiStrip",      "Multi-View",         "Shows or hides the Multi-View grid", "rectangle.grid.2x2.fill", Teal, SportsAny, toggle: true),
            Sports("officialReview",  "Official Review",    "Starts an official's play review, or calls it off", "checkmark.circle.fill", Red, SportsAny, toggle: true),
            Sports("talkback",        "Talkback",           "Opens or closes the talkback microphone", "mic.fill", Green, SportsAny, toggle: true),
            Sports("soundPad",        "Sound Pad",          "Plays a sound pad, or stops it", "speaker.wave.2.fill", Green, ["sportsScoreboard"],
                   new PackActionParam.SoundPad(), toggle: true),
            Sports("ticker",          "Ticker",             "Shows or hides the ticker", "textformat", Blue, SportsAny, toggle: true),

            // --------------------------------------------------------- Creators ---
            Creators("punchIn",       "Punch In",           "Punches in on the live camera's face; press again to come back", "plus.magnifyingglass", Orange, ["creatorEffects"]),
            Creators("crashZoom",     "Crash Zoom",         "A fast zoom in on the live camera", "arrow.up.left.and.arrow.down.right", Orange, ["creatorEffects"]),
            Creators("dollyZoom",     "Dolly Zoom",         "A dolly zoom on the live camera", "viewfinder", Violet, ["cinematicMotion"]),
            Creators("freezeFrame",   "Freeze Frame",       "Freezes the picture with a card, or lets go", "snowflake", Violet, ["cinematicMotion"], toggle: true),
            Creators("heroShot",      "Hero Shot",          "A hero shot on the live camera", "star.fill", Violet, ["cinematicMotion"]),
            Creators("lightLeak",     "Light Leak",         "A light leak over the live camera", "sparkles", Violet, ["cinematicMotion"]),
            Creators("slate",         "Slate",              "Turns the clapper slate on or off", "film.fill", Violet, ["cinematicMotion"], toggle: true),
            Creators("speedRamp",     "Speed Ramp",         "A speed ramp on the live camera", "speedometer", Violet, ["cinematicMotion"]),

            Creators("impactFlash",      "Impact Flash",      "A white flash on program", "bolt.fill", Pink, ["creatorEffects"]),
            Creators("impactShake",      "Impact Shake",      "Shakes the program picture", "waveform", Pink, ["creatorEffects"]),
            Creators("impactFreeze",     "Impact Freeze",     "Freezes the program picture; press again to let go", "snowflake", Pink, ["creatorEffects"], toggle: true),
            Creators("backgroundReplace","Background Replace","Replaces or restores the live camera's background", "photo.fill", CreatorTeal, ["creatorEffects"], toggle: true),
            Creators("portraitBlur",     "Portrait Blur",     "Blurs the live camera's background", "camera.filters", CreatorTeal, ["creatorEffects"], toggle: true),
            Creators("colorPop",         "Color Pop",         "Keeps the person in color and the room gray", "paintpalette.fill", CreatorTeal, ["creatorEffects"], toggle: true),
            Creators("textBehind",       "Text Behind Subject","Shows or hides the title behind the person", "textformat.size", CreatorTeal, ["creatorEffects"], toggle: true),

            Creators("commercialBreak", "Commercial Break",  "Starts a commercial break, or goes back to live", "play.rectangle.fill", Amber, ["commercialBreak"], toggle: true),

            Creators("teleprompter",  "Teleprompter",       "Plays or pauses the teleprompter", "text.alignleft", Orange, ["teleprompter"], toggle: true),
            Creators("prompterFaster","Prompter Faster",    "Speeds the teleprompter up", "plus.circle.fill", Orange, ["teleprompter"]),
            Creators("prompterSlower","Prompter Slower",    "Slows the teleprompter down", "minus.circle.fill", Orange, ["teleprompter"]),

            Creators("markTake",      "Mark Take",          "Starts a take, or ends the one rolling", "flag.fill", Pink, ["takeReview"], toggle: true),
            Creators("isoRecord",     "ISO Record",         "Turns recording each camera separately on or off", "externaldrive.fill", Pink, ["isoRecording"], toggle: true),

            Creators("message",       "On-Screen Message",  "Shows a short message on the Mac screen", "captions.bubble.fill", Orange, CreatorsAny,
                     new PackActionParam.Text(kbp("One moment please"), kbp("Message"), s => s)),
            Creators("countdown",     "Clock & Timer",        "Shows a Clock & Timer overlay, which starts its timer, or hides it", "timer", Orange, CreatorsAny, countdown, toggle: true),
            Creators("timerStartStop","Timer Start/Stop",   "Starts or stops a Clock & Timer overlay's timer or countdown", "playpause.fill", Orange, CreatorsAny, countdown, toggle: true),
            Creators("timerReset",    "Timer Reset",        "Sets a Clock & Timer overlay's timer or countdown back to the start", "arrow.counterclockwise", Orange, CreatorsAny, countdown),
            Creators("movement",      "Run Movement",       "Runs a saved camera movement on the live camera", "video.fill", Violet, ["cinematicMotion"], new PackActionParam.Movement()),

            // ------------------------------------------------------- Ministry ---
            Ministry("scriptureAutoDetect", "Scripture Auto-Detect", "Turns spoken scripture detection on or off", "waveform", MinistryPurple, toggle: true),
            Ministry("lyrics",              "Lyrics",              "Shows or hides the SnapPresenter lyrics", "music.note", MinistryBlue, ["snapPresenter"], toggle: true),
            Ministry("countdown",           "Clock & Timer",         "Shows a Clock & Timer overlay, which starts its timer, or hides it", "timer", MinistryBlue, param: countdown, toggle: true),
            Ministry("timerStartStop",      "Timer Start/Stop",    "Starts or stops a Clock & Timer overlay's timer or countdown", "playpause.fill", MinistryBlue, param: countdown, toggle: true),
            Ministry("timerReset",          "Timer Reset",         "Sets a Clock & Timer overlay's timer or countdown back to the start", "arrow.counterclockwise", MinistryBlue, param: countdown),
            Ministry("speakerName",         "Speaker Name",        "Shows or hides a lower third with the speaker's name", "person.crop.rectangle", MinistryBlue, param: lowerThird, toggle: true),
            Ministry("giving",              "Giving",              "Shows or hides the giving overlay", "heart.fill", MinistryPurple, param: anyOverlay, toggle: true),
            Ministry("announcements",       "Announcements",       "Shows or hides the announcements overlay", "megaphone.fill", MinistryPurple, param: anyOverlay, toggle: true),
            Ministry("prayerRequest",       "Prayer Request",      "Shows or hides a lower third for a prayer request", "hand.raised.fill", MinistryPurple, param: lowerThird, toggle: true),
            Ministry("liveCaptions",        "Live Captions",       "Shows or hides the live captions", "captions.bubble.fill", MinistryBlue, toggle: true),
            Ministry("markClip",            "Mark Sermon Clip",    "Marks this moment of the recording as a clip", "bookmark.fill", MinistryBlue),
            Ministry("walkie",              "Walkie-Talkie",       "Opens or closes the walkie-talkie to a companion", "mic.fill", MinistryBlue,
                     param: new PackActionParam.Companion(), toggle: true),
        ];
    }

    /// <summary>Resolves a catalog string through the localizer.</summary>
    internal static string kbp(string s) => Get(s);
}
