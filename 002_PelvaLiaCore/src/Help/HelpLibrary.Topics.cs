/*
 * Holds the help content as static topic objects and finds a topic by alias or by title. Section
 * and Topic are short constructors: Section turns missing tips and shortcuts into empty arrays and
 * always passes an empty fifth list, and Topic pairs a title, an icon string and search keywords
 * with its sections. Eleven named topics come first, then the Help menu's topics; AllTopics joins
 * them in that order, and ByName maps lower-case-style aliases onto the named ones only. Static
 * field initializers run in textual order, so every named topic and MenuTopics must stay above
 * AllTopics and ByName, or those collections would read null. Find tries aliases before titles.
 */
namespace PelvaLia.Core.Help;

public static partial class HelpLibrary
{
    /// <summary>
    /// Null tips or shortcuts become empty arrays, so a section built here never holds null for
    /// them. The fifth constructor argument is always an empty collection from this helper, so any
    /// section that needs it filled has to call the HelpSection constructor directly. Tips are the
    /// third positional argument. A caller that gives shortcuts but no tips names the argument, as
    /// the Shortcuts topic does, and its tips default to empty.
    /// </summary>
    private static HelpSection Section(string heading, string[] paragraphs, string[]? tips = null,
        HelpShortcut[]? shortcuts = null) =>
        new(heading, paragraphs, tips ?? [], shortcuts ?? [], []);

    /// <summary>
    /// The params array keeps the sections in the order they are passed, so a topic built from one
    /// Section call holds a one-element array. The icon is passed as a single-character string, and
    /// several topics share the same string, which groups them under one icon. The keywords array
    /// is stored as given: nothing here lower-cases or removes duplicates, and the same keyword can
    /// appear in several topics.
    /// </summary>
    private static HelpTopic Topic(string title, string icon, string[] keywords, params HelpSection[] sections) =>
        new(title, icon, keywords, sections);

    /// <summary>
    /// Three aliases in ByName, "gettingStarted", "onboarding" and "help", all resolve to this
    /// topic. Its first paragraph repeats the first paragraph of the "Welcome &amp; Overview" menu
    /// topic word for word; the two are separate string literals, so editing one leaves the other
    /// unchanged. The second section passes its tip positionally as the third argument, with no
    /// shortcuts.
    /// </summary>
    public static readonly HelpTopic GettingStarted = Topic("Getting Started", "\uE7BE",
        ["start", "first", "setup", "basics", "welcome"],
        Section("The studio", [
            "PelvaLia switches between your cameras, adds graphics on top, and records or streams the result.",
            "The program monitor shows what goes out. Pick a camera to cut to it, or build scenes that combine several sources."]),
        Section("Your first show", [
            "Add your cameras in the Cameras panel, build a scene in the Scenes panel, then start recording or streaming."],
            ["Settings are saved as you change them, and a profile keeps a whole setup you can load again."]));

    /// <summary>
    /// The "cameras" alias and the title "Cameras" both lead here, so Find reaches this topic
    /// through the dictionary before any title scan. Keywords such as "ndi" and "ptz" also appear
    /// in the NDI Camera Setup and PTZ Camera Control menu topics. Each topic keeps its own array,
    /// so changing one list does not affect the others.
    /// </summary>
    public static readonly HelpTopic Cameras = Topic("Cameras", "\uE714",
        ["camera", "ndi", "onvif", "webcam", "ptz", "source"],
        Section("Adding cameras", [
            "Local cameras appear on their own. Network cameras are found on the local network, or can be added by address.",
            "A camera that stops sending pictures is shown as stale, and the program falls back to another camera or to the default screen."]),
        Section("Moving cameras", [
            "PTZ cameras can be steered with the pad, saved presets and camera movements."]));

    /// <summary>
    /// Title comparison in Find is whole-string, so Find("Scenes") returns this topic and never
    /// "Scenes &amp; Layouts". The menu topic repeats the keywords "scene", "layout" and "template"
    /// and adds "activate". The two topics also share the same icon string and some wording, but
    /// their texts are independent literals.
    /// </summary>
    public static readonly HelpTopic Scenes = Topic("Scenes", "\uE8A9",
        ["scene", "layout", "template", "picture in picture"],
        Section("Building scenes", [
            "A scene places cameras, media and overlays on the canvas. Start from a template or from an empty scene.",
            "Activate a scene to put it on the program; a transition runs between the old scene and the new one."]));

    /// <summary>
    /// The same icon string marks every overlay-related menu topic, from lower thirds through
    /// rolling credits. Changing it here changes only this topic. The keyword list is the broadest
    /// of the named topics, covering several overlay kinds in one place, while the menu topics
    /// split those kinds into separate entries.
    /// </summary>
    public static readonly HelpTopic Overlays = Topic("Overlays", "\uE8D2",
        ["overlay", "lower third", "ticker", "slate", "credits", "graphics", "logo"],
        Section("Graphics on the program", [
            "Overlays draw on top of the picture: lower thirds, tickers, clocks, credits, images, videos and more.",
            "Give an overlay a single-key shortcut to show and hide it from the keyboard."]));

    /// <summary>
    /// Reachable through the "audio" alias or its own title. The audio menu topics (mixing basics,
    /// volume, filters and meters) share its icon string and the "mute" keyword but carry their
    /// own, longer text.
    /// </summary>
    public static readonly HelpTopic Audio = Topic("Audio", "\uE767",
        ["audio", "mixer", "microphone", "volume", "mute", "levels"],
        Section("The mixer", [
            "Each input has its own volume, mute and effects. The program meter shows the level of what goes out.",
            "Automatic levels keep speech at a steady loudness."]));

    /// <summary>
    /// The alias key is "autoSwitcher" and the title is "Auto Switcher" with a space. Because
    /// ByName ignores case, Find("autoswitcher") also lands here, while Find("auto switcher")
    /// reaches it only through the title scan. The menu topics spell the word as "AutoSwitcher", so
    /// a title lookup such as "How AutoSwitcher Works" reaches those entries rather than this one.
    /// </summary>
    public static readonly HelpTopic AutoSwitcher = Topic("Auto Switcher", "\uE8B3",
        ["auto switcher", "automatic", "talker", "director"],
        Section("Automatic switching", [
            "The auto switcher cuts between cameras for you, following who is talking or what the cameras see.",
            "You can always cut by hand; the auto switcher picks up again from the new camera."]));

    /// <summary>
    /// This topic has a single section with no tips or shortcuts. The recording menu topics that
    /// follow in AllTopics repeat the "record", "recording" and "iso" keywords, with more detail.
    /// </summary>
    public static readonly HelpTopic Recording = Topic("Recording", "\uE7C8",
        ["record", "recording", "iso", "disk", "file"],
        Section("Recording the program", [
            "Record the program to a file, and optionally each camera on its own. The recording panel shows the time left on the disk."]));

    /// <summary>
    /// Reachable by the "streaming" alias. Its second paragraph is the only text among the named
    /// topics that describes where stream keys are kept. The streaming-related menu topics reuse
    /// the same icon string.
    /// </summary>
    public static readonly HelpTopic Streaming = Topic("Streaming", "\uE93E",
        ["stream", "broadcast", "rtmp", "srt", "live"],
        Section("Going live", [
            "Add a destination with its server address and stream key, then start the broadcast.",
            "Stream keys are kept in the system's protected store, not in the settings file."]));

    /// <summary>
    /// This is the only topic in the file built with shortcuts. The named argument skips tips,
    /// which therefore default to empty. Each entry is a target-typed HelpShortcut taking a key
    /// label and its description, and the entries are kept in the order written.
    /// </summary>
    public static readonly HelpTopic Shortcuts = Topic("Keyboard Shortcuts", "\uE765",
        ["keyboard", "shortcut", "keys"],
        Section("Program keys", [
            "Scenes and overlays can each have one key. A scene key switches to that scene; an overlay key shows or hides the overlay."],
            shortcuts: [new("Space", "Play or pause a video scene, or take the next auto switcher shot"),
                        new("Left / Right", "Step scripture, or seek a video scene")]));

    /// <summary>
    /// Two aliases, "enterLicense" and "license", both map here. The keywords hold both spellings,
    /// "license" and "licence", so either form is present in the list. The "key" keyword here also
    /// occurs in no other named topic.
    /// </summary>
    public static readonly HelpTopic License = Topic("License", "\uE8D7",
        ["license", "licence", "trial", "key", "activate", "pack"],
        Section("Trial and license", [
            "PelvaLia runs as a trial until a license key is entered. Enter the key in the License window to activate it.",
            "Feature packs add modules; a pack is available when your license includes it."]));

    /// <summary>
    /// "troubleshooting" and "faq" are the aliases for this topic. It is the last named topic, and
    /// AllTopics lists the named topics in this exact order before spreading MenuTopics after them.
    /// That order also decides which topic a title scan meets first.
    /// </summary>
    public static readonly HelpTopic Troubleshooting = Topic("Troubleshooting", "\uE90F",
        ["problem", "error", "black", "no picture", "no sound", "log"],
        Section("When something goes wrong", [
            "A black program usually means the active scene has no live source; check the camera in the Cameras panel.",
            "No sound usually means the input is muted or the wrong device is selected in the mixer.",
            "The log files in the app's data folder record what happened."]));

    /// <summary>The Help menu's topics, each under the menu's own title.</summary>
    private static readonly HelpTopic[] MenuTopics =
    [
        Topic("Welcome & Overview", "\uE7BE", ["welcome", "overview", "start", "coach"],
            Section("What PelvaLia does", [
                "PelvaLia switches between your cameras, adds graphics on top, and records or streams the result.",
                "Help ▸ Learn PelvaLia… opens the coach's lessons: First Steps, Your First Live Production, Confident Operator, Your Packs, and Team and Pro."])),

        Topic("Basic Workflow", "\uE7BE", ["workflow", "first service", "steps", "rehearse"],
            Section("From setup to the service", [
                "Connect a camera, make your first scene, add an overlay, check your sound and choose where the program goes: a recording, a stream or both.",
                "Pick a default screen for when no camera is live, save your setup as a profile, then run the Get Ready checklist.",
                "Rehearse once before going live. PelvaLia records the rehearsal and nothing is broadcast."]),
            Section("On the day", [
                "Start recording (Ctrl+R), then start streaming from the Record / Broadcast panel. At the end, stop both."])),

        Topic("Interface Overview", "\uE7BE", ["interface", "tour", "program", "rail", "tray", "camera strip"],
            Section("Where everything lives", [
                "The big picture is Program: exactly what your recording and your viewers get. When you record or go live, a badge appears in its upper-right corner.",
                "Below it, the camera strip shows every camera as a small picture. The audio meters sit beside it.",
                "The rail on the right has the tabs Scenes, Overlays, Cameras, AutoSwitcher, Media and Record / Broadcast. Click one and its panel opens in the tray."],
                ["To set up a shot off air, choose Live ▸ Preview Window…. Nothing there reaches Program until you send it."])),

        Topic("NDI Camera Setup", "\uE714", ["ndi", "network camera", "discovery", "refresh"],
            Section("Finding NDI cameras", [
                "Most PTZ cameras connect over NDI. Cameras on the same network are found by themselves; a new one is offered in the New Camera Found pane.",
                "No NDI sources? Make sure the devices are on the same network, and that the firewall lets PelvaLia receive them."]),
            Section("When a picture is stuck", [
                "Choose Setup ▸ Refresh NDI Sources to look again, or Setup ▸ Reset Camera Connections to rebuild the connections.",
                "Settings ▸ Video ▸ NDI Camera Recovery sets how long an NDI camera may show no video before PelvaLia rebuilds it."])),

        Topic("Camera Groups (A, B, C, D)", "\uE714", ["group", "groups", "a", "b", "c", "d", "assign"],
            Section("Four groups", [
                "Cameras can sit in four groups, A, B, C and D. A group is a role, such as wide shots, close shots or the band, and each has its own color.",
                "Choose Live ▸ Cameras, then your camera's name, then Group, and pick its group. A camera not assigned to a group is not used by the AutoSwitcher."],
                ["Settings ▸ Video ▸ Camera List Order keeps cameras grouped A→D, or lets you arrange them by hand."])),

        Topic("Camera Status Indicators", "\uE714", ["status", "chip", "quality", "eligible", "muted", "tile"],
            Section("What a camera tile tells you", [
                "The percentage chip in the corner reports one measure: FPS Stability, Frame Quality, Connection Signal or Optical Quality. Choose which under View ▸ Display ▸ Quality Chip Method.",
                "A tile marked eligible may be picked by the AutoSwitcher next. A muted camera shows how to unmute it: Ctrl and its number.",
                "The number badge is the camera's shortcut key. Right-click it to renumber."])),

        Topic("Graphics Sources (GFX)", "\uE714", ["gfx", "graphic content", "graphics", "ndi graphics"],
            Section("Graphic content", [
                "Mark a source as Graphic Content from its tile's menu. The AutoSwitcher then leaves it out: it is designated as graphic content (GFX).",
                "To draw an NDI source on top of the picture instead, choose Create ▸ Add NDI Graphics…: an NDI source used as a graphics overlay."])),

        Topic("PTZ Camera Control", "\uE714", ["ptz", "pan", "tilt", "zoom", "preset", "visca"],
            Section("Steering a camera", [
                "PTZ cameras are steered with the pad, saved presets and camera movements. Click a preset to recall it; right-click it to update or delete it.",
                "A camera that does not take PTZ over NDI can be set up for VISCA over IP. Every fixed camera of 1080p or higher gets a Virtual PTZ pad that moves a window within its picture.",
                "Save a few positions for each PTZ camera, and Camera Actions glides between them instead of jumping."],
                ["Live ▸ Cameras ▸ Stop All Camera Movement (Ctrl+Shift+.) stops every move at once."])),

        Topic("Stage Zones & Face-Aware Switching", "\uE8B3", ["stage zone", "zone", "face", "person", "presence"],
            Section("Zones", [
                "Draw a stage zone on each camera around the pulpit, the band or the choir: choose Draw Stage Zone from the camera tile's menu. The AutoSwitcher cuts to whoever is standing, and facing, there.",
                "Cameras with an empty zone are skipped by the AutoSwitcher, unless the camera is set to stay eligible when its zone shows no person, face or motion."],
                ["Settings ▸ AutoSwitcher ▸ Stage Zone Detection sets how a zone decides someone is in it."])),

        Topic("Scenes & Layouts", "\uE8A9", ["scene", "layout", "template", "activate"],
            Section("Scenes", [
                "A scene is what your audience sees: it places cameras, media and overlays on the canvas. Start from a template or from an empty scene.",
                "To put a scene on air, click its play button in the Scenes panel, or press the letter key shown in the badge on its row.",
                "Templates give ready-made layouts; the pack templates unlock with their Feature Packs."])),

        Topic("Scene Builder", "\uE8A9", ["scene builder", "builder", "layers", "edit scene"],
            Section("Editing a scene", [
                "Live ▸ Scenes ▸ Edit Scene opens the builder. Its tabs are Layers, Green Room, Overlays, Effects, PTZ Control, Guests and Settings.",
                "PTZ Control moves an assigned camera to a preset, a stage zone, a camera action or its cinematic motion when the scene activates.",
                "Overlays can be turned back on from their shortcut or from the Scene Builder."])),

        Topic("AutoScene Feature", "\uE8A9", ["autoscene", "auto scene", "autoswitcher"],
            Section("The AutoScene", [
                "An AutoScene is a scene the AutoSwitcher runs in: the cameras added to it are the ones it switches between. AutoScene and the AutoSwitcher are the foundation of a smooth broadcast.",
                "Its default AutoSwitcher cannot be deleted. Hiding it takes automatic camera switching off the program."])),

        Topic("Scene Transitions", "\uE8A9", ["transition", "cut", "crossfade", "dip", "stinger"],
            Section("Between scenes", [
                "A transition is how the picture gets from one scene to the next. A cut or a short crossfade covers almost everything.",
                "Set the Default Transition and the Crossfade Duration in Settings ▸ General ▸ Transitions. For one scene, open its Transition card and choose a Type, or leave it on Default."],
                ["Long transitions read as hesitation on a stream. Under half a second is usually right."])),

        Topic("Lower Third Overlays", "\uE8D2", ["lower third", "name", "title", "speaker"],
            Section("Names on screen", [
                "A lower third is a name and title bar for identifying speakers. Type the Name (Primary) and the Title (Secondary), and set its colors.",
                "Live ▸ Quick Lower Third… (Ctrl+L) puts one up fast; Toggle Lower Third Visibility (Ctrl+Alt+L) shows or hides it.",
                "Settings ▸ General ▸ Lower Third Text sets how a name arrives, letter by letter."])),

        Topic("Lower Third Styles", "\uE8D2", ["lower third", "style", "logo", "look"],
            Section("Styles", [
                "A lower third puts its card up in one of these styles: Classic, Modern, Minimal, Boxed, Banner, Elegant, Left Accent, Split Line, Corner Tag and News Style.",
                "The logo styles, Logo Badge, Logo Bar, Logo Stack, Logo Card and Logo Inline, add your logo beside the text.",
                "More Lower Third Options… holds the font, size and weight, an image or video background, and showing it automatically every few minutes."])),

        Topic("Image Overlays", "\uE8D2", ["image", "logo", "picture", "png"],
            Section("Pictures on the program", [
                "An image overlay displays an image file on top of the picture, such as your logo or a watermark. Supported formats are PNG, JPEG and GIF.",
                "Choose Create ▸ Add Image… (Ctrl+Shift+I), pick the Image File, then place it in the scene."])),

        Topic("Video Overlays", "\uE8D2", ["video", "loop", "clip", "mp4"],
            Section("Video on the program", [
                "A video overlay displays a video file as an overlay. Supported formats are MP4, MOV and M4V.",
                "Loop Mode plays it Once, 2 to 5 Times, or Loop Forever, with a Loop Crossfade. Restart on Scene Change starts it again when the scene changes.",
                "Play Audio sends its sound to the program, with its own Volume and audio filters."])),

        Topic("Green Screen / Chroma Key", "\uE8D2", ["green screen", "chroma key", "key color", "background"],
            Section("Keying a video", [
                "A video overlay can key out a color: turn on Green Screen (Chroma Key), pick the Key Color and set the Threshold.",
                "To change the room behind a person on camera, the Creators Pack's Camera Effects finds the person, so no green screen is needed: choose Portrait Blur, Color Pop, Solid Color, Gradient or Picture."])),

        Topic("Scripture & Bible Verses", "\uE8D2", ["scripture", "bible", "verse", "ministry"],
            Section("Verses on screen", [
                "With the Ministry Pack, a Scripture overlay displays Bible verses with their reference. PelvaLia can listen for Bible references and put the verse on screen.",
                "The Bible layer is the Scripture overlay your verses appear on: show or hide it from the Ministry panel, or with Ctrl+Alt+S.",
                "With a verse on the program, the period key moves to the next verse and the comma key to the previous one."])),

        Topic("Quick Scripture Entry", "\uE8D2", ["quick scripture", "verse", "reference", "show now"],
            Section("A verse in seconds", [
                "When a verse comes up that you didn't plan for, Quick Scripture puts it on the program in a few seconds.",
                "Press Ctrl+S, or choose Setup ▸ Quick Scripture Entry…. Type a reference, like John 3:16 or Jn 3:16, pick a Version and click Show Now."],
                ["Prepare saves a reference for later without showing it."])),

        Topic("Bible Versions", "\uE8D2", ["bible", "version", "translation", "kjv"],
            Section("Versions", [
                "The Ministry Pack includes the built-in Bibles. Quick Scripture lets you pick a Version for each verse.",
                "Scripture Auto-Display recognizes the King James Version only.",
                "Bible texts are read from the Bibles folder in the app's data folder."])),

        Topic("Scripture Auto-Display", "\uE8D2", ["auto-display", "scripture", "listen", "call-out", "recognize"],
            Section("Listening for scripture", [
                "Scripture Auto-Display listens to the microphone and shows the scripture on your placed Scripture overlay. No Live Captions overlay is needed.",
                "In Settings ▸ Scripture Auto-Display, Listen For chooses any scripture being read, call-outs, or both. Show it chooses as soon as it's recognized, when it's being read, or when you confirm it.",
                "Recognized references are offered in the scripture strip above the program output."])),

        Topic("Live Captions", "\uE8D2", ["captions", "subtitles", "transcription", "speech"],
            Section("Words on the program", [
                "Live Captions turns what's being said into words on your program, as it happens. It's an overlay, so you place it like any other.",
                "Create a Live Captions overlay, then in its editor make sure Captions Enabled is on and pick the Language you speak.",
                "Settings ▸ Live Captions holds the shared vocabulary, so names it keeps getting wrong come out right. Bible books are included automatically."])),

        Topic("Rolling Credits", "\uE8D2", ["credits", "rolling", "scroll", "end"],
            Section("Credits", [
                "Rolling credits scroll your entries over whatever is behind them, with optional video panels and music. Drag rows to reorder them.",
                "Add up to two looping videos alongside the credits, and audio tracks that play in order from top to bottom.",
                "When the credits end, they hold on the last frame, fade the scene out to black, or switch to the scene you choose."])),

        Topic("How AutoSwitcher Works", "\uE8B3", ["autoswitcher", "automatic", "pool", "on deck"],
            Section("Automatic switching", [
                "The AutoSwitcher cuts between cameras for you. It rotates between healthy cameras in its pool and shows which camera is on deck.",
                "Take a camera over by hand at any time; the AutoSwitcher picks up again when you let go. Clear Camera Override hands the program back.",
                "Space skips to the next camera, N puts another camera on deck, and Live ▸ AutoSwitcher has Pause (Ctrl+[) and Resume (Ctrl+])."])),

        Topic("Timing Options", "\uE8B3", ["timing", "interval", "random", "pause on silence"],
            Section("How long a shot holds", [
                "Live ▸ AutoSwitcher ▸ Switch Interval holds each shot for 3 to 60 seconds, or Manual. Random Timing varies it.",
                "Pause on Silence waits for a pause: when the countdown ends mid-sentence, the cut waits for the speaker to stop.",
                "Settings ▸ AutoSwitcher ▸ Handoff Cooldown ignores further changes for a few seconds after an automatic camera change."])),

        Topic("Group Percentages", "\uE8B3", ["group mix", "percentage", "air time", "groups"],
            Section("Camera Group Mix", [
                "Group Mix sets each group's share of the air time. Open the AutoSwitcher panel and find the Camera Group Mix card.",
                "Drag the A, B and D dials. C fills the rest automatically."],
                ["A camera whose group is at 0% can't be put on deck."])),

        Topic("Random Mode Algorithms", "\uE8B3", ["random", "algorithm", "timing algorithm", "mode"],
            Section("Timing Algorithm", [
                "Settings ▸ AutoSwitcher ▸ Timing Algorithm decides how the AutoSwitcher picks the next camera and how long it stays.",
                "Duration Only: every camera is as likely to be picked, and the duration decides the air time. Targeted Group Mix: group picks follow the requested percentages, and each take is scaled by its group's percentage.",
                "Compound: weighted selection, and a higher percentage means a longer take. Legacy: random timing between the minimum and maximum interval, with slight priority weighting."])),

        Topic("Camera Health Filtering", "\uE8B3", ["health", "fps", "dark", "frozen", "excluded"],
            Section("Who can be picked", [
                "A camera that sends no frame, or falls below the Minimum FPS in Settings ▸ Default Screen, is left out, and so is one marked as graphic content or not assigned to a group.",
                "Settings ▸ AutoSwitcher sets how dark a picture may get before the camera is filtered out, and whether cameras in Groups C and D must be recording to be picked.",
                "A camera that is a static scene can bypass the motion and frozen health check."])),

        Topic("Director Styles", "\uE8B3", ["director style", "style", "sermons", "concert"],
            Section("Styles", [
                "The AutoSwitcher panel is where you pick a Director Style and tune live camera switching.",
                "For talks: Sermons, Anchor / Announcements, Conversational, Reactor, Cinematic and Patient. Sermons gives zone-aware coverage with steady cuts and brief reaction shots; Patient holds each shot a long time.",
                "For music: Pulse cuts fast in time with the beat, Vibe follows the song's mood, Anthem speeds up toward the chorus, Lead stays on the lead singer and Crowd follows the audience."])),

        Topic("Concert Mode", "\uE8B3", ["concert", "music", "beat", "worship", "tempo"],
            Section("Cutting to the beat", [
                "Concert Mode switches cameras to the beat of the music during worship songs. Assign cameras to groups: A = Lead Singer, B = Players and Backing Singers, C = Wide, D = Audience.",
                "Each shot holds a number of beats around the typical length, and no shot is shorter or longer than the limits you set.",
                "Songs at or above a set tempo can get hard cuts, while slower songs dissolve between cameras."])),

        Topic("How to Record", "\uE7C8", ["record", "recording", "start", "stop"],
            Section("Recording the service", [
                "Always keep a recording of the service, even while you stream. If the internet fails, you still have the file.",
                "In Record / Broadcast, check the Folder line under Save a Recording, then click Start Recording (Ctrl+R). A running timer appears.",
                "At the end, click Stop Recording (Ctrl+Shift+R) as well as stopping the stream."])),

        Topic("Recording Location & Settings", "\uE7C8", ["folder", "location", "quality", "disk", "codec"],
            Section("Settings ▸ Recording", [
                "Recordings Folder is where recordings get saved on disk; Stills Folder is where captured stills go.",
                "Recording Quality sets the resolution and bitrate of the program recording, and Recording Codec and Recording File Format set how it is written.",
                "Max Disk Usage stops recording when the drive is this full."])),

        Topic("Pause and Resume Recording", "\uE7C8", ["pause", "resume", "recording"],
            Section("Pausing", [
                "Live ▸ Pause Recording (Ctrl+Alt+R) pauses the recording without finalizing it. Live ▸ Resume Recording (Ctrl+Shift+U) carries on in the same recording.",
                "Both are also in the Command Palette."])),

        Topic("Individual Feed Recording", "\uE7C8", ["iso", "individual feeds", "per camera", "multi-feed"],
            Section("Each camera on its own", [
                "ISO recording saves each camera as its own file, beside the program recording, so your editor can recut the shoot.",
                "In Settings ▸ Recording, under Multi-Feed Recording, switch on Record Individual NDI Feeds, set Cameras to record separately and tick the feeds you want.",
                "PelvaLia measures how many cameras this computer can record separately and shows that limit."])),

        Topic("How to Broadcast Live", "\uE93E", ["broadcast", "go live", "stream", "stop"],
            Section("Going live", [
                "Going live is always your decision. Open Record / Broadcast, type a Title viewers see if you like, and click Start Streaming. The Status line and timer tell you when you're Live.",
                "To finish, choose Live ▸ Stop Broadcast (Ctrl+Shift+G). It fades Program to black, then stops the stream. The Stop Streaming button in the panel stops at once, with no fade."])),

        Topic("RTMP Stream Setup", "\uE93E", ["rtmp", "stream key", "server url", "destination"],
            Section("A destination with a stream key", [
                "In Settings ▸ Streaming, find Streaming Destinations and click Add Your First Destination, then pick your platform.",
                "For a stream key, copy the Stream URL and the Stream key from your platform's dashboard and paste them in. Back in Record / Broadcast, the destination should read Ready."],
                ["Paste the stream key, not the server address. The key is the shorter secret code."])),

        Topic("Stream Quality Settings", "\uE93E", ["quality", "resolution", "bitrate", "frame rate", "adaptive"],
            Section("Settings ▸ Streaming", [
                "Stream Quality sets the resolution, frame rate and audio quality of the live stream.",
                "Adaptive Bitrate lets the stream lower its own bitrate when the destination can't keep up with the quality you chose; it raises itself again once the connection has been steady."])),

        Topic("Multiple Destinations", "\uE93E", ["destinations", "youtube", "facebook", "several"],
            Section("More than one place", [
                "Add a destination for each place your stream goes. Starting the broadcast sends it to every enabled destination, and Stop Streaming stops the live stream on every destination.",
                "A disabled destination does not receive the broadcast. A link for each destination appears in Record / Broadcast once the broadcast goes live."])),

        Topic("Audio Mixing Basics", "\uE767", ["mixer", "audio", "input", "mute"],
            Section("The Audio Mixer", [
                "Each input has its own volume, mute and effects. Muting an input stops it reaching the recording, the stream and the captions; its level stays where it is.",
                "In the mixer, STREAM silences only the people watching online, RECORDING mutes the whole mix, and the monitor button silences this computer's speakers without changing what viewers hear.",
                "Routing, buses and ducking are in the Audio Mixer when you need them."])),

        Topic("Volume Controls", "\uE767", ["volume", "master", "fader", "mute"],
            Section("The master level", [
                "Drag the master fader beside the camera strip to change the level. Double-click it to mute.",
                "Or choose Live ▸ Audio ▸ Mute (Ctrl+Shift+M). Choose it again to bring the sound back.",
                "The Command Palette's Volume Up and Volume Down nudge the master output level."])),

        Topic("Audio Filters & Processing", "\uE767", ["filters", "low cut", "noise gate", "compressor", "set it for me"],
            Section("The effect chain", [
                "Each input has a chain of effects, including Low Cut for rumble and Noise Gate for the gaps between words.",
                "Set It for Me listens to your room, then sets the chain for you. Nothing is kept until you press Use Settings.",
                "Live ▸ Audio ▸ Filters switches Low Cut, Noise Gate, Compressor, De-Esser, Presence EQ, Echo Cancellation, Limiter and Reverb on or off."])),

        Topic("Audio Level Meters", "\uE767", ["meter", "level", "loudness", "lufs"],
            Section("Reading the meters", [
                "The meters beside the camera strip show the level of what goes out. Click a meter to open the Audio Mixer.",
                "At the Full control level, Health Charts (Ctrl+H) charts the program level in LUFS. Closer to 0 is louder: aim for about −14 to −16 during songs and speaking; −60 means silence."])),

        Topic("Virtual Camera (Zoom, Meet, Teams)", "\uE93E", ["virtual camera", "zoom", "teams", "meet"],
            Section("Program as a camera", [
                "The virtual camera lets other apps use Program as a camera. Turn it on with Live ▸ Virtual Camera.",
                "In Zoom or other software, pick “PelvaLia Output”. The virtual camera needs Windows 11."])),

        Topic("Profiles (Save/Load Setups)", "\uE7BE", ["profile", "save", "load", "setup"],
            Section("Your setup in one file", [
                "A profile is your whole setup in one file: scenes, overlays and settings. The control level is saved with it too.",
                "Choose File ▸ Save Profile As… and name it. Later, choose Setup ▸ Manage Profiles… to load, duplicate or rename one.",
                "Make one for each kind of event, and load the right one in a click."])),

        Topic("Companion Devices (iOS)", "\uE714", ["companion", "iphone", "ipad", "phone", "pair"],
            Section("Phones as cameras", [
                "An iPhone or iPad can be a camera on your team. Install PelvaLia Companion App on it, open Companion Cameras settings here and check the server says Server Running.",
                "On the phone, tap Connect to PelvaLia. Back here, accept it under Pending Requests.",
                "A phone can also be an Audio Source, a Tally Monitor or a Master Mode phone. Every phone camera is also an intercom: hold the walkie button on its tile to talk."])),

        Topic("Visual Effects & Color", "\uE8A9", ["effects", "punch in", "flash", "color", "film look"],
            Section("Effects", [
                "Live ▸ Camera Effects gives a punch-in on the live camera (Ctrl+Alt+P), and hits on the whole program: Flash (Ctrl+Alt+F), Camera Hit (Ctrl+Alt+K) and Freeze Frame (Ctrl+Alt+Z).",
                "The Creators Pack's Camera Effects change the room behind a person, with no green screen."]),
            Section("Color", [
                "In the Cameras panel, a camera's Picture tab has a Look card: Brightness, Temperature, Tint, Saturation, Gamma and White Bal. Match one camera at a time.",
                "With the Movie Pack, the Cinematic pane's Color section grades a camera on air."])),

        Topic("Media & Captures", "\uE7BE", ["media", "still", "snapshot", "capture"],
            Section("The Media panel", [
                "The Media panel grabs the program or brings in files, and puts a selected item on the program. Snapshot saves the program output as a still.",
                "Create ▸ Media ▸ Capture Still, or Ctrl+0, saves a still of the program. Alt+1 to Alt+9 capture a still from the camera with that number."])),

        Topic("Settings & Preferences", "\uE7BE", ["settings", "preferences", "search"],
            Section("Settings", [
                "Open Settings from File ▸ Settings… (Ctrl+,). Settings are saved as you change them.",
                "Type in the search box to find a setting: panes with a match stay bright, and a misspelled word is searched for as the nearest one. The Command Palette searches Settings too.",
                "The control level decides how many panes show."])),

        Topic("Get-Ready Checklist", "\uE7BE", ["checklist", "get ready", "ready", "preflight"],
            Section("Before you go live", [
                "Get Ready is a checklist that looks at your rig for you. Choose Setup ▸ Get Ready Checklist….",
                "Each row, such as Audio Source, Cameras, Default Screen & Fallbacks, Media Location, Streaming Setup and Record / Broadcast, says Ready, Check or Action. Expand a row that needs attention and fix it right there.",
                "A row you don't need can be set aside with “It's fine — skip this step”."])),

        Topic("Command Palette & Simple Mode", "\uE765", ["command palette", "palette", "simple mode", "basic", "controls"],
            Section("The Command Palette", [
                "Press Ctrl+K to open the Command Palette, then type what you want, such as a scene, a camera, an overlay, a setting or an action. It needs the More or Full control level."]),
            Section("Basic, More and Full", [
                "Controls decide how much of PelvaLia you see. Basic is for volunteers: record, stream and run a service. More adds scenes, overlays, cameras, audio and switching. Full adds every setting and diagnostics.",
                "Choose View ▸ Controls, or press Ctrl+Shift+E to step to the next level. A profile can be locked to Basic with a passcode."])),
    ];

    /// <summary>Every topic, in table-of-contents order.</summary>
    public static readonly IReadOnlyList<HelpTopic> AllTopics =
        [GettingStarted, Cameras, Scenes, Overlays, Audio, AutoSwitcher, Recording, Streaming, Shortcuts, License, Troubleshooting,
         .. MenuTopics];

    /// <summary>The topics under their surface names ("help.&lt;name&gt;").</summary>
    private static readonly Dictionary<string, HelpTopic> ByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gettingStarted"] = GettingStarted, ["onboarding"] = GettingStarted, ["help"] = GettingStarted,
        ["cameras"] = Cameras, ["scenes"] = Scenes, ["overlays"] = Overlays, ["audio"] = Audio,
        ["autoSwitcher"] = AutoSwitcher, ["recording"] = Recording, ["streaming"] = Streaming,
        ["shortcuts"] = Shortcuts, ["enterLicense"] = License, ["license"] = License,
        ["troubleshooting"] = Troubleshooting, ["faq"] = Troubleshooting,
    };

    /// <summary>A topic by surface name or title; null for none or an unknown name.</summary>
    public static HelpTopic? Find(string? name)
    {
        // Null, empty and whitespace-only names return null before the dictionary is touched.
        // Without this check, passing a null key to TryGetValue would throw. For example, Find("
        // ") returns null.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Aliases match first and ignore case, so "FAQ" gives Troubleshooting. Otherwise the first
        // topic in AllTopics whose title matches, ignoring case, is returned: "basic workflow"
        // gives the Basic Workflow menu topic. Menu topics have no aliases, so only their titles
        // find them. The name is not trimmed, so " Cameras" matches neither an alias nor a title
        // and gives null. If two topics ever share a title, the one earlier in AllTopics wins, and
        // an alias always beats a title.
        return ByName.TryGetValue(name, out var topic)
            ? topic
            : AllTopics.FirstOrDefault(t => string.Equals(t.Title, name, StringComparison.OrdinalIgnoreCase));
    }
}
