using System.Globalization;

namespace PelvaLia.Core.Suite;

/// <summary>
/// <see cref="CueVerb"/> reference parity: the raw wire word plus the word's
/// family, which is why the sheet needs no key to know which box a line belongs in.
/// </summary>
public static class CueVerbs
{
    /// <summary>
    /// The wire word, exactly as it appears inside the braces. This is the on-air
    /// vocabulary, so it does not change with the interface language.
    /// </summary>
    public static string Raw(this CueVerb verb) => verb switch
    {
        CueVerb.Cam => "CAM",
        CueVerb.Take => "TAKE",
        CueVerb.Preview => "PREVIEW",
        CueVerb.Shot => "SHOT",
        CueVerb.CamGroup => "CAMGROUP",
        CueVerb.Auto => "AUTO",
        CueVerb.Hold => "HOLD",
        CueVerb.LockCam => "LOCKCAM",
        CueVerb.UnlockCam => "UNLOCKCAM",
        CueVerb.Transition => "TRANSITION",
        CueVerb.Scene => "SCENE",
        CueVerb.Safe => "SAFE",
        CueVerb.NoAuto => "NOAUTO",
        CueVerb.AllowAuto => "ALLOWAUTO",
        CueVerb.Ptz => "PTZ",
        CueVerb.PtzPan => "PTZPAN",
        CueVerb.PtzTilt => "PTZTILT",
        CueVerb.PtzZoom => "PTZZOOM",
        CueVerb.PtzFocus => "PTZFOCUS",
        CueVerb.Track => "TRACK",
        CueVerb.Move => "MOVE",
        CueVerb.Style => "STYLE",
        CueVerb.Align => "ALIGN",
        CueVerb.Lyric => "LYRIC",
        CueVerb.Emphasis => "EMPHASIS",
        CueVerb.Role => "ROLE",
        CueVerb.Color => "COLOR",
        CueVerb.Audio => "AUDIO",
        CueVerb.Voice => "VOICE",
        _ => throw new ArgumentOutOfRangeException(nameof(verb)),
    };

    /// <summary>The verb for a wire word, or null when it isn't one.</summary>
    public static CueVerb? Parse(string raw) =>
        Enum.GetValues<CueVerb>().Cast<CueVerb?>().FirstOrDefault(v => v!.Value.Raw() == raw);

    /// <summary>
    /// Which box on the sheet a verb belongs in. A family, not a single command: a
    /// lyric cue is <c>lyric.align</c> and <c>lyric.emphasis</c>, and they get the same
    /// box because they are the same kind of cue.
    /// </summary>
    public static string WireFamily(this CueVerb verb) => verb switch
    {
        CueVerb.Cam or CueVerb.Take or CueVerb.Preview or CueVerb.Shot or CueVerb.CamGroup
            or CueVerb.Auto or CueVerb.Hold or CueVerb.LockCam or CueVerb.UnlockCam
            or CueVerb.Transition or CueVerb.Safe or CueVerb.NoAuto or CueVerb.AllowAuto => "camera",
        CueVerb.Scene => "scene",
        CueVerb.Ptz or CueVerb.PtzPan or CueVerb.PtzTilt or CueVerb.PtzZoom or CueVerb.PtzFocus
            or CueVerb.Track or CueVerb.Move => "ptz",
        CueVerb.Style or CueVerb.Align or CueVerb.Lyric or CueVerb.Emphasis or CueVerb.Role
            or CueVerb.Color => "lyric",
        _ => "audio",
    };
}

/// <summary>The processor names that may follow <c>{AUDIO:</c> — ten of them.</summary>
public static class CueAudioProcessors
{
    /// <summary>
    /// AudioProcessor matches these case-sensitively; any other first argument is treated as an
    /// audio profile name.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [ "HPF", "EQ", "EXPANDER", "GATE", "COMP", "MULTIBAND",
          "DEESSER", "LIMITER", "MAKEUP", "NOISEREDUCTION" ];
}

/// <summary>
/// One cue: what a line means the moment the song reaches it. Arguments are raw wire
/// words, e.g. <c>CAM:2</c>, <c>STYLE:karaoke</c>, <c>MOVE:1</c>; an optional
/// pre-roll in seconds travels with the cue.
/// </summary>
public sealed record CueCommand(
    CueVerb Verb,
    IReadOnlyList<string> Arguments,
    double? PreRoll = null)
{
    /// <summary>
    /// A bare cue with no arguments, e.g. {HOLD}.
    /// </summary>
    public CueCommand(CueVerb verb) : this(verb, Array.Empty<string>()) { }

    /// <summary>
    /// Null when the cue has no arguments.
    /// </summary>
    public string? First => Arguments.Count > 0 ? Arguments[0] : null;

    /// <summary>The processor an <c>{AUDIO:…}</c> tag names, or null for every other verb
    /// and for an AUDIO whose first argument is not a known processor — the <i>profile</i>
    /// form (<c>{AUDIO:PODCAST}</c>), which passes through untouched.</summary>
    public string? AudioProcessor =>
        Verb == CueVerb.Audio && First is { } name && CueAudioProcessors.All.Contains(name)
            ? name
            : null;

    /// <summary>
    /// The integration vocabulary this cue transmits as.
    /// </summary>
    public string WireName => Verb switch
    {
        CueVerb.Audio => AudioProcessor is null ? "audio.profile" : "audio.processor",
        CueVerb.Take => "camera.take",
        CueVerb.Cam => "camera.select",
        CueVerb.Preview => "camera.preview",
        CueVerb.Voice => "audio.voice",
        _ => Verb.WireFamily() + "." + Verb.Raw().ToLowerInvariant(),
    };

    /// <summary>Re-encoded inside braces, for review and the bracket workbench help. A
    /// pre-roll re-encodes as <c>{PRE:n}</c> in front of the cue itself.</summary>
    public string Tag
    {
        get
        {
            // The verb and then each argument, joined by colons: Cam with ["2"] gives CAM:2. Raw
            // keeps this free of the interface language.
            var inner = string.Join(":", new[] { Verb.Raw() }.Concat(Arguments));
            // Without a pre-roll the result is just the braced cue.
            if (PreRoll is not { } seconds) return "{" + inner + "}";
            // Invariant culture: {PRE:2.5} and {PRE:60} are files another machine reads.
            var whole = Math.Round(seconds) == seconds;
            // Whole seconds print without a decimal point, so 60.0 gives "60" and 2.5 gives "2.5".
            var shown = whole ? ((long)seconds).ToString(CultureInfo.InvariantCulture)
                              : seconds.ToString("G", CultureInfo.InvariantCulture);
            // Pre-roll and cue share one brace pair, separated by a space: 2.5 seconds on CAM:2
            // gives {PRE:2.5 CAM:2}.
            return "{PRE:" + shown + " " + inner + "}";
        }
    }
}

/// <summary>
/// A piece of cue text with the on-air signals it carries: emphasis, a colour name
/// and a role.
/// </summary>
public sealed record CueTextRun(
    string Text,
    bool IsEmphasised = false,
    string? ColorName = null,
    string? Role = null)
{
    /// <summary>True when the run carries no on-air signal of its own.</summary>
    public bool IsPlain => !IsEmphasised && ColorName is null && Role is null;
}
