/*
 * Holds the coach's lesson catalogue: several static dictionaries keyed by the same lesson id
 * (titles, icons, hand-built topics, generated topics, and which module owns which lessons), plus
 * an ordered curriculum list that pairs each id with its course. Callers ask by id. Title, Icon
 * and CourseOf answer display questions, and Topic returns a lesson's content, trying the
 * generated table before the hand-built one. Owner maps a lesson to its module key, and PackName
 * turns that key into a pack label. The tables are filled once during static initialization and
 * are never written afterwards. Text shown to the user goes through L10n.Get, with the English
 * wording used as the lookup key.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Coach;

/// <summary>
/// The coach's teaching material, indexed deliberately. Deterministic
/// lessons are composed from module fragments (<see cref="Generated"/>);
/// only guided steps have hand-built topics (<see cref="HandBuilt"/>).
/// The curriculum order lives here too.
/// </summary>
public static class CoachCatalog
{
    // ----------------------------------------------------------------
    /// <summary>
    /// The lessons each feature module owns, so a lesson can be
    /// flagged with the pack it comes from.
    /// </summary>
    private static readonly Dictionary<string, string[]> ModuleChapters = new()
    {
        ["ministry"] = ["scripture", "ministryQuickScripture",
            "ministryBibleLayer", "ministryScriptureCallouts",
            "ministryVerseNavigation", "ministryWordOnTop"],
        ["snapPresenter"] = ["snapPresenter", "ministryDynamicMedia"],
        ["musicAwareness"] = ["ministryMusicAwareness"],
        ["teleprompter"] = ["teleprompter", "companionPrompter"],
        ["remoteProducer"] = ["remoteProducers"],
        ["remoteGuests"] = ["inviteRemoteGuest"],
        ["cameraPlacement"] = ["cameraPlacementMap"],
        ["stageDirection"] = ["stageDirectionPhones"],
        ["creatorEffects"] = ["punchInHits", "creatorsPane", "replaceBackground"],
        ["creatorAutoDirect"] = ["autoDirect"],
        ["takeReview"] = ["movieTakes", "movieReportCutList",
            "movieCompareTakes", "movieMenuTour"],
        ["isoRecording"] = ["movieIsoRecording", "movieTimecodeProRes"],
        ["colorCorrection"] = ["movieColorCorrection"],
        ["cinematicMotion"] = ["movieCinematicMoves", "movieOnSetMonitoring",
            "movieFilmLook"],
        ["sportsReplay"] = ["sportsReplayMarks", "sportsReviewCall",
            "sportsHighlightReel"],
        ["sportsScoreboard"] = ["sportsScorebug", "sportsScoreSource",
            "sportsClockScore", "sportsPlayerGraphics", "sportsSoundPads",
            "sportsGameCards"],
        ["commercialBreak"] = ["sportsCommercialBreak"],
    };

    // ----------------------------------------------------------------
    /// <summary>Hand-built topics — the guided steps.</summary>
    private static readonly Dictionary<string, CoachTopic> HandBuilt = new()
    {
        ["cameras"] = new CoachTopic
        {
            Says = ["There are no cameras connected yet. Let's connect one. I've opened the Cameras panel — pick whichever kind you have."],
            Steps = [
                "USB, built-in or capture card: Plug it in. PelvaLia finds it by itself.",
                "NDI camera on your network: Most PTZ cameras connect this way.",
                "iPhone or iPad: Install PelvaLia Companion App on it, then pair it here.",
                "Another app or your screen: Virtual cameras and screen capture work as cameras too."],
            Actions = [
                A("Open Cameras Panel for full setup…",
                    "panel:cameras", primary: true),
                A("Pair a Device", "settings:companionDevices")],
            Footnote = "A PTZ camera's pan, tilt and zoom are set up later, from its Camera Actions. You don't need them for your first service.",
            Success = "Great. Your camera is sending a picture.",
        },

        ["scenes"] = new CoachTopic
        {
            Says = ["A scene is what your audience sees. Let's make your first camera shot. Pick a camera:"],
            Actions = [A("Open Scenes", "panel:scenes", primary: true)],
            Footnote = "Click a scene's play button to put it on air. Double-click a scene to edit it.",
            Success = "Your first scene is ready. It's in the Scenes panel.",
        },

        ["overlays"] = new CoachTopic
        {
            Says = ["Overlays add information on top of your video — logos, names, Scripture, announcements and live text."],
            Steps = [
                "Branding: Your logo or a watermark, on every shot.",
                "Service content: Lower thirds with names, and announcements.",
                "Live content: Text, captions and media that change during the service."],
            Actions = [
                A("Make a Lower Third", "tray:createOverlay", primary: true),
                A("Browse Overlays", "panel:overlays")],
            Success = "You have an overlay. Show or hide it from the Overlays panel.",
        },

        ["audio"] = new CoachTopic
        {
            Says = ["Viewers put up with a so-so picture long before they put up with bad sound. Let's check your microphone."],
            Actions = [A("Audio Mixer", "tray:audioMixer", primary: true)],
            Footnote = "Routing, buses and ducking are in the Audio Mixer when you need them — none of it is required for a first service.",
            Success = "Your sound checked out last time.",
        },

        ["outputs"] = new CoachTopic
        {
            Says = ["Now let's decide where your finished program goes. For a first service, the Preview and a recording are all you need."],
            Steps = [
                "Preview: Always on — the Program picture in this window.",
                "Recording — recommended: Choose the folder your recordings go to.",
                "Live broadcast: Set up a destination here. Going live is always a separate, deliberate step in the Broadcast panel.",
                "NDI: Send Program to other apps and mixers on the network.",
                "Virtual camera: Use Program as a camera in Zoom, Teams or a browser."],
            Actions = [
                A("Choose Folder", "settings:recording", primary: true),
                A("Streaming", "settings:streaming")],
            Success = "Your program has somewhere to go.",
        },

        ["rehearse"] = new CoachTopic
        {
            Says = ["Let's rehearse once before going live. PelvaLia records it — nothing is broadcast — and ticks each step as you do it: switch scenes, show an overlay, and check the output."],
            Actions = [A("Open Scenes", "panel:scenes", primary: true)],
            Success = "Rehearsal complete. Camera, sound, scenes, overlays and output all worked.",
        },

        ["scripture"] = new CoachTopic
        {
            Says = ["With the Ministry Pack, PelvaLia listens for Bible references and puts the verse on screen. It needs a Scripture overlay to show it in."],
            Actions = [
                A("Add Scripture", "tray:createOverlay", primary: true),
                A("Scripture Settings", "settings:scriptureAutoDisplay")],
            Success = "You have a Scripture overlay. When the preacher reads a reference, the verse can appear in it.",
        },

        ["snapPresenter"] = new CoachTopic
        {
            Says = [
                "SnapPresenter runs your song and sermon slides, on this Mac or another one on your network. Linked, the two apps work as one:",
                "SnapPresenter opens the link, so the switch is in SnapPresenter, not here:"],
            Steps = [
                "Open SnapPresenter.",
                "Go to Settings ▸ PelvaLia.",
                "Turn on “Link with PelvaLia”. That one switch carries slides, cues and Scripture both ways.",
                "SnapPresenter on another Mac? Also leave “Allow PelvaLia on other computers” on, and approve this Mac there."],
            Actions = [A("Link Settings", "settings:snapPresenter", primary: true)],
            Footnote = "Dynamic Media is the overlay that shows what SnapPresenter sends — Scripture, WordOnTop text, images or video. PelvaLia picks the placement for you.",
            Success = "SnapPresenter is linked.",
        },

        ["teleprompter"] = new CoachTopic
        {
            Says = ["The teleprompter scrolls your script on a screen under the lens, and follows along as you speak."],
            Actions = [A("Open the Teleprompter", "tray:creators",
                primary: true)],
            Footnote = "Any time: Creators ▸ Teleprompter, or ⇧⌘J.",
        },

        ["movieTakes"] = new CoachTopic
        {
            Says = [
                "Start and end each take with ⇧⌘T, and circle the good ones. Show the slate with ⌥⇧⌘S before you roll.",
                "The take log becomes a script supervisor report and a cut list your editor can open. Find them all in the Movie menu."],
        },

        ["autoSwitcher"] = new CoachTopic
        {
            Says = [
                "AutoSwitcher cuts between cameras for you. Draw a stage zone on each camera around the pulpit, the band or the choir, and it cuts to whoever is standing — and facing — there.",
                "Take a camera over by hand at any time; AutoSwitcher picks up again when you let go."],
            Actions = [A("Open AutoSwitcher", "panel:autoSwitcher",
                primary: true)],
            Success = "AutoSwitcher is set up.",
        },

        ["defaultScreen"] = new CoachTopic
        {
            Says = ["When no camera is live, the room sees your default screen — a logo, a welcome slide or a video loop — instead of black."],
            Actions = [A("Choose a Default Screen", "settings:defaultScreen",
                primary: true)],
            Success = "Your between-shots screen is set.",
        },

        ["ptzMovement"] = new CoachTopic
        {
            Says = ["Would you like smooth pan, tilt and zoom? Save a few positions for each PTZ camera — the pulpit, the band, the wide — and Camera Actions glides between them instead of jumping."],
            Actions = [A("Open Cameras Panel for full setup…", "panel:cameras",
                primary: true)],
            Footnote = "This is movement set-up, not a room scan — you choose each position.",
            Success = "Your PTZ cameras have saved positions to move between.",
        },
    };

    // ----------------------------------------------------------------
    // The curriculum: every lesson, in the order the coach teaches
    // them.
    // ----------------------------------------------------------------
    public static readonly IReadOnlyList<(string Id, CoachCourse Course)> Curriculum =
    [
        ("tourOfScreen", CoachCourse.FirstSteps),
        ("cameras", CoachCourse.FirstSteps),
        ("scenes", CoachCourse.FirstSteps),
        ("overlays", CoachCourse.FirstSteps),
        ("audio", CoachCourse.FirstSteps),
        ("outputs", CoachCourse.FirstSteps),
        ("defaultScreen", CoachCourse.FirstSteps),
        ("saveProfile", CoachCourse.FirstSteps),
        ("getReadyChecklist", CoachCourse.FirstSteps),
        ("rehearse", CoachCourse.FirstSteps),
        ("streamingDestination", CoachCourse.FirstLive),
        ("preflight", CoachCourse.FirstLive),
        ("goLiveEndSafely", CoachCourse.FirstLive),
        ("switchScenesLive", CoachCourse.FirstLive),
        ("overlaysLive", CoachCourse.FirstLive),
        ("audioMixerLive", CoachCourse.FirstLive),
        ("phoneCameras", CoachCourse.FirstLive),
        ("cameraDrops", CoachCourse.FirstLive),
        ("recordAndStream", CoachCourse.FirstLive),
        ("reviewRecording", CoachCourse.FirstLive),
        ("shortcutsPalette", CoachCourse.Confident),
        ("ptzMovement", CoachCourse.Confident),
        ("cameraGroups", CoachCourse.Confident),
        ("transitionsChoose", CoachCourse.Confident),
        ("audioChain", CoachCourse.Confident),
        ("streamSync", CoachCourse.Confident),
        ("multiviewDual", CoachCourse.Confident),
        ("clockTimerTicker", CoachCourse.Confident),
        ("ministryLiveCaptions", CoachCourse.Confident),
        ("windowCaptureOverlay", CoachCourse.Confident),
        ("autoSwitcher", CoachCourse.Confident),
        ("controlLevels", CoachCourse.Confident),
        ("scripture", CoachCourse.PackTrack),
        ("ministryQuickScripture", CoachCourse.PackTrack),
        ("ministryBibleLayer", CoachCourse.PackTrack),
        ("ministryVerseNavigation", CoachCourse.PackTrack),
        ("ministryScriptureCallouts", CoachCourse.PackTrack),
        ("snapPresenter", CoachCourse.PackTrack),
        ("ministryDynamicMedia", CoachCourse.PackTrack),
        ("ministryWordOnTop", CoachCourse.PackTrack),
        ("ministryMusicAwareness", CoachCourse.PackTrack),
        ("sportsScorebug", CoachCourse.PackTrack),
        ("sportsScoreSource", CoachCourse.PackTrack),
        ("sportsClockScore", CoachCourse.PackTrack),
        ("sportsReplayMarks", CoachCourse.PackTrack),
        ("sportsReviewCall", CoachCourse.PackTrack),
        ("sportsHighlightReel", CoachCourse.PackTrack),
        ("sportsPlayerGraphics", CoachCourse.PackTrack),
        ("sportsCommercialBreak", CoachCourse.PackTrack),
        ("sportsSoundPads", CoachCourse.PackTrack),
        ("sportsGameCards", CoachCourse.PackTrack),
        ("teleprompter", CoachCourse.PackTrack),
        ("companionPrompter", CoachCourse.PackTrack),
        ("creatorsPane", CoachCourse.PackTrack),
        ("autoDirect", CoachCourse.PackTrack),
        ("punchInHits", CoachCourse.PackTrack),
        ("replaceBackground", CoachCourse.PackTrack),
        ("inviteRemoteGuest", CoachCourse.PackTrack),
        ("stageDirectionPhones", CoachCourse.PackTrack),
        ("cameraPlacementMap", CoachCourse.PackTrack),
        ("movieTakes", CoachCourse.PackTrack),
        ("movieMenuTour", CoachCourse.PackTrack),
        ("movieReportCutList", CoachCourse.PackTrack),
        ("movieCompareTakes", CoachCourse.PackTrack),
        ("movieIsoRecording", CoachCourse.PackTrack),
        ("movieTimecodeProRes", CoachCourse.PackTrack),
        ("movieColorCorrection", CoachCourse.PackTrack),
        ("movieFilmLook", CoachCourse.PackTrack),
        ("movieCinematicMoves", CoachCourse.PackTrack),
        ("movieOnSetMonitoring", CoachCourse.PackTrack),
        ("remoteProducers", CoachCourse.TeamPro),
        ("controlAnotherStudio", CoachCourse.TeamPro),
        ("walkieTalkie", CoachCourse.TeamPro),
        ("companionModes", CoachCourse.TeamPro),
        ("watchRemote", CoachCourse.TeamPro),
        ("profilePerEvent", CoachCourse.TeamPro),
        ("dockAlerts", CoachCourse.TeamPro),
        ("automation", CoachCourse.TeamPro),
        ("troubleshooting", CoachCourse.TeamPro),
        ("backupPlan", CoachCourse.TeamPro),
    ];

    /// <summary>Every catalogued lesson, in curriculum order.</summary>
    public static IEnumerable<string> All => Curriculum.Select(c => c.Id);

    // ----------------------------------------------------------------
    private static readonly Dictionary<string, string> TitleKeys = new()
    {
        ["cameras"] = "Connect a camera",
        ["scenes"] = "Make your first shot",
        ["overlays"] = "Add an overlay",
        ["audio"] = "Check your sound",
        ["outputs"] = "Choose where it goes",
        ["rehearse"] = "Rehearse once",
        ["scripture"] = "Put Scripture on screen",
        ["snapPresenter"] = "Let SnapPresenter drive this",
        ["teleprompter"] = "Use the teleprompter",
        ["movieTakes"] = "Slate and log your takes",
        ["autoSwitcher"] = "Let AutoSwitcher cut for you",
        ["defaultScreen"] = "Pick a between-shots screen",
        ["ptzMovement"] = "Smooth PTZ moves",
        ["tourOfScreen"] = "A tour of the screen",
        ["saveProfile"] = "Save your setup as a profile",
        ["getReadyChecklist"] = "Use the Get Ready checklist",
        ["streamingDestination"] = "Set up a streaming destination",
        ["preflight"] = "Preflight before you go live",
        ["goLiveEndSafely"] = "Go live and end safely",
        ["switchScenesLive"] = "Switch scenes on air",
        ["overlaysLive"] = "Show and hide overlays live",
        ["audioMixerLive"] = "Run the Audio Mixer live",
        ["phoneCameras"] = "Use phones as cameras",
        ["cameraDrops"] = "Cover a camera that drops",
        ["recordAndStream"] = "Record while you stream",
        ["reviewRecording"] = "Find and review the recording",
        ["shortcutsPalette"] = "Shortcuts and Command Palette",
        ["cameraGroups"] = "Camera groups and Group Mix",
        ["transitionsChoose"] = "Choose your transitions",
        ["audioChain"] = "Clean up sound with the chain",
        ["streamSync"] = "Keep picture and sound in sync",
        ["multiviewDual"] = "Multiview row and Dual Program",
        ["clockTimerTicker"] = "Clock, timer and ticker",
        ["controlLevels"] = "Set Basic, More or Full",
        ["remoteProducers"] = "Let producers run it remotely",
        ["controlAnotherStudio"] = "Control another studio",
        ["walkieTalkie"] = "Talk to your camera operators",
        ["companionModes"] = "Tally and Master Mode phones",
        ["watchRemote"] = "Run it from your wrist",
        ["profilePerEvent"] = "A profile per event type",
        ["dockAlerts"] = "Dock alerts while you're away",
        ["automation"] = "Automate with Shortcuts and AI",
        ["troubleshooting"] = "Find and report problems",
        ["backupPlan"] = "Plan for when something fails",
        ["ministryQuickScripture"] = "Use Quick Scripture",
        ["ministryBibleLayer"] = "Show and hide the Bible layer",
        ["ministryLiveCaptions"] = "Add Live Captions",
        ["ministryDynamicMedia"] = "Route what SnapPresenter sends",
        ["ministryScriptureCallouts"] = "Show spoken scripture call-outs",
        ["ministryMusicAwareness"] = "Pace the cuts to worship music",
        ["ministryVerseNavigation"] = "Step through verses",
        ["ministryWordOnTop"] = "Link WordOnTop",
        ["sportsScorebug"] = "Put the scorebug on program",
        ["sportsScoreSource"] = "Read the score automatically",
        ["sportsClockScore"] = "Run the score and clock",
        ["sportsReplayMarks"] = "Mark a play and replay it",
        ["sportsReviewCall"] = "Review the call",
        ["sportsHighlightReel"] = "Play the highlight reel",
        ["sportsPlayerGraphics"] = "Show a player graphic",
        ["sportsCommercialBreak"] = "Run a commercial break",
        ["sportsSoundPads"] = "Fire a sound pad",
        ["sportsGameCards"] = "Put up Halftime or Final cards",
        ["companionPrompter"] = "Read from a companion camera",
        ["autoDirect"] = "Let Auto-Direct pick the scene",
        ["punchInHits"] = "Punch in and add impact hits",
        ["inviteRemoteGuest"] = "Invite a remote guest",
        ["stageDirectionPhones"] = "Show stage direction on phones",
        ["cameraPlacementMap"] = "Place your cameras on the map",
        ["windowCaptureOverlay"] = "Show a window as an overlay",
        ["creatorsPane"] = "Find your way around Creators",
        ["replaceBackground"] = "Replace your background",
        ["movieReportCutList"] = "Write the report and cut list",
        ["movieCompareTakes"] = "Compare two takes",
        ["movieIsoRecording"] = "Record each camera on its own",
        ["movieColorCorrection"] = "Match your cameras' color",
        ["movieCinematicMoves"] = "Fire a crash zoom or dolly zoom",
        ["movieOnSetMonitoring"] = "Use safe guides and zebras",
        ["movieTimecodeProRes"] = "Set timecode and ProRes",
        ["movieMenuTour"] = "Find the Movie Pack menu",
        ["movieFilmLook"] = "Give a camera a film look",
    };

    // ----------------------------------------------------------------
    private static readonly Dictionary<string, string> Icons = new()
    {
        ["cameras"] = "video.fill",
        ["scenes"] = "rectangle.on.rectangle",
        ["overlays"] = "textformat",
        ["audio"] = "waveform",
        ["outputs"] = "arrow.up.forward.app",
        ["rehearse"] = "play.circle",
        ["scripture"] = "book",
        ["snapPresenter"] = "link",
        ["teleprompter"] = "text.alignleft",
        ["movieTakes"] = "film",
        ["autoSwitcher"] = "arrow.triangle.2.circlepath",
        ["defaultScreen"] = "photo.on.rectangle",
        ["ptzMovement"] = "move.3d",
        ["tourOfScreen"] = "rectangle.inset.filled",
        ["saveProfile"] = "folder.badge.gearshape",
        ["getReadyChecklist"] = "checklist",
        ["streamingDestination"] = "antenna.radiowaves.left.and.right",
        ["preflight"] = "checklist",
        ["goLiveEndSafely"] = "dot.radiowaves.left.and.right",
        ["switchScenesLive"] = "rectangle.on.rectangle",
        ["overlaysLive"] = "square.3.layers.3d",
        ["audioMixerLive"] = "waveform",
        ["phoneCameras"] = "iphone.radiowaves.left.and.right",
        ["cameraDrops"] = "photo.tv",
        ["recordAndStream"] = "record.circle",
        ["reviewRecording"] = "magnifyingglass",
        ["shortcutsPalette"] = "command",
        ["cameraGroups"] = "square.grid.2x2",
        ["transitionsChoose"] = "arrow.triangle.swap",
        ["audioChain"] = "waveform",
        ["streamSync"] = "clock",
        ["multiviewDual"] = "rectangle.portrait.on.rectangle.portrait",
        ["clockTimerTicker"] = "timer",
        ["controlLevels"] = "lock.fill",
        ["remoteProducers"] = "person.2.badge.gearshape",
        ["controlAnotherStudio"] = "macwindow.on.rectangle",
        ["walkieTalkie"] = "dot.radiowaves.left.and.right",
        ["companionModes"] = "crown.fill",
        ["watchRemote"] = "iphone",
        ["profilePerEvent"] = "rectangle.stack",
        ["dockAlerts"] = "bell.badge",
        ["automation"] = "wand.and.stars",
        ["troubleshooting"] = "exclamationmark.triangle",
        ["backupPlan"] = "photo.tv",
        ["ministryQuickScripture"] = "book.fill",
        ["ministryBibleLayer"] = "book",
        ["ministryLiveCaptions"] = "captions.bubble",
        ["ministryDynamicMedia"] = "rectangle.on.rectangle.angled",
        ["ministryScriptureCallouts"] = "megaphone.fill",
        ["ministryMusicAwareness"] = "music.note",
        ["ministryVerseNavigation"] = "arrow.right.circle",
        ["ministryWordOnTop"] = "link",
        ["sportsScorebug"] = "sportscourt",
        ["sportsScoreSource"] = "sportscourt.fill",
        ["sportsClockScore"] = "stopwatch.fill",
        ["sportsReplayMarks"] = "arrow.counterclockwise.circle.fill",
        ["sportsReviewCall"] = "flag.2.crossed.fill",
        ["sportsHighlightReel"] = "film.stack",
        ["sportsPlayerGraphics"] = "person.text.rectangle.fill",
        ["sportsCommercialBreak"] = "pause.rectangle",
        ["sportsSoundPads"] = "speaker.wave.2.fill",
        ["sportsGameCards"] = "play.rectangle",
        ["companionPrompter"] = "text.alignleft",
        ["autoDirect"] = "cursorarrow.motionlines",
        ["punchInHits"] = "bolt.fill",
        ["inviteRemoteGuest"] = "person.2.wave.2",
        ["stageDirectionPhones"] = "arrow.up.forward.circle",
        ["cameraPlacementMap"] = "map",
        ["windowCaptureOverlay"] = "macwindow",
        ["creatorsPane"] = "wand.and.stars",
        ["replaceBackground"] = "person.crop.rectangle",
        ["movieReportCutList"] = "doc.text",
        ["movieCompareTakes"] = "rectangle.on.rectangle",
        ["movieIsoRecording"] = "square.stack.3d.down.right",
        ["movieColorCorrection"] = "paintpalette",
        ["movieCinematicMoves"] = "video",
        ["movieOnSetMonitoring"] = "viewfinder",
        ["movieTimecodeProRes"] = "clock",
        ["movieMenuTour"] = "film",
        ["movieFilmLook"] = "film.stack",
    };

    // ----------------------------------------------------------------
    // The deterministic lessons: every statement is written here.
    // ----------------------------------------------------------------
    private static readonly Dictionary<string, CoachTopic> Generated = new()
    {
        ["tourOfScreen"] = new CoachTopic
        {
            Says = [
                "Let me show you where everything lives. The big picture is Program: exactly what your recording and your viewers get.",
                "Under it you'll see your cameras. On the right, a column of tabs, called the rail, opens panels beside it."],
            Steps = [
                "Program is the large picture. When you record or go live, a badge appears in its upper-right corner.",
                "Below it, the camera strip shows every camera as a small picture, in rows such as Fixed Cameras and Companion Cameras. The audio meters sit beside it.",
                "The rail on the right has the tabs Scenes, Overlays, Cameras, AutoSwitcher, Media and Record / Broadcast. Click one and its panel opens in the tray.",
                "To set up a shot off air, choose Live ▸ Preview Window…. Nothing there reaches Program until you send it."],
            Actions = [
                new CoachTopicAction("Open Scenes", "panel:scenes", primary: true)],
            Footnote = "Don't see Preview Window? Choose View ▸ Controls ▸ More to show more of the menus.",
        },

        ["saveProfile"] = new CoachTopic
        {
            Says = ["A profile is your whole setup in one file: scenes, overlays and settings. Save one once your rig works the way you like, and you can come back to it any Sunday."],
            Steps = [
                "Choose File ▸ Save Profile As….",
                "Type a name you'll recognize, such as the name of your campus, and click Save.",
                "Later, choose Setup ▸ Manage Profiles… to see every profile, then select one and click Load or Save."],
            Actions = [
                new CoachTopicAction("Open Profiles", "tray:profiles", primary: true)],
            Footnote = "File ▸ Save Profile As… and Manage Profiles… show at the More and Full control levels. Choose View ▸ Controls ▸ More if you don't see them.",
        },

        ["getReadyChecklist"] = new CoachTopic
        {
            Says = ["Get Ready is a checklist that looks at your rig for you. It's the quickest way to find out what's missing before you record or go live."],
            Steps = [
                "Choose Setup ▸ Get Ready Checklist….",
                "Look down the rows: Audio Source, Cameras, Default Screen & Fallbacks, Media Location, Streaming Setup and Record / Broadcast. Each one says Ready, Check or Action.",
                "Expand a row that needs attention and fix it right there.",
                "A row you don't need can be set aside with “It's fine — skip this step”."],
            Actions = [
                new CoachTopicAction("Open Get Ready", "tray:getReadyChecklist", primary: true)],
            Footnote = "When every row is ready, the checklist says you're ready to record / broadcast.",
        },

        ["streamingDestination"] = new CoachTopic
        {
            Says = [
                "A destination is the place your stream goes, such as YouTube or Facebook. Set it up once and it's ready every week.",
                "This only prepares it. Nothing goes live until you start streaming yourself."],
            Steps = [
                "In Streaming settings, find Streaming Destinations and click Add Your First Destination.",
                "Pick your platform in Add Streaming Destination.",
                "Follow the steps for it. For a stream key, copy the Stream URL and the Stream key from your platform's dashboard and paste them in.",
                "Back in the Record / Broadcast panel, your destination should read Ready."],
            Actions = [
                new CoachTopicAction("Open Streaming", "settings:streaming", primary: true)],
            Footnote = "Paste the stream key, not the server address. The key is the shorter secret code.",
            HasCheck = true,
        },

        ["preflight"] = new CoachTopic
        {
            Says = ["Five minutes before you go live, check three things: the checklist, your disk space and your cameras."],
            Steps = [
                "Open Setup ▸ Get Ready Checklist… and clear any row marked Action or Check.",
                "Look at the camera strip. Every camera you plan to use should show a moving picture.",
                "Choose Live ▸ Show Default Screen to see your fallback picture, then choose it again to return to your cameras.",
                "Make sure the Record / Broadcast panel shows a recording Folder and a destination marked Ready."],
            Actions = [
                new CoachTopicAction("Open Get Ready", "tray:getReadyChecklist", primary: true),
                new CoachTopicAction("Open Health Charts", "tray:metricsCharts")],
            Footnote = "At the Full control level, File ▸ Health Charts… (⌃⌘H) charts disk space. It falls while you record, and the recording stops if it reaches zero.",
            HasCheck = true,
        },

        ["goLiveEndSafely"] = new CoachTopic
        {
            Says = ["Going live is always your decision. Start it from the Record / Broadcast panel, and end it the same way."],
            Steps = [
                "Open Record / Broadcast. Under Stream Online, you can type a Title viewers see. Leave it blank to use today's date.",
                "Click Start Streaming. The Status line and timer tell you when you're Live.",
                "To finish, choose Live ▸ Stop Broadcast (⇧⌘G). It fades Program to black, then stops the stream.",
                "The Stop Streaming button in the panel stops at once, with no fade."],
            Actions = [
                new CoachTopicAction("Open Record / Broadcast", "panel:broadcast", primary: true)],
            Footnote = "At the Full control level, Stop fade in Settings ▸ Streaming sets how long the fade takes.",
        },

        ["switchScenesLive"] = new CoachTopic
        {
            Says = ["During a service you'll switch scenes without looking away from the room. There are two quick ways."],
            Steps = [
                "In the Scenes panel, click a scene's play button. Its help says “Put this scene on the program”.",
                "Or press the letter key shown in the badge on the scene's row. Click the badge to choose a different key.",
                "Number keys 1 to 9 cut to cameras, not scenes.",
                "Double-clicking a scene opens it for editing. It doesn't put it on air."],
            Actions = [
                new CoachTopicAction("Open Scenes", "panel:scenes", primary: true)],
            Footnote = "Key badges on scene rows show at the More and Full control levels.",
        },

        ["overlaysLive"] = new CoachTopic
        {
            Says = ["Names, logos and announcements go on and off with a single click or key while you're on air."],
            Steps = [
                "In the Overlays panel, click the eye beside an overlay to show it on the program. Click it again to hide it.",
                "The eye is dimmed when an overlay isn't in the scene that's on air. Add it to the scene first.",
                "Each overlay can have a key. Click the key badge to assign one, then press that key to show or hide it.",
                "To clear everything at once, choose Live ▸ Hide All Overlays (⇧⌘H)."],
            Actions = [
                new CoachTopicAction("Open Overlays", "panel:overlays", primary: true)],
            Footnote = "Scenes and overlays share the same letter keys. If both use a key, the scene wins. At the More level, ⌘L opens Quick Lower Third and ⇧⌘S shows all overlays.",
        },

        ["audioMixerLive"] = new CoachTopic
        {
            Says = ["Once you're live, you mostly need three things: the master level, a quick mute and knowing who hears what. The Audio Mixer covers all three."],
            Steps = [
                "Drag the master fader beside the camera strip to change the level. Double-click it to mute.",
                "Or choose Live ▸ Audio ▸ Mute (⇧⌘M). Click the meter to open the Audio Mixer.",
                "In the mixer, click STREAM to silence only the people watching online. RECORDING mutes the whole mix, including the recording.",
                "THIS MAC is your monitoring. Click it to silence this Mac's speakers. It doesn't change what viewers hear."],
            Actions = [
                new CoachTopicAction("Open Audio Mixer", "tray:audioMixer", primary: true)],
            Footnote = "If this Mac's own microphone is live, use headphones. The microphone can hear the speakers and howl.",
        },

        ["phoneCameras"] = new CoachTopic
        {
            Says = ["An iPhone or iPad can be a camera on your team. You pair it once, and it shows up in the camera strip."],
            Steps = [
                "Install PelvaLia Companion App on the phone or tablet.",
                "Open Companion Cameras settings here. The server should say Server Running.",
                "On the phone, open the app and tap Connect to PelvaLia.",
                "Back here, find it under Pending Requests and click Accept. It's assigned to Group C."],
            Actions = [
                new CoachTopicAction("Open Companion Cameras", "settings:companionDevices", primary: true)],
            Footnote = "If the phone can't find this Mac, check that Companion Cameras settings say Server Running.",
            HasCheck = true,
        },

        ["cameraDrops"] = new CoachTopic
        {
            Says = ["Cameras sometimes drop out mid-service. A Default Screen means your viewers see a clean picture instead of black while you sort it out."],
            Steps = [
                "In Default Screen settings, click Choose… beside Media File and pick an image or video.",
                "Set Minimum FPS. Cameras that fall below it show the default screen instead.",
                "To show it yourself, choose Live ▸ Show Default Screen. It stays on Program until you choose it again.",
                "If a camera doesn't come back, choose Setup ▸ Troubleshooting ▸ Reset Camera Connections."],
            Actions = [
                new CoachTopicAction("Open Default Screen", "settings:defaultScreen", primary: true)],
            Footnote = "Default Screen settings show at the More and Full control levels.",
            HasCheck = true,
        },

        ["recordAndStream"] = new CoachTopic
        {
            Says = ["Always keep a recording of the service, even while you stream. If the internet fails, you still have the file."],
            Steps = [
                "In Record / Broadcast, look under Save a Recording and check the Folder line shows where files will go.",
                "Click Start Recording (⌘R). A running timer appears.",
                "Start streaming as usual. The recording and the stream each have their own button.",
                "At the end, click Stop Recording (⇧⌘R) as well as stopping the stream."],
            Actions = [
                new CoachTopicAction("Open Record / Broadcast", "panel:broadcast", primary: true)],
            Footnote = "Change Folder… and Recording Settings are at the More and Full control levels.",
        },

        ["reviewRecording"] = new CoachTopic
        {
            Says = ["After the service, your recording is waiting in your recording folder. You can find it in the Finder, or search for it by what was said."],
            Steps = [
                "In Record / Broadcast, click the Show in Finder icon beside Folder.",
                "Or choose File ▸ Find a Recording and type a word or phrase from the service.",
                "In the results, use the button that shows the recording in the Finder.",
                "New recordings missing from the list? Click the button that reads the recordings folder again."],
            Actions = [
                new CoachTopicAction("Find a Recording", "tray:recordingArchive", primary: true)],
            Footnote = "Searching by what was said works for recordings made with Live Captions running.",
        },

        ["shortcutsPalette"] = new CoachTopic
        {
            Says = [
                "Your hands are busy during a service, so I'll show you the fast ways in. The Command Palette finds almost anything by name.",
                "The Command Palette needs the More or Full control level."],
            Steps = [
                "Press ⌘K to open the Command Palette, then type what you want, such as a scene, a camera or a setting.",
                "Press 1 to 9 to switch to the camera whose preview shows that number. ⇧1 to ⇧9 reach the next nine.",
                "Press ⌘1 to ⌘9 to mute or unmute that camera.",
                "Press ⇧⌘E to step to the next control level."],
            Actions = [
                new CoachTopicAction("Open Command Palette", "palette", primary: true)],
            Footnote = "Other keys: ⌘L is Quick Lower Third and ⇧⌘H hides every overlay.",
        },

        ["cameraGroups"] = new CoachTopic
        {
            Says = [
                "Cameras can sit in four groups, A, B, C and D. Each group has its own color, and the AutoSwitcher uses them to decide how much air time each one gets.",
                "A group is a role, such as wide shots, close shots or the band. Group Mix sets each group's share of the air time."],
            Steps = [
                "Choose Live ▸ Cameras, then your camera's name, then Assign to Group (More or Full).",
                "Pick A, B, C or D. Unassign takes it back out.",
                "Open the AutoSwitcher panel and find the Camera Group Mix card.",
                "Drag the A, B and D dials. C fills the rest automatically."],
            Actions = [
                new CoachTopicAction("Open Cameras", "panel:cameras", primary: true),
                new CoachTopicAction("Open AutoSwitcher", "panel:autoSwitcher")],
            Footnote = "A camera whose group is at 0% in the Group Mix can't be put on deck.",
            HasCheck = true,
        },

        ["transitionsChoose"] = new CoachTopic
        {
            Says = [
                "A transition is how the picture gets from one scene to the next. A cut or a short crossfade covers almost everything.",
                "Set one default for the whole show, then give a single scene its own when it earns it."],
            Steps = [
                "Open Settings ▸ General and find Transitions (More or Full).",
                "Pick the Default Transition and set the Crossfade Duration.",
                "For one scene, open the Scenes panel, select the scene, and open its Transition card.",
                "Choose a Type, or leave it on Default, and set the Duration."],
            Actions = [
                new CoachTopicAction("Open Transition Settings", "settings:general", primary: true),
                new CoachTopicAction("Open Scenes", "panel:scenes")],
            Footnote = "Long transitions read as hesitation on a stream. Under half a second is usually right. A Stinger is the exception: it plays your own video sting, for as long as the video runs.",
        },

        ["audioChain"] = new CoachTopic
        {
            Says = [
                "Each input has a chain of effects, including Low Cut for rumble and Noise Gate for the gaps between words.",
                "Set It for Me listens to your room, then sets the chain for you. Nothing is kept until you press Use Settings."],
            Steps = [
                "Open the Audio mixer and open FX on your main input.",
                "Under Set it for me, press Set It for Me, then speak and play music as you would in a service.",
                "Read what it heard, then press Use Settings. Compare Original lets you hear the difference first.",
                "Press Analyze Audio any time to listen again."],
            Actions = [
                new CoachTopicAction("Open Audio Mixer", "tray:audioMixer", primary: true)],
            Footnote = "You can also switch Low Cut and Noise Gate on or off under Live ▸ Audio ▸ Filters (More or Full).",
            HasCheck = true,
        },

        ["streamSync"] = new CoachTopic
        {
            Says = [
                "Cameras don't all arrive at the same moment. While you stream, I hold every camera back to match the slowest one and delay the sound by the same amount.",
                "That keeps lips and voices together for viewers. The stream runs a little behind live, but your camera tiles stay live."],
            Steps = [
                "Open Settings ▸ Streaming and find Picture and Sound (More or Full).",
                "Keep Line up cameras and sound on.",
                "Hold back at most limits how far the stream is held for a very late camera.",
                "If lips still look early or late on the stream, move Sound fine-tune later (+) or earlier (−)."],
            Actions = [
                new CoachTopicAction("Open Streaming Settings", "settings:streaming", primary: true)],
            Footnote = "Settings ▸ Video has Maximum Camera Delay for phone cameras whose picture arrives late.",
        },

        ["multiviewDual"] = new CoachTopic
        {
            Says = [
                "The Multiview row shows every camera at once, small, under your camera previews. It's for watching, not for switching.",
                "Dual Program builds a vertical 9:16 twin of a scene, so one service can feed a landscape and a portrait output at the same time."],
            Steps = [
                "Click the Multiview pill under the camera previews to show or hide the row.",
                "To pair a scene, select it, then choose Live ▸ Scenes ▸ Vertical Counterpart (More or Full).",
                "Reframe the vertical scene by hand, the way you would any scene."],
            Actions = [
                new CoachTopicAction("Open Scenes", "panel:scenes", primary: true)],
            Footnote = "Unpairing keeps the vertical scene. Delete it separately if you don't want it.",
            HasCheck = true,
        },

        ["clockTimerTicker"] = new CoachTopic
        {
            Says = [
                "A Clock & Timer overlay shows the time of day, a timer that counts up, or a countdown. A countdown to the scheduled broadcast follows your start time, so the graphic and the platform agree.",
                "A Ticker is a crawl along the bottom or top of the program, with lines you type."],
            Steps = [
                "Open the Overlays panel and press Add Overlay (More or Full).",
                "Choose Clock & Timer, then pick what it Shows.",
                "Use Start, Stop, Reset and Restart in its editor to run a timer or countdown.",
                "For a crawl, add a Ticker overlay instead, then press Add Line for each message."],
            Actions = [
                new CoachTopicAction("Add an Overlay", "tray:createOverlay", primary: true)],
            Footnote = "Once a Ticker exists, Live ▸ Overlays ▸ Ticker switches it on and off.",
            HasCheck = true,
        },

        ["controlLevels"] = new CoachTopic
        {
            Says = [
                "Controls decide how much of PelvaLia you see. Basic is for volunteers: record, stream and run a service. More adds scenes, overlays, cameras, audio and switching. Full adds every setting and diagnostics.",
                "The level is saved with the active profile. You can also lock a profile to Basic with a passcode."],
            Steps = [
                "Choose View ▸ Controls, then Basic, More or Full.",
                "Or click ‹ in a pane's header to show more, and › to narrow the tray.",
                "To lock it, open Settings ▸ General ▸ Behavior, type a passcode and press Save Passcode.",
                "Then turn on Lock this profile to Basic and switch to Basic."],
            Actions = [
                new CoachTopicAction("Open General Settings", "settings:general", primary: true)],
            Footnote = "A locked volunteer can't leave Basic without the passcode.",
        },

        ["remoteProducers"] = new CoachTopic
        {
            Says = [
                "A Remote Producer runs your studio from a browser, anywhere. You choose what each producer may do, and you can change it later.",
                "Their picture and commands are end-to-end encrypted."],
            Steps = [
                "Open Settings ▸ Control Room (Remote) and find Control (More or Full).",
                "Set What new producers may do, then press Send Invite Link.",
                "Press Link with a Producer and swap numbers once. After that they reconnect by themselves.",
                "Turn on Connect when PelvaLia opens so the producers can do the rest."],
            Actions = [
                new CoachTopicAction("Open Control Room Settings", "settings:general", primary: true),
                new CoachTopicAction("Open Control Room", "controlRoom")],
            Footnote = "The Control Room button on the rail is where you message your producers with text and pictures.",
            HasCheck = true,
        },

        ["controlAnotherStudio"] = new CoachTopic
        {
            Says = [
                "This Mac can run another studio's PelvaLia as a producer. The other studio takes over this window while your own keeps running underneath.",
                "You pair once by swapping numbers with the other studio."],
            Steps = [
                "Choose File ▸ Control Another Studio…",
                "Type the studio's number (add your name if asked), then press Connect. They type yours and press Connect too.",
                "Use the bar at the top to switch between This Studio and the other one.",
                "Right-click the other studio's button for Disconnect and Forget This Studio."],
            Actions = [
                new CoachTopicAction("Open Control Settings", "settings:general", primary: true)],
            Footnote = "While the other studio shows, your own studio's keys don't cut or mute here.",
            HasCheck = true,
        },

        ["walkieTalkie"] = new CoachTopic
        {
            Says = [
                "Every phone camera is also an intercom. Hold the walkie button on its tile to talk, and let go to stop.",
                "What you say is transcribed into a message log, so an operator in a loud room can read it."],
            Steps = [
                "Find the walkie button at the bottom left of a phone camera's tile.",
                "Hold it to talk. A short click opens that camera's messages instead.",
                "A blue dot on the button means there's an unread message."],
            Actions = [
                new CoachTopicAction("Open Messages", "tray:walkieMessages", primary: true)],
            Footnote = "Keep it short: a camera name and one instruction carries best over a headset.",
        },

        ["companionModes"] = new CoachTopic
        {
            Says = [
                "When a phone connects, it asks for what it wants to be: a Camera, an Audio Source, a Tally Monitor that shows who is live and who is next, or a Master Mode phone that can switch, record and stream.",
                "Nothing changes until you press Allow, and you can switch any mode off later."],
            Steps = [
                "When the approval box appears, tick the modes you want, then press Allow.",
                "Open the phone's camera settings to find a switch for each mode. Turn one off to take it back.",
                "A Master Mode phone shows a crown on its tile. Choose Live ▸ Cameras ▸ Revoke Master Mode to take control back."],
            Actions = [
                new CoachTopicAction("Open Companion Settings", "settings:companionDevices", primary: true)],
            Footnote = "Give Master Mode to one person only. Two people cutting the same show fight each other.",
        },

        ["watchRemote"] = new CoachTopic
        {
            Says = [
                "The PelvaLia companion app on an iPhone has an Apple Watch app. It reaches me through the phone, using Master Mode.",
                "So on this Mac there's nothing new to turn on: the phone just has to be allowed as a Master Mode phone."],
            Steps = [
                "Install the companion app on the iPhone and add its Watch app.",
                "Connect the phone to this Mac and press Allow with Master Mode ticked.",
                "On the Watch, use its pages for cameras, scenes, overlays and score."],
            Actions = [
                new CoachTopicAction("Open Companion Settings", "settings:companionDevices", primary: true)],
            Footnote = "Choose Live ▸ Cameras ▸ Revoke Master Mode when the service is over.",
        },

        ["profilePerEvent"] = new CoachTopic
        {
            Says = [
                "A profile keeps your scenes, overlays and settings together. Make one for Sunday, one for a wedding, one for a concert, and load the right one in a click.",
                "The control level is saved with each profile too."],
            Steps = [
                "Set the show up the way you want it for that event.",
                "Choose File ▸ Save Profile As… and name it (More or Full).",
                "Next time, choose File ▸ Open Recent, or Setup ▸ Manage Profiles… to load, duplicate or rename."],
            Actions = [
                new CoachTopicAction("Open Profiles", "tray:profiles", primary: true)],
            Footnote = "Save Current to This Profile in the Profiles list updates one you already made.",
            HasCheck = true,
        },

        ["dockAlerts"] = new CoachTopic
        {
            Says = [
                "If you switch to another app mid-service, I can still get your attention. I bounce the Dock icon and post a notification when something needs you.",
                "This only happens while you're recording or broadcasting and another app is in front. Requests and errors bounce until you come back; warnings bounce once."],
            Steps = [
                "Open Settings ▸ General and find Behavior.",
                "Choose Bounce Dock Icon When Something Needs You.",
                "Choose Show Notifications When Something Needs You."],
            Actions = [
                new CoachTopicAction("Open General Settings", "settings:general", primary: true)],
        },

        ["automation"] = new CoachTopic
        {
            Says = [
                "The Shortcuts app can run PelvaLia for you: Start Broadcast, Stop Broadcast, Start Recording, Stop Recording, Switch Camera, Activate Scene and Get Service Status.",
                "Build a Start Sunday Service shortcut once, then run it from a keyboard key or at a set time. Going on air still needs permission, and every action is logged."],
            Steps = [
                "Open the Shortcuts app and add a PelvaLia action to a new shortcut.",
                "At Full controls, Setup ▸ AI Director… (⇧⌘D) lets you type an instruction for the cameras.",
                "The AI Director needs your Anthropic API key. End stops it at any time."],
            Actions = [
                new CoachTopicAction("Open AI Director", "aiDirector")],
            Footnote = "Try the Director on a rehearsal first. A wrong cut is easy to fix, but not on air.",
        },

        ["troubleshooting"] = new CoachTopic
        {
            Says = [
                "When something looks wrong, start with the Get Ready Checklist. It tells you what's working right now.",
                "If a camera has gone quiet, the Setup menu has two quick fixes. If you can't fix it, send me the details."],
            Steps = [
                "Run the Get Ready Checklist before every service.",
                "Choose Setup ▸ Refresh NDI Sources, or Setup ▸ Reset Camera Connections if a picture is stuck.",
                "At Full controls, Health Charts (⌃⌘H) shows whether a problem has been building.",
                "Choose Help ▸ Send Feedback…, pick Bug Report, and type or speak what happened."],
            Actions = [
                new CoachTopicAction("Open Checklist", "tray:getReadyChecklist", primary: true),
                new CoachTopicAction("Open Health Charts", "tray:metricsCharts")],
        },

        ["backupPlan"] = new CoachTopic
        {
            Says = [
                "Plan for a failure before Sunday. If the live picture is lost, the program holds the last good picture, then dissolves to your Default Screen.",
                "PelvaLia saves your setup as you work, and keeps two earlier copies of its settings file in case one is damaged."],
            Steps = [
                "Choose a picture or video in Settings ▸ Default Screen (More or Full).",
                "In Settings ▸ AutoSwitcher, Fallback to Default Screen sets Hold Last Frame and Dissolve.",
                "To go there on purpose, choose Live ▸ Recording & Broadcast ▸ Show Default Screen.",
                "Save a profile after any big change so you have something to return to."],
            Actions = [
                new CoachTopicAction("Open Default Screen Settings", "settings:defaultScreen", primary: true)],
            Footnote = "At Full controls, Settings ▸ Streaming ▸ Keep reconnecting for redials a dropped destination so the same live event resumes.",
            HasCheck = true,
        },

        ["ministryQuickScripture"] = new CoachTopic
        {
            Says = ["When a verse comes up that you didn't plan for, Quick Scripture puts it on the program in a few seconds."],
            Steps = [
                "Press ⌘S, or open the Ministry Pack menu and choose Quick Scripture Entry…",
                "Type a reference, like John 3:16 or Jn 3:16.",
                "Pick a Version.",
                "Click Show Now."],
            Actions = [
                new CoachTopicAction("Open Quick Scripture", "tray:quickScripture",
                    primary: true)],
            Footnote = "Prepare saves a reference for later without showing it.",
        },

        ["ministryBibleLayer"] = new CoachTopic
        {
            Says = ["The Bible layer is the Scripture overlay your verses appear on. One switch shows it or hides it."],
            Steps = [
                "Open Ministry on the left rail.",
                "In the Scripture card, click Show Bible Layer or Hide Bible Layer. Or press ⌥⌘S.",
                "No button? You have no Scripture overlay yet. Choose Add Scripture Overlay… in the Ministry Pack menu."],
            Actions = [
                new CoachTopicAction("Open Ministry", "tray:ministry",
                    primary: true)],
        },

        ["ministryLiveCaptions"] = new CoachTopic
        {
            Says = ["Live Captions turns what's being said into words on your program, as it happens. It's an overlay, so you place it like any other."],
            Steps = [
                "Open the Create New Overlay pane and pick Live Captions as the type.",
                "Click Create.",
                "In its editor, open the Engine card and make sure Captions Enabled is on.",
                "Pick the Language you speak in the same card."],
            Actions = [
                new CoachTopicAction("Create Overlay", "tray:createOverlay",
                    primary: true),
                new CoachTopicAction("Captions Settings", "settings:liveCaptions")],
            Footnote = "Settings ▸ Live Captions holds the shared vocabulary, so names it keeps getting wrong come out right.",
            HasCheck = true,
        },

        ["ministryDynamicMedia"] = new CoachTopic
        {
            Says = [
                "Dynamic Media is the one overlay that shows what SnapPresenter and WordOnTop send: text, images and video.",
                "You choose where each kind lands. A new push replaces the one before it."],
            Steps = [
                "Open the Overlays panel and open the Dynamic Media overlay. No such overlay? Add one with Add Overlay.",
                "Under Dynamic Media Routing, set Images and video and Text to Full Screen, Side Screen or Lower Third.",
                "Pick a Design."],
            Actions = [
                new CoachTopicAction("Open Overlays", "panel:overlays", primary: true)],
            Footnote = "AutoScripture always uses Lower Third.",
        },

        ["ministryScriptureCallouts"] = new CoachTopic
        {
            Says = ["When the speaker names a verse out loud, I can put it up for you. Call-outs sent from SnapSermons, WordOnTop or SnapPresenter work the same way."],
            Steps = [
                "Open Settings ▸ Scripture Auto-Display.",
                "Under Listen For, turn on Call-outs.",
                "Under Display, set Show it to As soon as it’s recognized, When it’s being read, or When I confirm it."],
            Actions = [
                new CoachTopicAction("Open Scripture Settings", "settings:scriptureAutoDisplay",
                    primary: true)],
            Footnote = "King James Version only. When a reference is waiting for you, a Display button for it appears in Ministry.",
        },

        ["ministryMusicAwareness"] = new CoachTopic
        {
            Says = ["Music Awareness lets the AutoSwitcher on program cut with the beat during a song. Voice listens for the tempo; Sync follows your taps."],
            Steps = [
                "Open Ministry and find the Music Awareness card.",
                "Turn on the On switch. The scene on program needs an AutoSwitcher.",
                "Choose how it listens with Listen By.",
                "Turn on On for Songs to have it start and stop with the music."],
            Actions = [
                new CoachTopicAction("Open Ministry", "tray:ministry", primary: true)],
            Footnote = "The Pacing section in the card tunes how often it cuts.",
            HasCheck = true,
        },

        ["ministryVerseNavigation"] = new CoachTopic
        {
            Says = ["With a verse on the program, you can move to the next or the one before without typing anything."],
            Steps = [
                "In Ministry, click Next or Previous in the Scripture card.",
                "Or press the period key for the next verse and the comma key for the previous one. The right and left arrows do the same while a verse is live.",
                "Prefer the palette? Press ⌘K and search for Next Scripture or Previous Scripture."],
            Actions = [
                new CoachTopicAction("Open Ministry", "tray:ministry", primary: true)],
            Footnote = "The keys step aside while you're typing in a text field.",
        },

        ["ministryWordOnTop"] = new CoachTopic
        {
            Says = ["WordOnTap on a phone and WordOnTop on an iPad can send a verse from the pulpit straight to this Mac."],
            Steps = [
                "Open Ministry and find the WordOnTap · WordOnTop card.",
                "Click Look for WordOnTop while the app is open on your phone or iPad.",
                "Wait for the chip to read Linked."],
            Actions = [
                new CoachTopicAction("Open Ministry", "tray:ministry", primary: true),
                new CoachTopicAction("Ministry Settings", "settings:snapPresenter")],
            Footnote = "A verse you send lands here ready to show.",
            HasCheck = true,
        },

        ["sportsScorebug"] = new CoachTopic
        {
            Says = ["The scorebug is the score graphic on your program. Turn it on, pick a corner and pick a look."],
            Steps = [
                "Open Sports on the left rail. In the Scoreboard card, turn on Scorebug.",
                "Choose its corner with the menu beside the switch.",
                "Pick a style with the menu on the right, or open Settings ▸ Sports and click Scorebug Builder… to design your own.",
                "Set both team colors under Teams in Settings ▸ Sports."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true),
                new CoachTopicAction("Sports Settings", "settings:sports")],
            Footnote = "Every style recolors itself to your two team colors.",
            HasCheck = true,
        },

        ["sportsScoreSource"] = new CoachTopic
        {
            Says = ["You don't have to type every point. PelvaLia can read the venue's scoreboard from a camera, or a fencing scoring machine over the network."],
            Steps = [
                "Open Settings ▸ Sports.",
                "For a venue board: under Scoreboard Camera Reader, turn on Read the venue's scoreboard from a camera, choose the Venue and Camera, then draw a box round each field with Edit Boxes…",
                "For fencing: under Fencing Scoring Machine (Network), turn on Read the scoring machine over the network and enter the Machine address."],
            Actions = [
                new CoachTopicAction("Open Sports Settings", "settings:sports", primary: true)],
            Footnote = "A scoring machine, the scorekeeper and your own scoring always outrank the camera reader.",
        },

        ["sportsClockScore"] = new CoachTopic
        {
            Says = ["The Scoreboard card is your scorekeeping desk. What it shows follows the sport you chose: a clock where the sport has one, and a period control only where the sport has periods."],
            Steps = [
                "Tap the + buttons under a team to add points, or the minus button to take one away.",
                "Use the play button to start and stop the clock. Type a time like 12:00 into the m:ss box and press Return to set it.",
                "Where the sport has periods, the plus and minus beside the period move to the next or previous one."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true)],
            Footnote = "The stepper beside the clock adds or takes off a second. Shift makes it a tenth, Option makes it ten seconds.",
        },

        ["sportsReplayMarks"] = new CoachTopic
        {
            Says = ["Mark a play as it happens, then play it back on program in a moment. Everything is in the Sports Pack menu, and it has keys."],
            Steps = [
                "When the play starts, click Mark Start or press ⌃⌥W. Option-click, or ⌃⌥⇧G, marks without cutting.",
                "When it ends, click Mark End or press ⌃⌥E.",
                "Click Replay End or press ⌃⌥Y to play from a few seconds before the End. Replay Start, ⌃⌥⇧R, plays from the beginning."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true)],
            Footnote = "In fencing, the Mark Start button reads Fence!",
            HasCheck = true,
        },

        ["sportsReviewCall"] = new CoachTopic
        {
            Says = ["When a play is challenged, Play Review sends it to a Review Station and keeps count of the challenges each team has left."],
            Steps = [
                "Open Sports and find the Play Review card.",
                "Click a team's Challenge, or Official Review when the officials call for one.",
                "Follow the clock and the steps the card shows until the ruling is in."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true)],
            Footnote = "No Review Station connected? On a tablet's tile, choose Sports ▸ Allow Review Station.",
        },

        ["sportsHighlightReel"] = new CoachTopic
        {
            Says = ["The Highlight Reel plays every replay you've saved this event, oldest first, back to back."],
            Steps = [
                "Mark and save a few plays first.",
                "Open the Sports Pack menu and choose Play Highlight Reel, or click Highlight Reel in the Saved Replays card."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true)],
            Footnote = "Game Archive… in the same menu keeps every game's clips and chapters.",
        },

        ["sportsPlayerGraphics"] = new CoachTopic
        {
            Says = ["Put a name to the number. Type a short code and the player's graphic goes to program."],
            Steps = [
                "Fill in your teams and rosters in Team Library… under Settings ▸ Sports.",
                "In Sports, open the Player Graphics card and type a code like HL23 for a home lower third, or AR35 for an away full reveal.",
                "Click Show. Or open the Roster and click Lower Third or Reveal beside a player."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true),
                new CoachTopicAction("Sports Settings", "settings:sports")],
            Footnote = "VS shows both teams and BOX shows the box score.",
        },

        ["sportsCommercialBreak"] = new CoachTopic
        {
            Says = ["A commercial break takes the game off while play stops, shows sponsors and commercials, then brings you back."],
            Steps = [
                "Add your sponsors first. Open the Sports Pack menu, choose Sponsor Manager…, and click Add a Sponsor.",
                "In Sports, open the Game Flow card and click Commercial Break.",
                "Click Back to Live when play resumes."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true),
                new CoachTopicAction("Sponsor Manager", "sponsors")],
            Footnote = "Sponsors take turns by their promised appearances first, then by weight.",
        },

        ["sportsSoundPads"] = new CoachTopic
        {
            Says = ["Sound pads play a clip, like a horn or a cheer, straight into the program mix with one tap."],
            Steps = [
                "In Sports, open the Sound Pads card.",
                "Tap a pad to play it. Tap it again to stop.",
                "Right-click a pad to Rename…, Change Sound… or Hide Pad. The last tile adds a sound of your own."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true)],
            Footnote = "Settings ▸ Sports has a Sound Pads section for the rest.",
        },

        ["sportsGameCards"] = new CoachTopic
        {
            Says = ["Timeout, Halftime and Final each have a card for the program. You can look at one before it goes up."],
            Steps = [
                "In Sports, open the Game Flow card and click Timeout, Halftime or Final.",
                "To see it first, turn on Preview before Take in Settings ▸ Sports. A click then shows a preview with Take and Cancel.",
                "When play resumes, click the play button in the card's header to take the card down."],
            Actions = [
                new CoachTopicAction("Open Sports", "tray:sports", primary: true),
                new CoachTopicAction("Sports Settings", "settings:sports")],
            Footnote = "Final asks you to confirm before it goes up.",
        },

        ["companionPrompter"] = new CoachTopic
        {
            Says = ["With Follow Speech on, the script scrolls as the speaker reads. Every connected companion camera shows the same lines the Mac shows."],
            Steps = [
                "Click Creators on the right edge, then Open in the Teleprompter card.",
                "Choose Paste Script or Load Script….",
                "Back in the Creators pane, switch on Follow Speech."],
            Actions = [
                new CoachTopicAction("Open Creators", "tray:creators", primary: true)],
            Footnote = "The phones update on their own while a companion is connected. Settings > Companion Cameras > Teleprompter on Companions sets how often.",
        },

        ["autoDirect"] = new CoachTopic
        {
            Says = ["Auto-Direct takes the scene that matches what you're doing: your screen while you demo, your camera while you talk."],
            Steps = [
                "Click Creators on the right edge and find the Auto-Direct card.",
                "Pick a scene for Talking and one for Demo.",
                "Switch on Auto-Direct."],
            Actions = [
                new CoachTopicAction("Open Creators", "tray:creators",
                    primary: true)],
            Footnote = "Follow My Gaze cuts to the camera you're facing while you talk. It's in the same card.",
            HasCheck = true,
        },

        ["punchInHits"] = new CoachTopic
        {
            Says = ["One press gives you a punch-in on the live camera, or a flash, a camera hit or a freeze on the whole program."],
            Steps = [
                "Click Creators on the right edge and find Punch In and Hits.",
                "Press Punch In, or ⌃⌥P from anywhere.",
                "Try Flash (⌃⌥F), Hit (⌃⌥K) or Freeze (⌃⌥Z). Press Freeze again to let go.",
                "Option-click any button to change its length and strength."],
            Actions = [
                new CoachTopicAction("Open Creators", "tray:creators",
                    primary: true)],
            Footnote = "The same hits are in the Live menu under Camera Effects.",
        },

        ["inviteRemoteGuest"] = new CoachTopic
        {
            Says = ["A remote guest joins from a browser and shows up as a second row of previews under your cameras. I'll walk you through the invite."],
            Steps = [
                "Click Creators on the right edge and switch on Guest Row.",
                "Click the Add guest tile, then right-click the new tile.",
                "Choose Invite — Share Link and send them the link or QR code.",
                "When they join, right-click their tile and choose Move to Green Room, then Put On Screen."],
            Actions = [
                new CoachTopicAction("Open Creators", "tray:creators",
                    primary: true)],
            Footnote = "The Remote Guests card says whether the guest server is connected. Tiles stay empty until it is.",
            HasCheck = true,
        },

        ["stageDirectionPhones"] = new CoachTopic
        {
            Says = ["Stage Direction shows every companion screen which camera is live, which is next, and how long they have. Presenters always know where to look."],
            Steps = [
                "Connect a companion camera.",
                "Click Creators on the right edge and find the Stage Direction card.",
                "It reads Sending to your companion screens once a phone is connected."],
            Actions = [
                new CoachTopicAction("Open Creators", "tray:creators",
                    primary: true),
                new CoachTopicAction("Companion Settings", "settings:companionDevices")],
            Footnote = "There's no switch to flip. Stage Direction runs by itself whenever a companion camera is connected.",
        },

        ["cameraPlacementMap"] = new CoachTopic
        {
            Says = ["Tell me where each camera sits and which way it points. Presenters then get look-left and look-right cues."],
            Steps = [
                "Open the placement map with the button below, or press ⇧⌘K.",
                "Drag each camera from Not on the plan onto the map. The arrow is where it points.",
                "Set where the Presenter stands. Every glance cue is measured from there."],
            Actions = [
                new CoachTopicAction("Open Placement Map", "cameraPlacement",
                    primary: true)],
            Footnote = "One square on the map is one meter, and the Mac is the starting point.",
            HasCheck = true,
        },

        ["windowCaptureOverlay"] = new CoachTopic
        {
            Says = ["A Window Capture overlay puts one app's window on screen as a layer, like a slide deck or a browser."],
            Steps = [
                "Open Create New Overlay and choose Window Capture.",
                "Click Create.",
                "In the editor, pick the window under Window. Press Refresh if it isn't listed."],
            Actions = [
                new CoachTopicAction("Create Overlay", "tray:createOverlay",
                    primary: true)],
            Footnote = "PelvaLia needs Screen Recording permission in System Settings to see other windows.",
        },

        ["creatorsPane"] = new CoachTopic
        {
            Says = ["The Creators pane puts the pack in one place: camera effects, punch-in and hits, Auto-Direct, the teleprompter, guests and more."],
            Steps = [
                "Click Creators on the right edge.",
                "Pick a camera from the pills at the top. Camera Effects, Text Behind You and Punch In work on that camera.",
                "Click a card's header to open or fold it."],
            Actions = [
                new CoachTopicAction("Open Creators", "tray:creators",
                    primary: true)],
            Footnote = "The Creators button shows at the More and Full control levels.",
        },

        ["replaceBackground"] = new CoachTopic
        {
            Says = ["Camera Effects finds the person in the picture, so you can change the room behind them with no green screen."],
            Steps = [
                "Click Creators on the right edge and pick your camera from the pills.",
                "In the Camera Effects card, open the Background menu.",
                "Choose Portrait Blur, Color Pop, Solid Color, Gradient or Picture."],
            Actions = [
                new CoachTopicAction("Open Creators", "tray:creators",
                    primary: true)],
            Footnote = "Text Behind You is the card right below it. It puts a title behind the person.",
        },

        ["movieReportCutList"] = new CoachTopic
        {
            Says = ["After you log takes, I can write the script supervisor report and a cut list (EDL) of your switcher's cuts. Both are saved beside the recording."],
            Steps = [
                "Start a recording and log your takes.",
                "Open the Setup menu, then Feature Packs, then Movie Pack.",
                "Choose Write Script Supervisor Report.",
                "Choose Export Cut List (EDL)… and hand both files to your editor."],
            Footnote = "Both need a recording. With none running, they say there's nothing to write.",
        },

        ["movieCompareTakes"] = new CoachTopic
        {
            Says = ["Compare Takes shows what's actually different between two recordings, so you don't have to scrub both files."],
            Steps = [
                "Click Open Compare Takes below.",
                "Choose a First take and a Second take."],
            Actions = [
                new CoachTopicAction("Open Compare Takes", "tray:takeComparison",
                    primary: true)],
            Footnote = "You need two recordings. What can be compared depends on what was recorded alongside them.",
        },

        ["movieIsoRecording"] = new CoachTopic
        {
            Says = ["ISO recording saves each camera as its own file, beside the program recording, so your editor can recut the shoot."],
            Steps = [
                "Open Settings and choose Recording.",
                "Under Multi-Feed Recording, switch on Record Individual NDI Feeds.",
                "Set Cameras to record separately and tick the feeds you want."],
            Actions = [
                new CoachTopicAction("Open Recording Settings", "settings:recording",
                    primary: true)],
            Footnote = "PelvaLia measures how many cameras this Mac can record separately and shows that limit.",
            HasCheck = true,
        },

        ["movieColorCorrection"] = new CoachTopic
        {
            Says = ["Two cameras rarely agree on color. Color correction lets you match each one to the others."],
            Steps = [
                "Open the Cameras panel and pick a camera.",
                "Open its Picture tab.",
                "In the Look card, adjust Brightness, Temperature, Tint, Saturation, Gamma and White Bal."],
            Actions = [
                new CoachTopicAction("Open Cameras", "panel:cameras",
                    primary: true)],
            Footnote = "Match one camera at a time, with the same person or chart in front of each.",
        },

        ["movieCinematicMoves"] = new CoachTopic
        {
            Says = ["The Moves section holds the shots people remember: Crash Zoom, Dolly Zoom, Speed Ramp, Product Hero Shot and Freeze + Name."],
            Steps = [
                "Click Cinematic on the right edge and pick a camera.",
                "In Moves, press Fire on Crash Zoom, Dolly Zoom or Product Hero Shot.",
                "For Speed Ramp, switch on Armed first, then press Ramp Last Seconds."],
            Actions = [
                new CoachTopicAction("Open Cinematic", "cinematic",
                    primary: true)],
            Footnote = "Moves show at the Full control level. Light Leaks & Flares are under Light.",
        },

        ["movieOnSetMonitoring"] = new CoachTopic
        {
            Says = ["Monitoring draws guides over a camera for you only. None of it reaches the stream, the recording, NDI or the virtual camera."],
            Steps = [
                "Click Cinematic on the right edge and pick a camera.",
                "Open the On Set section, then Monitoring, and switch on Show.",
                "Turn on Action safe, Title safe, Zebras or False color."],
            Actions = [
                new CoachTopicAction("Open Cinematic", "cinematic",
                    primary: true)],
            Footnote = "On Set shows at the Full control level.",
        },

        ["movieTimecodeProRes"] = new CoachTopic
        {
            Says = ["An editor's timeline lines up when your timecode matches your camera's frame rate. ProRes edits faster too."],
            Steps = [
                "Open Settings and choose Recording.",
                "Under Project Timecode, set Frame Rate and Start Hour to match your cameras.",
                "Choose a ProRes option in the Codec menu."],
            Actions = [
                new CoachTopicAction("Open Recording Settings", "settings:recording",
                    primary: true)],
            Footnote = "Codec shows at the Full control level, and takes effect on the next recording.",
        },

        ["movieMenuTour"] = new CoachTopic
        {
            Says = ["Everything for the set is in one menu: slow camera moves, takes, the slate and the paperwork."],
            Steps = [
                "Open the Setup menu and find the Feature Packs section.",
                "Choose Movie Pack. Slow Push In and Slow Pan Left start a slow move.",
                "Start Take is ⇧⌘T, Circle This Take is ⌥⇧⌘C and Show Slate is ⌥⇧⌘S."],
            Footnote = "The slate and take lessons go deeper on those three.",
        },

        ["movieFilmLook"] = new CoachTopic
        {
            Says = ["The Color section grades a camera on air. Film Look starts you at teal and orange, and more."],
            Steps = [
                "Click Cinematic on the right edge and pick a camera.",
                "In Color, open Film Look and switch on its On Air switch.",
                "Layer LUT or Split Toning on top if you want more."],
            Actions = [
                new CoachTopicAction("Open Cinematic", "cinematic",
                    primary: true)],
            Footnote = "Grading applies to the camera you picked, and only while it's on air.",
        },
    };

    // ----------------------------------------------------------------
    public static bool Exists(string id) => TitleKeys.ContainsKey(id);
    /// <summary>
    /// Passes the English title to L10n.Get as its key, so a title is localized only if the
    /// localization tables contain that exact English sentence. An id with no entry in TitleKeys is
    /// returned unchanged instead of throwing. For example, Title("cameras") yields
    /// L10n.Get("Connect a camera"), while Title("noSuchLesson") yields "noSuchLesson". Exists,
    /// just above, checks the same dictionary. A lesson therefore counts as existing only when it
    /// has a title entry. That is independent of whether it has topic content in Generated or
    /// HandBuilt or a slot in Curriculum.
    /// </summary>
    public static string Title(string id) =>
        TitleKeys.TryGetValue(id, out var key) ? L10n.Get(key) : id;
    /// <summary>
    /// Falls back to "book" for any id missing from Icons, and this lookup never throws. That
    /// fallback is also the icon that "scripture" and "ministryBibleLayer" map to explicitly. A
    /// lesson whose icon entry is missing therefore looks like a Scripture lesson rather than
    /// showing a blank. The value is returned as a plain name string. Whatever draws it must be
    /// able to resolve that name, because nothing here checks that it is valid.
    /// </summary>
    public static string Icon(string id) =>
        Icons.GetValueOrDefault(id, "book");

    /// <summary>Which course a lesson belongs to. Lessons the catalogue
    /// doesn't know fall into FirstSteps.</summary>
    public static CoachCourse CourseOf(string id)
    {
        // Scans Curriculum from the start and returns the course of the first entry whose id
        // matches. If an id were listed twice, its earlier position would decide the course. The
        // cost grows with the length of the list, because there is no index by id. Matching uses
        // ordinal string equality, so a difference in case counts as unknown. For example,
        // CourseOf("preflight") walks past the ten FirstSteps entries and the streamingDestination
        // entry, then returns FirstLive.
        foreach (var entry in Curriculum)
            if (entry.Id == id) return entry.Course;
        // Reached only when no curriculum entry matches, for example for an id with a title and
        // topic but no curriculum slot, or a misspelled id. Such lessons are grouped under
        // FirstSteps rather than rejected, so a caller cannot tell from this result alone whether
        // the id was found. Exists or Topic must be asked if that distinction matters.
        return CoachCourse.FirstSteps;
    }

    /// <summary>A course's display name, localized like every other
    /// coach string.</summary>
    public static string CourseTitle(CoachCourse c) => L10n.Get(c switch
    {
        CoachCourse.FirstSteps => "First Steps",
        CoachCourse.FirstLive => "Your First Live Production",
        CoachCourse.Confident => "Confident Operator",
        CoachCourse.PackTrack => "Your Packs",
        _ => "Team and Pro",
    });

    /// <summary>
    /// Like CourseTitle just above it, the switch ends in a discard arm rather than a TeamPro case.
    /// TeamPro, and any CoachCourse value not matched by the four named arms (including a value
    /// cast from an out-of-range integer), therefore gets the crew-and-backup summary instead of an
    /// exception. Each sentence is handed to L10n.Get as its own key. Changing the English wording
    /// here means the matching translation entry must change with it.
    /// </summary>
    public static string CourseSummary(CoachCourse c) => L10n.Get(c switch
    {
        CoachCourse.FirstSteps => "Get ready for your first production, using your own cameras and sound.",
        CoachCourse.FirstLive => "Go live with confidence, and know what to do when something goes wrong.",
        CoachCourse.Confident => "Work faster and sound better, week after week.",
        CoachCourse.PackTrack => "The features in the packs you own, for what you're making.",
        _ => "Work with a crew, run things remotely, and keep a backup plan.",
    });

    /// <summary>The feature pack a lesson belongs to, for the flag — or
    /// null for core lessons.</summary>
    public static string? Owner(string chapter) =>
        ModuleChapters.FirstOrDefault(kv => kv.Value.Contains(chapter)).Key;

    /// <summary>
    /// Expects the module key returned by Owner. Owner gives null for a core lesson, because
    /// FirstOrDefault over the dictionary yields a default pair whose Key is null. That null passes
    /// straight through here without calling L10n.Get, so core lessons show no pack flag. Every
    /// ModuleChapters key not named in the switch is one of the three sports modules, and those
    /// fall to the discard arm. For example, Owner("sportsReviewCall") is "sportsReplay", which
    /// becomes "Sports Pack". Note that any unrecognized non-null string also becomes "Sports
    /// Pack".
    /// </summary>
    public static string? PackName(string? module) => module is null ? null : L10n.Get(module switch
    {
        "ministry" or "snapPresenter" or "musicAwareness" => "Ministry Pack",
        "creatorEffects" or "stageDirection" or "cameraPlacement"
            or "remoteGuests" or "creatorAutoDirect" or "teleprompter"
            => "Creators Pack",
        "remoteProducer" => "Remote Producer",
        "takeReview" or "isoRecording" or "colorCorrection"
            or "cinematicMotion" => "Movie Pack",
        _ => "Sports Pack",
    });


    /// <summary>Resolve a coach id for the handler: deterministic topics
    /// first, then the hand-built guided steps. Null = unknown.</summary>
    public static CoachTopic? Topic(string id) =>
        Generated.TryGetValue(id, out var t) ? t
            : HandBuilt.GetValueOrDefault(id);

    /// <summary>Whether this topic is one of the deterministic
    /// catalogue lessons.</summary>
    public static bool IsCatalogTopic(string id) => Generated.ContainsKey(id);

    /// <summary>
    /// Shorthand constructor used by the HandBuilt entries, while the Generated entries call the
    /// CoachTopicAction constructor directly. Both forms produce the same object. The arguments are
    /// passed in positional order (title, action string, primary flag), and primary defaults to
    /// false. So A("Browse Overlays", "panel:overlays") builds a secondary button, and only actions
    /// written with primary: true are marked as the main one. The action string is stored exactly
    /// as given. Nothing here checks its prefix or whether any handler recognizes it.
    /// </summary>
    private static CoachTopicAction A(string title, string action,
        bool primary = false) => new(title, action, primary);
}
