using System.Text.Json.Nodes;

namespace PelvaLia.Core.Producers;

/// <summary>A snapshot of the video-and-audio studio model, as streamed to remote producers.</summary>
public sealed record RemoteStudioState
{
    /// <summary>
    /// These list defaults keep every list non-null even on a default-constructed state, so callers
    /// can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<Camera> Cameras { get; init; } = Array.Empty<Camera>();
    public IReadOnlyList<Scene> Scenes { get; init; } = Array.Empty<Scene>();
    public IReadOnlyList<Overlay> Overlays { get; init; } = Array.Empty<Overlay>();
    /// <summary>
    /// These values match what FromJson builds when the snapshot has no "autoSwitcher" section.
    /// </summary>
    public AutoSwitcherState AutoSwitcher { get; init; } = new(Running: false, Paused: false, Active: null, OnDeck: null, InControl: false);

    public bool IsBroadcasting { get; init; }
    public bool IsStarting { get; init; }
    public bool IsRecording { get; init; }
    public bool IsBroadcastPaused { get; init; }
    public bool IsRecordingPaused { get; init; }
    public bool BroadcastMuted { get; init; }

    /// <summary>The program is the title card, not a camera or a scene.</summary>
    public bool ShowingFallback { get; init; }

    public IReadOnlyList<Producer> Producers { get; init; } = Array.Empty<Producer>();
    public IReadOnlyList<string> RecentActions { get; init; } = Array.Empty<string>();

    /// <summary>The audio control deck, or <see langword="null"/> when the snapshot
    /// carries no such section.</summary>
    public AudioState? Audio { get; init; }

    /// <summary>The scripture display, or <see langword="null"/> when the snapshot
    /// carries no such section.</summary>
    public ScriptureState? Scripture { get; init; }

    /// <summary>The source the program output currently shows.</summary>
    public string? ProgramSource { get; init; }

    /// <summary>Whether the program source has been overridden.</summary>
    public bool ProgramOverridden { get; init; }

    /// <summary>
    /// This is true as soon as the broadcast is starting, before IsBroadcasting is set. Callers
    /// therefore treat the startup phase as live.
    /// </summary>
    public bool IsLive => IsBroadcasting || IsStarting;

    /// <param name="json">A snapshot received from the studio.</param>
    public static RemoteStudioState FromJson(JsonObject json)
    {
        var broadcast = Jn.Obj(json, "broadcast");
        var recording = Jn.Obj(json, "recording");
        var program = Jn.Obj(json, "program");
        // A missing "autoSwitcher" section yields the all-false state, matching the property
        // default on AutoSwitcher.
        var autoSwitcher = Jn.Obj(json, "autoSwitcher");

        // An absent "audio" object simply means there is no deck to show.
        AudioState? audio = null;
        if (Jn.Obj(json, "audio") is { } a)
        {
            // Each gain field (Master, InputGain, MonitorVolume) falls back to 1, unity, when
            // absent, and each meter falls back to 0. Running stays true unless "running" is a
            // JSON boolean false, so an absent or non-boolean value still means the desktop is
            // capturing. MainInputPhone is null when its id does not parse as a Guid.
            audio = new AudioState
            {
                Master = Jn.Num(a, "master") ?? 1,
                LevelLeft = Jn.Num(a, "levelLeft") ?? 0,
                LevelRight = Jn.Num(a, "levelRight") ?? 0,
                LowCut = Jn.Bool(a, "lowCut"),
                EchoCancellation = Jn.Bool(a, "echoCancellation"),
                Sources = [.. Jn.Objs(a, "sources").Where(s => Jn.Str(s, "id") != null)
                    .Select(s => new AudioSource(Jn.Str(s, "id")!, Jn.Str(s, "name") ?? "",
                        Jn.Num(s, "volume") ?? 1, Jn.Num(s, "level") ?? 0))],
                InputDevices = [.. Jn.Objs(a, "inputDevices")
                    .Where(d => Jn.Num(d, "id") is not null && Jn.Str(d, "name") != null)
                    .Select(d => new InputDevice((uint)Jn.Num(d, "id")!, Jn.Str(d, "name")))],
                InputDevice = Jn.Str(a, "inputDevice"),
                Phones = [.. Jn.Objs(a, "phones").Select(p =>
                {
                    // Guid.TryParse returns false for a null or malformed id. The tuple carries
                    // that result forward so the following Where can drop such phones instead of
                    // keeping them with an empty Guid.
                    var parsed = Guid.TryParse(Jn.Str(p, "id"), out var id);
                    // A phone with a valid id but no name is kept with an empty name.
                    return (parsed, id, Name: Jn.Str(p, "name") ?? "");
                }).Where(p => p.parsed).Select(p => new Phone(p.id, p.Name))],
                MainInputPhone = Guid.TryParse(Jn.Str(a, "mainInputPhone"), out var mainInput)
                    ? mainInput : default(Guid?),
                Running = a["running"] is not JsonValue rv || !rv.TryGetValue<bool>(out var running) || running,
                InputGain = Jn.Num(a, "inputGain") ?? 1,
                InputChannels = (int)(Jn.Num(a, "inputChannels") ?? 0),
                MonitorVolume = Jn.Num(a, "monitorVolume") ?? 1,
                MonitorMuted = Jn.Bool(a, "monitorMuted")
            };
        }

        ScriptureState? scripture = null;
        // Scripture stays null when the snapshot has no "scripture" section. Reference and Version
        // then become empty strings, never null, while the other text fields may stay null.
        if (Jn.Obj(json, "scripture") is { } sc)
            scripture = new ScriptureState(
                Visible: Jn.Bool(sc, "visible"),
                Reference: Jn.Str(sc, "reference") ?? "",
                Version: Jn.Str(sc, "version") ?? "",
                AutoDetect: Jn.Bool(sc, "autoDetect"))
            {
                Recognized = Jn.Str(sc, "recognized"),
                OnScreen = Jn.Str(sc, "onScreen"),
                Held = Jn.Bool(sc, "held"),
                Callout = Jn.Str(sc, "callout")
            };

        // Cameras, scenes and overlays whose id reads as null are dropped, so every listed entry
        // has an id. Producers are not filtered. A producer with a missing name or role gets an
        // empty string.
        return new RemoteStudioState
        {
            Cameras = [.. Jn.Objs(json, "cameras").Where(c => Jn.Str(c, "id") != null)
                .Select(c => new Camera(Jn.Str(c, "id")!, Jn.Str(c, "label"), Jn.Str(c, "name") ?? "",
                    (int)(Jn.Num(c, "position") ?? 0), Jn.Bool(c, "onAir"), Jn.Bool(c, "onDeck"), Jn.Bool(c, "ptz")))],
            Scenes = [.. Jn.Objs(json, "scenes").Where(c => Jn.Str(c, "id") != null)
                .Select(c => new Scene(Jn.Str(c, "id")!, Jn.Str(c, "name") ?? "", Jn.Bool(c, "isActive")))],
            Overlays = [.. Jn.Objs(json, "overlays").Where(c => Jn.Str(c, "id") != null)
                .Select(c => new Overlay(Jn.Str(c, "id")!, Jn.Str(c, "name") ?? "", Jn.Bool(c, "isVisible"), Jn.Str(c, "type") ?? ""))],
            AutoSwitcher = autoSwitcher == null
                ? new AutoSwitcherState(false, false, null, null, false)
                : new AutoSwitcherState(Jn.Bool(autoSwitcher, "running"), Jn.Bool(autoSwitcher, "paused"),
                                        Jn.Str(autoSwitcher, "active"), Jn.Str(autoSwitcher, "onDeck"), Jn.Bool(autoSwitcher, "inControl")),

            IsBroadcasting = Jn.Bool(broadcast, "isBroadcasting"),
            IsStarting = Jn.Bool(broadcast, "isStarting"),
            IsRecording = Jn.Bool(recording, "isRecording"),
            IsBroadcastPaused = Jn.Bool(broadcast, "isPaused"),
            IsRecordingPaused = Jn.Bool(recording, "isPaused"),
            BroadcastMuted = Jn.Bool(json, "broadcastMuted"),
            ShowingFallback = Jn.Bool(program, "showingFallbackScreen"),
            ProgramSource = Jn.Str(program, "source"),
            ProgramOverridden = Jn.Bool(program, "overridden"),

            Audio = audio,
            Scripture = scripture,

            Producers = [.. Jn.Objs(json, "producers")
                .Select(p => new Producer(Jn.Str(p, "name") ?? "", Jn.Bool(p, "isLead"), Jn.Str(p, "role") ?? ""))],
            RecentActions = [.. Jn.Strs(json, "recentActions")],
        };
    }

    /// <summary>One camera on a producer's camera bank. <see cref="OnAir"/> is the
    /// camera the program output cuts to — the title card is not among them; see
    /// <see cref="RemoteStudioState.ShowingFallback"/>.</summary>
    public sealed record Camera(string Id, string? Label, string Name, int Position,
                                bool OnAir, bool OnDeck, bool HasPtz = false)
    {
        /// <summary>The producer-assigned label, falling back to the device name.</summary>
        public string DisplayLabel => Label ?? Name;
    }

    /// <summary>One scene a remote producer can select.</summary>
    public sealed record Scene(string Id, string Name, bool IsActive);

    /// <summary>One overlay layer.</summary>
    public sealed record Overlay(string Id, string Name, bool IsVisible, string Type = "");

    /// <summary>One audio source on a producer's control deck.</summary>
    public sealed record AudioSource(string Id, string Name, double Volume, double Level);

    /// <summary>One input device the operator might capture from.</summary>
    public sealed record InputDevice(uint Id, string? Name);

    /// <summary>One phone the desktop has paired.</summary>
    public sealed record Phone(Guid Id, string Name);

    /// <summary>The control deck: the master gain and both meters the operator works with,
    /// and every source on it.</summary>
    public sealed record AudioState
    {
        /// <summary>
        /// This default of 1 matches the FromJson fallback. Keep the two equal so that built and
        /// parsed decks agree.
        /// </summary>
        public double Master { get; init; } = 1;
        public double LevelLeft { get; init; }
        public double LevelRight { get; init; }
        public bool LowCut { get; init; }
        public bool EchoCancellation { get; init; }
        public IReadOnlyList<AudioSource> Sources { get; init; } = Array.Empty<AudioSource>();
        public IReadOnlyList<InputDevice> InputDevices { get; init; } = Array.Empty<InputDevice>();

        /// <summary>The chosen input device's name.</summary>
        public string? InputDevice { get; init; }
        public IReadOnlyList<Phone> Phones { get; init; } = Array.Empty<Phone>();

        /// <summary>The paired phone whose microphone the studio listens to.</summary>
        public Guid? MainInputPhone { get; init; }

        /// <summary>Whether the desktop is running its own capture.</summary>
        public bool Running { get; init; } = true;
        /// <summary>
        /// As with Master, the default of 1 here must match the FromJson fallback.
        /// </summary>
        public double InputGain { get; init; } = 1;
        /// <summary>
        /// The FromJson cast truncates toward zero, so a value of 2.9 becomes 2. An absent value
        /// leaves 0.
        /// </summary>
        public int InputChannels { get; init; }
        public double MonitorVolume { get; init; } = 1;
        public bool MonitorMuted { get; init; }
    }

    /// <summary>The scripture display.</summary>
    public sealed record ScriptureState(bool Visible = false,
                                        string Reference = "",
                                        string Version = "",
                                        bool AutoDetect = false)
    {
        /// <summary>What the desktop last heard.</summary>
        public string? Recognized { get; init; }

        /// <summary>What the screen itself carries.</summary>
        public string? OnScreen { get; init; }

        /// <summary>The chosen verses are on screen, held.</summary>
        public bool Held { get; init; }

        /// <summary>The reference shown as a callout.</summary>
        public string? Callout { get; init; }
    }
    /// <summary>
    /// The positional defaults give the same all-false, no-source state used when the section is
    /// absent.
    /// </summary>
    public sealed record AutoSwitcherState(bool Running = false, bool Paused = false, string? Active = null, string? OnDeck = null, bool InControl = false);
    /// <summary>
    /// Role defaults to an empty string, the same value FromJson uses when the field is missing.
    /// </summary>
    public sealed record Producer(string Name, bool IsLead, string Role = "");
}
