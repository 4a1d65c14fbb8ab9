namespace PelvaLia.Core.Help;

public static partial class HelpLibrary
{
    private static HelpSection Section(string heading, string[] paragraphs, string[]? tips = null,
        HelpShortcut[]? shortcuts = null) =>
        new(heading, paragraphs, tips ?? [], shortcuts ?? [], []);

    private static HelpTopic Topic(string title, string icon, string[] keywords, params HelpSection[] sections) =>
        new(title, icon, keywords, sections);

    public static readonly HelpTopic GettingStarted = Topic("Getting Started", "\uE7BE",
        ["start", "first", "setup", "basics", "welcome"],
        Section("The studio", [
            "PelvaLia switches between your cameras, adds graphics on top, and records or streams the result.",
            "The program monitor shows what goes out. Pick a camera to cut to it, or build scenes that combine several sources."]),
        Section("Your first show", [
            "Add your cameras in the Cameras panel, build a scene in the Scenes panel, then start recording or streaming."],
            ["Settings are saved as you change them, and a profile keeps a whole setup you can load again."]));

    public static readonly HelpTopic Cameras = Topic("Cameras", "\uE714",
        ["camera", "ndi", "onvif", "webcam", "ptz", "source"],
        Section("Adding cameras", [
            "Local cameras appear on their own. Network cameras are found on the local network, or can be added by address.",
            "A camera that stops sending pictures is shown as stale, and the program falls back to another camera or to the default screen."]),
        Section("Moving cameras", [
            "PTZ cameras can be steered with the pad, saved presets and camera movements."]));

    public static readonly HelpTopic Scenes = Topic("Scenes", "\uE8A9",
        ["scene", "layout", "template", "picture in picture"],
        Section("Building scenes", [
            "A scene places cameras, media and overlays on the canvas. Start from a template or from an empty scene.",
            "Activate a scene to put it on the program; a transition runs between the old scene and the new one."]));

    public static readonly HelpTopic Overlays = Topic("Overlays", "\uE8D2",
        ["overlay", "lower third", "ticker", "slate", "credits", "graphics", "logo"],
        Section("Graphics on the program", [
            "Overlays draw on top of the picture: lower thirds, tickers, clocks, credits, images, videos and more.",
            "Give an overlay a single-key shortcut to show and hide it from the keyboard."]));

    public static readonly HelpTopic Audio = Topic("Audio", "\uE767",
        ["audio", "mixer", "microphone", "volume", "mute", "levels"],
        Section("The mixer", [
            "Each input has its own volume, mute and effects. The program meter shows the level of what goes out.",
            "Automatic levels keep speech at a steady loudness."]));

    public static readonly HelpTopic AutoSwitcher = Topic("Auto Switcher", "\uE8B3",
        ["auto switcher", "automatic", "talker", "director"],
        Section("Automatic switching", [
            "The auto switcher cuts between cameras for you, following who is talking or what the cameras see.",
            "You can always cut by hand; the auto switcher picks up again from the new camera."]));

    public static readonly HelpTopic Recording = Topic("Recording", "\uE7C8",
        ["record", "recording", "iso", "disk", "file"],
        Section("Recording the program", [
            "Record the program to a file, and optionally each camera on its own. The recording panel shows the time left on the disk."]));

    public static readonly HelpTopic Streaming = Topic("Streaming", "\uE93E",
        ["stream", "broadcast", "rtmp", "srt", "live"],
        Section("Going live", [
            "Add a destination with its server address and stream key, then start the broadcast.",
            "Stream keys are kept in the system's protected store, not in the settings file."]));

    public static readonly HelpTopic Shortcuts = Topic("Keyboard Shortcuts", "\uE765",
        ["keyboard", "shortcut", "keys"],
        Section("Program keys", [
            "Scenes and overlays can each have one key. A scene key switches to that scene; an overlay key shows or hides the overlay."],
            shortcuts: [new("Space", "Play or pause a video scene, or take the next auto switcher shot"),
                        new("Left / Right", "Step scripture, or seek a video scene")]));

    public static readonly HelpTopic License = Topic("License", "\uE8D7",
        ["license", "licence", "trial", "key", "activate", "pack"],
        Section("Trial and license", [
            "PelvaLia runs as a trial until a license key is entered. Enter the key in the License window to activate it.",
            "Feature packs add modules; a pack is available when your license includes it."]));

    public static readonly HelpTopic Troubleshooting = Topic("Troubleshooting", "\uE90F",
        ["problem", "error", "black", "no picture", "no sound", "log"],
        Section("When something goes wrong", [
            "A black program usually means the active scene has no live source; check the camera in the Cameras panel.",
            "No sound usually means the input is muted or the wrong device is selected in the mixer.",
            "The log files in the app's data folder record what happened."]));

    /// <summary>Every topic, in table-of-contents order.</summary>
    public static readonly IReadOnlyList<HelpTopic> AllTopics =
        [GettingStarted, Cameras, Scenes, Overlays, Audio, AutoSwitcher, Recording, Streaming, Shortcuts, License, Troubleshooting];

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
        if (string.IsNullOrWhiteSpace(name)) return null;
        return ByName.TryGetValue(name, out var topic)
            ? topic
            : AllTopics.FirstOrDefault(t => string.Equals(t.Title, name, StringComparison.OrdinalIgnoreCase));
    }
}
