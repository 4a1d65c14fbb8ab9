/*
 * Holds the whole application menu bar as a tree of MenuEntry values, built once by Build() when
 * the static Bar field is initialized. Short factory helpers (I, T, R, S, H, D, Sub) each fix one
 * MenuKind and fill the MenuEntry constructor positionally. This lets Build read as a nested
 * declaration of menus, submenus and rows, each tagged with a Basic, More or Full control level.
 * ThemeItems and Topics generate the rows of the theme and help submenus, and Topics keeps a
 * static id set so a repeated help title still gets a unique id. Flatten walks the finished tree
 * depth-first, and Shortcuts narrows that walk to runnable entries that carry a key chord.
 */
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Shell
{
    /// <summary>
    /// The application menus as data: entries filtered by control level, toggles, radio groups,
    /// dynamic menus that are rebuilt on open, and submenus.
    ///
    /// `Shortcuts()` is how the bar feeds the window: everything that declares a `Shortcut` runs
    /// by command id.
    /// </summary>
    public static class MenuModel
    {
        /// <summary>
        /// One-letter aliases keep each row in Build() on one line. Being const, they are fixed at
        /// compile time, so unlike TopicIds they cannot be caught by the order in which static
        /// fields are initialized.
        /// </summary>
        const ControlLevel B = ControlLevel.Basic;
        const ControlLevel M = ControlLevel.More;
        const ControlLevel F = ControlLevel.Full;

        /// <summary>
        /// Builds an Item row. The helper's parameter order (lv, mac, win, tip, display, max)
        /// differs from the order it forwards to MenuEntry (lv, max, mac, win, display, tip), so
        /// callers must pass positionally in the helper's order. For example, I(id, title, B,
        /// "⇧⌘.", null, null, false, null) means a mac chord, no win chord, no tip, not
        /// display-only and no max. A second chord string is the win chord: live.effects.dip passes
        /// "⌃⌥D" then "⌃⌥X", because with ⌘ and ⌃ both mapping to Ctrl, "⌃⌥D" would match
        /// live.scenes.duplicate's "⌥⌘D".
        /// </summary>
        static MenuEntry I(string id, string title, ControlLevel lv = ControlLevel.Basic,
                          string mac = null, string win = null, string tip = null,
                          bool display = false, ControlLevel? max = null) =>
            new(id, title, MenuKind.Item, lv, max, mac, win, display, tip);

        /// <summary>
        /// Builds a Toggle row. It forwards only the level and the two chords, with a null max, so
        /// a toggle made here has no tip and always passes the default for the display-only flag.
        /// </summary>
        static MenuEntry T(string id, string title, ControlLevel lv = ControlLevel.Basic,
                           string mac = null, string win = null) =>
            new(id, title, MenuKind.Toggle, lv, null, mac, win);

        /// <summary>
        /// Builds a Radio row with no chords and the group string in the last position. Rows that
        /// share a group string, such as "controls" or "appearance", belong to one set. Shortcuts()
        /// would skip them anyway, since it keeps only Item and Toggle kinds.
        /// </summary>
        static MenuEntry R(string id, string title, string group, ControlLevel lv = ControlLevel.Basic) =>
            new(id, title, MenuKind.Radio, lv, null, null, null, false, null, group);

        /// <summary>
        /// Every separator gets the id "-" and an empty title, so a search by id over Flatten()
        /// meets many entries with that id. The level lets a separator follow its neighbours: for
        /// example, S(M) in File sits between More-level rows.
        /// </summary>
        static MenuEntry S(ControlLevel lv = ControlLevel.Basic) =>
            new("-", "", MenuKind.Separator, lv);

        // A non-clickable section label inside a menu.
        static MenuEntry H(string title, ControlLevel lv = ControlLevel.Basic) =>
            new($"header.{title}", title, MenuKind.Header, lv);

        /// <summary>
        /// Builds a Dynamic entry with only an id, a title and a level. No children, chord or tip
        /// are set here, so Flatten() yields it as a single row.
        /// </summary>
        static MenuEntry D(string id, string title, ControlLevel lv = ControlLevel.Basic) =>
            new(id, title, MenuKind.Dynamic, lv);

        /// <summary>
        /// The kids go to the named Children argument, and because they are params, an array from
        /// ThemeItems or Topics passes straight through as the whole child list. A submenu's level
        /// is independent of its rows' levels: live.cameras is Basic, while its Clean Up submenu
        /// and rows are Full.
        /// </summary>
        static MenuEntry Sub(string id, string title, ControlLevel lv, params MenuEntry[] kids) =>
            new(id, title, MenuKind.Submenu, lv, Children: kids);

        /// <summary>
        /// The order of the Add calls is the left-to-right order of the top-level menus, and
        /// argument order is row order inside each menu. Build runs once, from Bar's initializer.
        /// Topics adds ids to the static TopicIds while it runs, so a second call to Build would
        /// give every help topic id an ".again" suffix, because each first id is already in the
        /// set. Create is the only top-level menu declared at More rather than Basic.
        /// </summary>
        static List<MenuEntry> Build()
        {
            var bar = new List<MenuEntry>();

            // File ranges from Basic to Full rows under a Basic menu. For example, file.newProfile
            // is More-level with ⌘N, and file.healthCharts is Full with ⌃⌘H. Settings and the Get
            // Ready checklist appear here as app.* ids and again in Setup as setup.* ids, so each
            // pair is two separate entries.
            bar.Add(Sub("menu.file", "File", B,
                I("file.newProfile",  "New Blank Profile",  M,  "⌘N"),
                I("file.openProfile", "Open Profile…",      B,  "⌘O"),
                D("file.openRecent",  "Open Recent"),
                S(M),
                I("file.saveProfile",   "Save Profile",        M),
                I("file.saveProfileAs", "Save Profile As…",    M),
                I("file.controlAnotherStudio", "Control Another Studio…", B),
                I("file.printCueSheet", "Print Cue Sheet…", B, "⌘P"),
                S(B),
                I("file.exportPresets",  "Export Presets...",  F),
                I("file.importPresets",  "Import Presets...",  F),
                I("file.exportCueSheet", "Export Cue Sheet...", M),
                I("file.findRecording",  "Find a Recording...", B),
                I("file.compareTakes",   "Compare Takes...",   F),
                I("file.healthCharts",   "Health Charts...",   F, "⌃⌘H"),
                S(B),
                I("app.settings", "Settings…", B, "⌘,"),
                I("app.getReady", "Get Ready Checklist…", B),
                S(B),
                I("app.exit", "Exit", B, "⌘Q")));

            // Every Edit row is built with display: true, so Shortcuts() yields none of these
            // chords even though each row still carries a mac chord string such as "⌘Z".
            bar.Add(Sub("menu.edit", "Edit", B,
                I("edit.undo",      "Undo",       B, "⌘Z", null, null, display: true),
                I("edit.redo",      "Redo",       B, "⇧⌘Z", null, null, display: true),
                S(B),
                I("edit.cut",       "Cut",        B, "⌘X", null, null, display: true),
                I("edit.copy",      "Copy",       B, "⌘C", null, null, display: true),
                I("edit.paste",     "Paste",      B, "⌘V", null, null, display: true),
                I("edit.selectAll", "Select All", B, "⌘A", null, null, display: true)));

            // Record and broadcast keys follow one pattern on R and G: ⌘ starts, ⌥⌘ pauses, ⌃⌘
            // resumes, ⇧⌘ stops. The camera effects use ⌃⌥ plus a letter. Shortcuts() does not
            // check for collisions, so a new key has to avoid all of these by hand. ⌘ and ⌃ are
            // both Ctrl on Windows, so an entry whose chord lands on another's carries a win chord.
            bar.Add(Sub("menu.live", "Live", B,
                Sub("live.cameras", "Cameras", B,
                    I("live.cameras.showPanel", "Show Cameras Panel", M, "⌥⌘C"),
                    I("live.cameras.stopMovement", "Stop All Camera Movement", B, "⇧⌘.", null, null, false, null),
                    D("live.cameras.revokeMaster",   "Revoke Master Mode"),
                    D("live.cameras.network",        "Network Cameras"),
                    D("live.cameras.phones",         "Phones"),
                    D("live.cameras.thisMac",        "This Mac"),
                    I("live.cameras.addNetwork", "Add Network Camera (RTSP / ONVIF)…"),
                    D("live.cameras.unassigned",      "Unassigned & Missing Cameras", F),
                    Sub("live.cameras.layout", "Layout & Options", M,
                        I("live.cameras.placement", "Camera Placement…", M, "⇧⌘K"),
                        T("live.cameras.groupRows", "Group Cameras into Rows", M),
                        T("live.cameras.clickOverride", "Click to Override Preview", M),
                        I("live.cameras.reassign", "Reassign Shortcut Numbers…", F)),
                    Sub("live.cameras.cleanUp", "Clean Up", F,
                        I("live.cameras.removeStale", "Remove Stale Cameras…", F),
                        I("live.cameras.resetNames", "Reset Stale Camera Names…", F),
                        I("live.cameras.resetMemory", "Reset Camera Memory…", F))),

                Sub("live.scenes", "Scenes", M,
                    I("live.scenes.showPanel",         "Show Scenes Panel", M),
                    D("live.scenes.list",              "Scenes", M),
                    I("live.scenes.new",               "New Scene",       M, "⇧⌘N"),
                    I("live.scenes.edit",              "Edit Scene",      M),
                    I("live.scenes.duplicate",         "Duplicate Scene", M, "⌥⌘D"),
                    I("live.scenes.delete",            "Delete Scene",    M),
                    T("live.scenes.vertical",          "Vertical Counterpart", M),
                    I("live.scenes.purgePushed",       "Purge Pushed Dynamic Scenes…", F)),

                Sub("live.autoSwitcher", "AutoSwitcher", B,
                    I("live.autoSwitcher.open",       "Open AutoSwitcher Pane", B),
                    T("live.autoSwitcher.directorControl", "Director Control", B, "⇧⌘A"),
                    I("live.autoSwitcher.stopAll",    "STOP All AutoSwitcher Work", B),
                    T("live.autoSwitcher.aiControl",  "AI Control", F),
                    T("live.autoSwitcher.aiMayGoOnAir", "AI Control May Go On Air", F),
                    I("live.autoSwitcher.endAiSession", "End AI Control Session Now", B),
                    I("live.autoSwitcher.aiDirector", "AI Director…", F, "⇧⌘D"),
                    I("live.autoSwitcher.pause",      "Pause",           B, "⌘["),
                    I("live.autoSwitcher.resume",     "Resume",          B, "⌘]"),
                    I("live.autoSwitcher.skip",       "Skip to Next",    B, null, null, "Skip to the next camera. The spacebar does this too."),
                    D("live.autoSwitcher.interval",      "Switch Interval",        M),
                    T("live.autoSwitcher.randomTiming",  "Random Timing",          M),
                    D("live.autoSwitcher.selectionMode", "Selection Mode",         M),
                    T("live.autoSwitcher.pauseOnSilence", "Pause on Silence",      M),
                    D("live.autoSwitcher.noCameraAction", "No Camera Action",      M)),

                Sub("live.audio", "Audio", B,
                    I("live.audio.settings",           "Audio Settings...", M),
                    T("live.audio.mute",               "Mute",              B, "⇧⌘M"),
                    D("live.audio.inputDevice",        "Input Device",      M),
                    Sub("live.audio.filters",          "Filters", M,
                        T("live.audio.lowCut",           "Low Cut",           M),
                        T("live.audio.noiseGate",        "Noise Gate",        M),
                        T("live.audio.compressor",       "Compressor",        M),
                        T("live.audio.deEsser",          "De-Esser",          M),
                        T("live.audio.presenceEq",       "Presence EQ",       M),
                        T("live.audio.echoCancellation", "Echo Cancellation", M),
                        T("live.audio.limiter",          "Limiter",           M),
                        T("live.audio.reverb",           "Reverb",            M))),

                Sub("live.effects", "Camera Effects", M,
                    I("live.effects.punchIn",   "Punch In on Live Camera", M, "⌃⌥P"),
                    I("live.effects.flash",     "Flash",                   M, "⌃⌥F"),
                    I("live.effects.hit",       "Camera Hit",              M, "⌃⌥K"),
                    I("live.effects.freeze",    "Freeze Frame",            M, "⌃⌥Z"),
                    I("live.effects.pulse",     "Pulse",                   M, "⌃⌥U"),
                    I("live.effects.strobe",    "Strobe",                  M, "⌃⌥T"),
                    I("live.effects.dip",       "Dip to Black",            M, "⌃⌥D", "⌃⌥X"),
                    I("live.effects.glitch",    "Glitch",                  M, "⌃⌥J"),
                    I("live.effects.blackWhite","Black & White",           M, "⌃⌥B"),
                    I("live.effects.spotlight", "Spotlight",               M, "⌃⌥O"),
                    I("live.effects.spotlightBw","Spotlight B&W",          M, "⌃⌥I")),

                S(B),
                H("Overlays", M),
                I("live.overlays.quickLowerThird", "Quick Lower Third...", M, "⌘L"),
                I("live.overlays.toggleLowerThird", "Toggle Lower Third Visibility", M, "⌥⌘L"),
                I("live.overlays.hideAll", "Hide All Overlays", B, "⇧⌘H"),
                I("live.overlays.showAll", "Show All Overlays", M, "⇧⌘S"),

                S(B),
                H("Recording & Broadcast", B),
                I("live.record.start",  "Start Recording",     B, "⌘R"),
                I("live.record.pause",  "Pause Recording",     B, "⌥⌘R"),
                I("live.record.resume", "Resume Recording",    B, "⌃⌘R", "⇧⌘U"),
                I("live.record.stop",   "Stop Recording",      B, "⇧⌘R"),
                I("live.broadcast.start",  "Start Broadcast",  B, "⌘G"),
                I("live.broadcast.pause",  "Pause Broadcast",  B, "⌥⌘G"),
                I("live.broadcast.resume", "Resume Broadcast", B, "⌃⌘G", "⇧⌘B"),
                I("live.broadcast.stop",   "Stop Broadcast",   B, "⇧⌘G"),
                S(B),
                H("Outputs", B),
                I("live.outputs.stopAll", "Stop All External Outputs", B, null, null, null, false, B),
                T("live.outputs.virtualCamera", "Virtual Camera", M),
                T("live.outputs.ndi", "NDI Output", M),
                T("live.outputs.companions", "Stream Preview to Companions", M, "⌃⌘T"),
                D("live.outputs.displays", "Displays", M),
                I("live.outputs.previewWindow", "Preview Window…", M, null, null, "Set up a scene off air, then send it to Program")));

            // ── Create ───────────────────────────────────────────────────────────────────────────
            bar.Add(Sub("menu.create", "Create", M,
                I("create.showOverlays",   "Show Overlays Panel", M, "⌥⌘O", "⇧⌘O"),
                D("create.lowerThirds",    "Lower Thirds", M),
                D("create.scripture",      "Scripture", M),
                D("create.images",         "Images", M),
                D("create.videos",         "Videos", M),
                D("create.ndiGraphics",    "NDI Graphics", M),
                D("create.autoSwitcher",   "AutoSwitcher", M),
                D("create.ticker",         "Ticker", M),
                I("create.addAutoSwitcher","Add AutoSwitcher...", M),
                Sub("create.media", "Media", M,
                    I("create.media.showPanel",  "Show Media Panel",    M, "⌥⌘M"),
                    I("create.media.load",       "Load Media",          M),
                    I("create.media.captureStill","Capture Still",      M, "⌥⇧S", "none")),
                S(M),
                I("create.addLowerThird", "Add Lower Third…", M, "⌥⇧⌘L"),
                I("create.addImage",      "Add Image…", M, "⇧⌘I"),
                I("create.addVideo",      "Add Video…", M),
                I("create.addNdiGraphics","Add NDI Graphics…", M)));

            // ── Setup / Services ─────────────────────────────────────────────────────────────────
            bar.Add(Sub("menu.setup", "Setup", B,
                H("Setup"),
                I("setup.settings", "Settings…", B),
                I("setup.getReady", "Get Ready Checklist…", B),
                T("setup.showTooltips", "Show Tooltips", B),
                D("setup.tooltipDelay", "Tooltip Delay", B),
                I("setup.broadcastSettings", "Broadcast Settings...", M),
                D("setup.ndiOutputSize", "NDI Output Size", F),
                I("setup.manageProfiles", "Manage Profiles…", M),
                I("setup.suiteMesh", "Suite Mesh Pairing…", F),

                S(B),
                H("Feature Packs"),
                I("setup.quickScripture", "Quick Scripture Entry…", B, "⌘S", null, null, default(bool), B),
                Sub("pack.ministry", "Ministry", M,
                    I("pack.ministry.quickScripture", "Quick Scripture Entry…", M, "⌘S", null, null, display: true),
                    I("pack.ministry.addScripture", "Add Scripture Overlay…", M),
                    I("pack.ministry.bibleLayer", "Toggle Bible Layer", M, "⌥⌘S"),
                    I("pack.ministry.autoDisplaySettings", "Scripture Auto-Display Settings…", M),
                    I("pack.ministry.snapPresenter", "SnapPresenter Integration…", M),
                    I("pack.ministry.includes", "What the %@ Includes…", M)),
                Sub("pack.creators", "Creators", M,
                    I("pack.creators.teleprompter",  "Teleprompter…",            M, "⇧⌘J"),
                    I("pack.creators.placementMap",  "Camera Placement Map…",    M),
                    I("pack.creators.stageDirection","Stage Direction…",         M),
                    I("pack.creators.remoteGuests",  "Remote Guests…",           M),
                    I("pack.creators.commercialBreak","Commercial Break",        M),
                    I("pack.creators.sponsors",      "Sponsor Manager…",         M),
                    I("pack.creators.includes",      "What the %@ Includes…",    M)),
                Sub("pack.movie", "Movie", M,
                    I("pack.movie.slowPushIn",     "Slow Push In",     M),
                    I("pack.movie.slowPullOut",    "Slow Pull Out",    M),
                    I("pack.movie.slowPanLeft",    "Slow Pan Left",    M),
                    I("pack.movie.slowPanRight",   "Slow Pan Right",   M),
                    I("pack.movie.slowTiltUp",     "Slow Tilt Up",     M),
                    I("pack.movie.slowTiltDown",   "Slow Tilt Down",   M),
                    I("pack.movie.takeToggle",     "Start Take",       M, "⇧⌘T"),
                    I("pack.movie.circleTake",     "Circle This Take", M, "⌥⇧⌘C"),
                    I("pack.movie.supervisorReport","Write Script Supervisor Report", M),
                    I("pack.movie.exportEdl",       "Export Cut List (EDL)…", M),
                    I("pack.movie.showSlate",       "Show Slate",       M, "⌥⇧⌘S"),
                    I("pack.movie.clapSlate",       "Clap Slate",       M, "⇧⌘Return"),
                    I("pack.movie.hideSlate",       "Hide Slate",       M),
                    I("pack.movie.includes",        "What the %@ Includes…", M)),
                Sub("pack.sports", "Sports", M,
                    I("pack.sports.replayEnd",      "Replay End",          M, "⌃⌥R", "⌃⌥Y"),
                    I("pack.sports.replayStart",    "Replay Start",        M, "⌃⌥⇧R"),
                    T("pack.sports.slowMotion",     "Replay in Slow Motion", M, "⌃⌥S", "⌃⌥⇧M"),
                    T("pack.sports.angles",         "Replay from Several Angles", M, "⌃⌥A"),
                    I("pack.sports.stopReplay",     "Stop Replay",         M),
                    I("pack.sports.photoFinish",    "Photo Finish",        M, "⌃⌥H"),
                    I("pack.sports.freezeSpotlight","Freeze Spotlight",    M, "⌃⌥L", "⌃⌥⇧F"),
                    I("pack.sports.markStart",      "Mark Start",          M, "⌃⌥G", "⌃⌥W"),
                    I("pack.sports.markStartNoCut", "Mark Start Without Cutting", M, "⌃⌥⇧G"),
                    I("pack.sports.markEnd",        "Mark End",            M, "⌃⌥E"),
                    D("pack.sports.savedReplays",   "Play a Saved Replay", M),
                    I("pack.sports.showReplaysFolder", "Show Replays Folder", M),
                    I("pack.sports.gameArchive",    "Game Archive…",       M),
                    I("pack.sports.highlightReel",  "Play Highlight Reel", M),
                    I("pack.sports.commercialBreak","Commercial Break",    M),
                    I("pack.sports.sponsors",       "Sponsor Manager…",    M),
                    I("pack.sports.includes",       "What the %@ Includes…", M)),

                S(B),
                H("Troubleshooting", B),
                I("setup.aiDirector", "AI Director…", F),
                I("setup.refreshNdi", "Refresh NDI Sources", B),
                I("setup.resetCameraConnections", "Reset Camera Connections", B),
                T("setup.debugLogging", "Debug Logging", F),
                I("setup.replaySelfTest", "Run Instant Replay Self-Test", F)));

            // Command Palette's ⌘K is the only chord in this menu. The Connected Apps submenu and
            // its two rows are More-level, while Support stays at Basic.
            bar.Add(Sub("menu.snapsuite", "SnapSuite", B,
                I("suite.commandPalette", "Command Palette…", M, "⌘K"),
                Sub("suite.connectedApps", "Connected Apps", M,
                    I("suite.openSnapPresenter", "Open SnapPresenter", M),
                    I("suite.openSnapSermons", "Open SnapSermons", M)),
                I("suite.snapPresenterSettings", "SnapPresenter Integration Settings…", M),
                I("suite.support", "Open SnapSuite Support", B)));

            // The three "controls" radios are all Basic, so the level switch is always reachable;
            // "Next Control Level" offers the same through ⇧⌘E. ThemeItems builds each theme id by
            // removing spaces, then replacing "&" with "And". For example, "Kraft & Chili" becomes
            // "Kraft&Chili", then "KraftAndChili", giving view.theme.KraftAndChili, and "Network
            // Midnight" gives view.theme.NetworkMidnight. All seven theme submenus put their rows
            // in the same "theme" group at More. Unlike Topics, ThemeItems keeps no set, so a look
            // listed twice would repeat an id. The Language row is built with new MenuEntry
            // because no helper makes MenuKind.Languages.
            bar.Add(Sub("menu.view", "View", B,
                Sub("view.controls", "Controls", B,
                    R("view.controls.basic", "Basic", "controls", B),
                    R("view.controls.more",  "More",  "controls", B),
                    R("view.controls.full",  "Full",  "controls", B)),
                I("view.nextControlLevel", "Next Control Level", B, "⇧⌘E"),
                S(M),
                // One submenu per look collection.
                Sub("view.themes.classic", "Classic Themes", M, ThemeItems("Original", "Glass", "Magazine")),
                Sub("view.themes.lounge", "Lounge Themes", M, ThemeItems("Gold Card", "Gold Card Lime")),
                Sub("view.themes.lockerRoom", "Locker Room Themes", M, ThemeItems("Jersey Mesh", "Pebble Leather")),
                Sub("view.themes.kitchen", "Kitchen Themes", M, ThemeItems("Kraft & Chili")),
                Sub("view.themes.network", "Network Themes", M, ThemeItems("Network", "Network Midnight", "Network Emerald", "Network Amethyst")),
                Sub("view.themes.broadcast", "Broadcast Themes", M, ThemeItems("Bottom Line")),
                Sub("view.themes.arcade", "Arcade Themes", M, ThemeItems("Power Level")),
                S(B),
                H("Appearance", B),
                R("view.appearance.dark", "Dark", "appearance", B),
                R("view.appearance.day", "Day", "appearance", B),
                R("view.appearance.automatic", "Automatic", "appearance", B),
                Sub("view.workspace", "Workspace", M,
                    T("view.workspace.pauseWhenInactive", "Pause When Inactive", M),
                    T("view.workspace.portrait", "Portrait Broadcast Mode", M)),
                Sub("view.panels", "Panels", B,
                    I("view.panels.cameras",  "Cameras",           M),
                    I("view.panels.scenes",   "Scenes",            M),
                    I("view.panels.overlays", "Overlays",          M),
                    I("view.panels.stills",   "Media",             M),
                    I("view.panels.audio",    "Audio",             B),
                    I("view.panels.broadcast","Record / Broadcast", B)),
                Sub("view.display", "Display", B,
                    I("view.display.fontIncrease", "Increase Font Size", B, "⇧⌘+"),
                    I("view.display.fontDecrease", "Decrease Font Size", B, "⇧⌘-"),
                    D("view.display.qualityChip", "Quality Chip Method", F),
                    new MenuEntry("view.display.language", "Language", MenuKind.Languages, F)),

                I("view.fullScreen", "Toggle Full Screen", B, "⌃⌘F")));

            // window.list is a Basic dynamic entry, so its rows are not part of this tree; only
            // the Open Main Window item carries a chord (⌥⌘0).
            bar.Add(Sub("menu.window", "Window", B,
                I("window.openMain", "Open Main Window", B, "⌥⌘0"),
                T("window.keepOnBottom", "Keep Main Window on Bottom", M),
                I("window.controlRoom", "Control Room (Remote Producers)…", B),
                D("window.list", "Windows", B)));

            // The topic submenus call Topics in declaration order, which fixes which copy of a
            // repeated title gets the plain id. "Stage Zones & Face-Aware Switching" is first
            // listed under help.cameras as help.topic.Stage Zones & Face-Aware Switching, and
            // under help.autoSwitcher it becomes the same id plus ".again". help.language is Basic
            // here, while view.display.language in View is Full.
            bar.Add(Sub("menu.help", "Help", B,
                I("help.help",  "PelvaLia Help", B, "⌘?"),
                I("help.learn", "Learn PelvaLia…", B),
                T("help.coach", "PelvaLia Coach", B),
                Sub("help.onboarding", "Show Onboarding Again", B,
                    I("help.onboarding.replay", "Replay Introduction", B),
                    I("help.onboarding.coach", "Restart Coach", B),
                    I("help.onboarding.getReady", "Get Ready Checklist", B)),
                Sub("help.gettingStarted", "Getting Started", B, Topics(
                    "Welcome & Overview",
                    "Basic Workflow",
                    "Interface Overview")),
                Sub("help.cameras", "Cameras & Video", B, Topics(
                    "NDI Camera Setup",
                    "Camera Groups (A, B, C, D)",
                    "Camera Status Indicators",
                    "Graphics Sources (GFX)",
                    "PTZ Camera Control",
                    "Stage Zones & Face-Aware Switching",
                    "Scenes & Layouts",
                    "Scene Builder",
                    "AutoScene Feature",
                    "Scene Transitions")),
                Sub("help.overlays", "Overlays & Graphics", B, Topics(
                    "Lower Third Overlays",
                    "Lower Third Styles",
                    "Image Overlays",
                    "Video Overlays",
                    "Green Screen / Chroma Key",
                    "Scripture & Bible Verses",
                    "Quick Scripture Entry",
                    "Bible Versions",
                    "Scripture Auto-Display",
                    "Live Captions",
                    "Rolling Credits")),
                Sub("help.autoSwitcher", "AutoSwitcher", B, Topics(
                    "How AutoSwitcher Works",
                    "Timing Options",
                    "Group Percentages",
                    "Random Mode Algorithms",
                    "Camera Health Filtering",
                    "Director Styles",
                    "Concert Mode",
                    "Stage Zones & Face-Aware Switching")),
                Sub("help.recording", "Recording & Broadcasting", B, Topics(
                    "How to Record",
                    "Recording Location & Settings",
                    "Pause and Resume Recording",
                    "Individual Feed Recording",
                    "How to Broadcast Live",
                    "RTMP Stream Setup",
                    "Stream Quality Settings",
                    "Multiple Destinations")),
                Sub("help.audio", "Audio", B, Topics(
                    "Audio Mixing Basics",
                    "Volume Controls",
                    "Audio Filters & Processing",
                    "Audio Level Meters")),
                Sub("help.additional", "Additional Features", B, Topics(
                    "Virtual Camera (Zoom, Meet, Teams)",
                    "Profiles (Save/Load Setups)",
                    "Companion Devices (iOS)",
                    "Visual Effects & Color",
                    "Media & Captures",
                    "Settings & Preferences",
                    "Get-Ready Checklist",
                    "Command Palette & Simple Mode")),

                S(B),
                I("help.shortcuts",       "Keyboard Shortcuts",       B, "⌥⌘/"),
                I("help.troubleshooting", "Troubleshooting",          B),
                I("help.faq",             "FAQ",                      B),
                I("help.support",         "Support & Contact",        B),
                new MenuEntry("help.language", "Language", MenuKind.Languages, B),
                S(B),
                I("help.website",         "PelvaLia Support Website", B),
                I("help.privacy",         "Privacy Policy",           B),
                I("help.enterLicense",    "Enter License…",           B),
                I("app.about",            "About PelvaLia",         B)));

            // Only the top-level menus are in this list; everything below them is reached through
            // Children, which is why Flatten() has to recurse.
            return bar;
        }

        /// Theme rows: radio items in the "theme" group, shown from More, with the id
        /// `view.theme.<keyword>` derived from the look's name.
        static MenuEntry[] ThemeItems(params string[] looks) =>
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(looks,
                l => R("view.theme." + l.Replace(" ", "").Replace("&", "And"), l, "theme", M)));

        /// Help topic rows. A title that was already listed in another submenu gets a distinct id
        /// (suffixed ".again"), so every topic id on the bar stays unique.
        static readonly HashSet<string> TopicIds = new();

        /// <summary>
        /// ToArray forces the Select at once, so every id is claimed in TopicIds while Build runs,
        /// in the order the titles are written, rather than later whenever the array is enumerated.
        /// </summary>
        static MenuEntry[] Topics(params string[] titles) =>
            titles.Select(t =>
            {
                // The id keeps the raw title, with spaces, ampersands and parentheses, for example
                // "help.topic.Camera Groups (A, B, C, D)". HashSet.Add returns false when the id
                // is already present, so the loop keeps appending: a third use of a title would
                // end in ".again.again".
                string id = $"help.topic.{t}";
                while (!TopicIds.Add(id)) id += ".again";
                // Each topic is a Basic Item with no chord or tip, whatever the level of the
                // submenu that holds it.
                return I(id, t);
            }).ToArray();

        /// Depth-first traversal in declaration order.
        public static IEnumerable<MenuEntry> Flatten(IEnumerable<MenuEntry> entries = null)
        {
            // Only a null argument falls back to the whole Bar. An empty collection yields
            // nothing, and the recursive calls always pass a non-null Children, so they never
            // restart from Bar.
            foreach (var e in entries ?? Bar)
            {
                // A parent is yielded before its children (pre-order), so menu.file comes out
                // ahead of file.newProfile, and a submenu ahead of its own rows.
                yield return e;
                // Entries whose Children is null are leaves. Each nested submenu adds one more
                // iterator layer, which matters only for deep trees; live.cameras.layout sits
                // three levels down.
                if (e.Children is not null)
                    foreach (var c in Flatten(e.Children)) yield return c;
            }
        }

        /// Every item or toggle on the bar that owns a shortcut and is not display-only,
        /// as (Id, Shortcut) pairs.
        public static IEnumerable<(string Id, WinShortcut Shortcut)> Shortcuts() =>
            Flatten().Where(e => e.Shortcut is not null
                                 && !e.DisplayOnly
                                 && e.Kind is MenuKind.Item or MenuKind.Toggle)
                     .Select(e => (e.Id, e.Shortcut!.Value));

        /// <summary>
        /// Static field initializers run in textual order, so Bar must stay below TopicIds. If it
        /// were moved above, Build would call Topics while TopicIds is still null, and type
        /// initialization would fail. Shortcuts() reads this list through Flatten(). For example,
        /// setup.quickScripture's ⌘S is yielded because its display flag is false, while
        /// pack.ministry.quickScripture's identical ⌘S is dropped because it is built with display:
        /// true.
        /// </summary>
        public static readonly IReadOnlyList<MenuEntry> Bar = Build();
    }
}
