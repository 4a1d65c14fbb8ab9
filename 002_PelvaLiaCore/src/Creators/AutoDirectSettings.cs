namespace PelvaLia.Core.Creators;

using System.Text.Json;

/// <summary>
/// The AUTO DIRECT configuration: which scene each directing state plays, how long each
/// detector waits, and the voice cues. A pure value. Unset scenes make AUTO DIRECT inert for
/// that state, which is the safe default.
/// </summary>
public sealed record AutoDirectSettings
{
    /// <summary>
    /// Off unless the JSON sets it, and Parse also defaults it to false.
    /// </summary>
    public bool Enabled { get; init; }

    /// What each state plays; null = not configured (see SceneFor for the fallbacks).
    public Guid? TalkingSceneId { get; init; }
    public Guid? DemoSceneId { get; init; }
    public Guid? VideoSceneId { get; init; }
    public Guid? SlidesSceneId { get; init; }
    public Guid? ReadingSceneId { get; init; }
    public Guid? AwaySceneId { get; init; }
    public Guid? ShowSceneId { get; init; }

    public double DemoEnterSeconds { get; init; } = 0.4;
    /// Pointer travel (points) below which a frontmost demo app does not count as demoing.
    public double DemoTravelPoints { get; init; } = 40;
    public double ReturnToTalkingSeconds { get; init; } = 3;
    /// Anti-flapping floor: the least time a scene is held before switching again.
    public double MinimumSceneSeconds { get; init; } = 2;

    /// <summary>
    /// Empty unless configured, read from "demoAppBundleIds".
    /// </summary>
    public IReadOnlyList<string> DemoApps { get; init; } = [];

    /// Presentation apps that drive the slides state.
    public IReadOnlyList<string> SlidesApps { get; init; } =
        ["com.apple.iWork.Keynote", "com.microsoft.Powerpoint", "POWERPNT", "Keynote"];

    public bool TypingCounts { get; init; } = true;

    // ── Detector settings ────────────────────────────────────────────
    /// The share of the screen a video must cover to count as the video state.
    public double VideoAreaFraction { get; init; } = 0.2;
    public double VideoEnterSeconds { get; init; } = 1.5;
    public double VideoExitSeconds { get; init; } = 1.5;
    public double ReadingEnterSeconds { get; init; } = 1.5;
    public double AwayEnterSeconds { get; init; } = 4;
    public double ShowEnterSeconds { get; init; } = 0.6;
    /// How long a voice cue is held before the detectors may take over again.
    public double VoiceCueHoldSeconds { get; init; } = 8;

    /// Spoken pattern ⇒ state.
    public IReadOnlyDictionary<string, string> VoiceCues { get; init; } = new Dictionary<string, string>
    {
        ["look at the screen"] = "demo",
        ["let me show you"] = "demo",
        ["on my screen"] = "demo",
        ["back to me"] = "talking",
        ["back to camera"] = "talking",
    };

    /// The audio level that counts as speech.
    public double SpeechLevel { get; init; } = 0.1;

    /// The camera used for the away state; null = none configured.
    public Guid? AwayCameraId { get; init; }

    /// The scene a state plays. Video, slides and reading fall back to the demo scene; away
    /// and show fall back to the talking scene. Null = nothing to play for that state, which
    /// AUTO DIRECT treats as inert.
    public Guid? SceneFor(AutoDirectState s) => s switch
    {
        AutoDirectState.Talking => TalkingSceneId,
        AutoDirectState.Demo => DemoSceneId,
        AutoDirectState.Video => VideoSceneId ?? DemoSceneId,
        AutoDirectState.Slides => SlidesSceneId ?? DemoSceneId,
        AutoDirectState.Reading => ReadingSceneId ?? DemoSceneId,
        AutoDirectState.Away => AwaySceneId ?? TalkingSceneId,
        _ => ShowSceneId ?? TalkingSceneId,
    };

    /// <summary>
    /// A missing key, a non-string value or a string that does not parse as a Guid gives null. That
    /// leaves the scene unconfigured rather than failing the parse.
    /// </summary>
    private static Guid? Id(JsonElement? e, string key)
        => e is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.String && Guid.TryParse(v.GetString(), out var g) ? g : null;

    /// <summary>
    /// Only a JSON number is accepted. A quoted "2" falls back to the default. No range is
    /// enforced, so zero or negative values pass through.
    /// </summary>
    private static double Num(JsonElement? e, string key, double d)
        => e is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;

    /// <summary>
    /// Only JSON true/false count. A string like "true" falls back to the default.
    /// </summary>
    private static bool Bool(JsonElement? e, string key, bool d)
        => e is { ValueKind: JsonValueKind.Object } && e.Value.TryGetProperty(key, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : d;

    /// <summary>
    /// Returns null only when the key is missing or is not an array, so the caller keeps the
    /// default. An empty array returns an empty list and replaces the default. Non-string items are
    /// dropped.
    /// </summary>
    private static IReadOnlyList<string>? List(JsonElement? e, string key)
        => e is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(key, out var a)
            && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
               .Select(x => x.GetString()!).ToList() : null;

    /// <summary>
    /// A null or non-object element yields all defaults, so AUTO DIRECT stays disabled. Keys are
    /// camelCase, and the two app lists are read from the "...AppBundleIds" keys.
    /// </summary>
    public static AutoDirectSettings Parse(JsonElement? e)
    {
        // A default instance supplies the fallbacks, so each default is written only once, in its
        // property initializer.
        var d = new AutoDirectSettings();
        // A present voiceCues object replaces the whole default cue table, not merged. Non-string
        // values are skipped, so {} leaves no cues.
        return new AutoDirectSettings
        {
            Enabled = Bool(e, "enabled", false),
            TalkingSceneId = Id(e, "talkingSceneId"),
            DemoSceneId = Id(e, "demoSceneId"),
            VideoSceneId = Id(e, "videoSceneId"),
            SlidesSceneId = Id(e, "slidesSceneId"),
            ReadingSceneId = Id(e, "readingSceneId"),
            AwaySceneId = Id(e, "awaySceneId"),
            ShowSceneId = Id(e, "showSceneId"),
            AwayCameraId = Id(e, "awayCameraId"),
            DemoEnterSeconds = Num(e, "demoEnterSeconds", d.DemoEnterSeconds),
            DemoTravelPoints = Num(e, "demoTravelPoints", d.DemoTravelPoints),
            ReturnToTalkingSeconds = Num(e, "returnToTalkingSeconds", d.ReturnToTalkingSeconds),
            MinimumSceneSeconds = Num(e, "minimumSceneSeconds", d.MinimumSceneSeconds),
            DemoApps = List(e, "demoAppBundleIds") ?? d.DemoApps,
            SlidesApps = List(e, "slidesAppBundleIds") ?? d.SlidesApps,
            TypingCounts = Bool(e, "typingCounts", true),
            VideoAreaFraction = Num(e, "videoAreaFraction", d.VideoAreaFraction),
            VideoEnterSeconds = Num(e, "videoEnterSeconds", d.VideoEnterSeconds),
            VideoExitSeconds = Num(e, "videoExitSeconds", d.VideoExitSeconds),
            ReadingEnterSeconds = Num(e, "readingEnterSeconds", d.ReadingEnterSeconds),
            AwayEnterSeconds = Num(e, "awayEnterSeconds", d.AwayEnterSeconds),
            ShowEnterSeconds = Num(e, "showEnterSeconds", d.ShowEnterSeconds),
            VoiceCueHoldSeconds = Num(e, "voiceCueHoldSeconds", d.VoiceCueHoldSeconds),
            VoiceCues = e is { ValueKind: JsonValueKind.Object } el
                        && el.TryGetProperty("voiceCues", out var vc)
                        && vc.ValueKind == JsonValueKind.Object
                ? vc.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                    .ToDictionary(p => p.Name, p => p.Value.GetString()!)
                : d.VoiceCues,
            SpeechLevel = Num(e, "speechLevel", d.SpeechLevel),
        };
    }
}
