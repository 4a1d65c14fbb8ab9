using PelvaLia.Core.Json;

namespace PelvaLia.Core.Settings;

/// <summary>
/// How much of the app shows: Basic for volunteers, More for creative control, Full for everything.
/// </summary>
public enum ControlLevel
{
    Basic,
    More,
    Full,
}

/// <summary>When a setting key is written to the settings file.</summary>
public enum WriteMode
{
    /// <summary>Written on every save.</summary>
    Always,
    /// <summary>Written only when the value is set (not null).</summary>
    IfPresent,
    /// <summary>Read but never written.</summary>
    Never,
}

/// <summary>What an audio input carries; picks its broadcast sound treatment.</summary>
public enum AudioContentType
{
    FullMix,
    Choir,
    WorshipLeader,
    SoloVocal,
    Speech,
    Instrument,
    Audience,
}

/// <summary>What auto-framing follows on a camera.</summary>
public enum AutoFrameSubject
{
    People,
    TwoPeople,
    CatsAndDogs,
    /// <summary>An object the operator picks (e.g. a ball); person and animal detection leave its crop alone.</summary>
    ChosenObject,
}

/// <summary>How push and pull actions drive a camera: chosen automatically, by the zoom motor, or by a digital crop.</summary>
public enum DigitalActionMode
{
    Auto,
    Motor,
    Digital,
}

public enum MediaLibraryTileSize
{
    Small,
    Medium,
    Large,
    ExtraLarge,
}

public enum ScenesViewMode
{
    List,
    Grid,
}

/// <summary>Which point of a detected person must fall inside a stage zone.</summary>
public enum StageZoneContainmentMode
{
    Center,
    BottomCenter,
    TopCenter,
    MultiSample,
}

/// <summary>File format of separately recorded audio.</summary>
public enum SeparateAudioFormat
{
    [SwiftRaw("AAC")] Aac,
    [SwiftRaw("WAV")] Wav,
    [SwiftRaw("ALAC")] AppleLossless,
    [SwiftRaw("FLAC")] Flac,
    [SwiftRaw("MP3")] Mp3,
    [SwiftRaw("PCM")] RawPcm,
}

/// <summary>Timecode frame rates; the drop-frame rates count at 30 and 60.</summary>
public enum TimecodeRate
{
    [SwiftRaw("23.976")] Fps23_976,
    [SwiftRaw("24")] Fps24,
    [SwiftRaw("25")] Fps25,
    [SwiftRaw("29.97")] Fps29_97,
    [SwiftRaw("30")] Fps30,
    [SwiftRaw("50")] Fps50,
    [SwiftRaw("59.94")] Fps59_94,
}

/// <summary>The interface style (palette family), in the order the Looks menu lists them.</summary>
public enum UIStyle
{
    Original,
    Apple,
    Lomography,
    GoldCard,
    GoldCardLime,
    JerseyMesh,
    PebbleLeather,
    KraftChili,
    Network,
    NetworkMidnight,
    NetworkEmerald,
    NetworkAmethyst,
    BottomLine,
    PowerLevel,
    /// <summary>Not in the Looks menu, so it paints the Original palette; rail keys fill with the palette's own brushes.</summary>
    Tray,
}
