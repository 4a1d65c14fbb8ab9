using System.Text.Json;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The creator's knobs for the impact effects — parsed straight out of the config's
/// `effects` object. Every key is optional; a missing key takes the default below.
/// </summary>
public sealed record CreatorEffectsTuning
{
    // matte — the sample window, clamped to 0.1..2 s.
    public double MatteSampleSeconds { get; init; } = 0.2;

    // punch-in — the zoom and its ease/hold timings, optionally triggered on loud moments.
    public double PunchInZoom { get; init; } = 1.6;
    /// <summary>
    /// Defaults: 0.12 s in, 1.5 s hold and 0.4 s out, 2.02 s in all.
    /// </summary>
    public double PunchInEaseInSeconds { get; init; } = 0.12;
    public double PunchInHoldSeconds { get; init; } = 1.5;
    public double PunchInEaseOutSeconds { get; init; } = 0.4;
    /// <summary>
    /// Off unless the config sets it; the threshold and cooldown below are read either way.
    /// </summary>
    public bool PunchInOnLoudMoments { get; init; }
    public double PunchInLoudnessThreshold { get; init; } = -12;
    public double PunchInLoudCooldownSeconds { get; init; } = 5;

    // freeze — the still holds for the tuned span when it isn't held until released.
    public double FreezeSeconds { get; init; } = 1.5;

    // shake — the damped micro-jiggle.
    public double ShakeSeconds { get; init; } = 0.5;
    public double ShakeStrength { get; init; } = 0.6;
    public double ShakeSpeed { get; init; } = 1.0;

    // flash — the blinding frame.
    public double FlashSeconds { get; init; } = 0.35;
    /// <summary>true (the default): the freeze holds until it is toggled off. false: the freeze
    /// ends by itself after FreezeSeconds.</summary>
    public bool FreezeUntilReleased { get; init; } = true;

    // zoom pulse — the one-shot scale bounce.
    public double ZoomPulseSeconds { get; init; } = 0.5;
    public double ZoomPulseAmount { get; init; } = 0.15;

    // strobe — `StrobeFlashes` fast on/off pulses over the span.
    public double StrobeSeconds { get; init; } = 1.0;
    /// <summary>
    /// A double, so a fractional count passes through to the strobe maths as is.
    /// </summary>
    public double StrobeFlashes { get; init; } = 6;

    // dip-to-black — fade to dark and back over the span.
    public double DipSeconds { get; init; } = 1.0;

    // glitch — chromatic aberration: the channel split decaying over the span.
    public double GlitchSeconds { get; init; } = 0.6;
    /// <summary>The peak channel split strength, 0–1.</summary>
    public double GlitchStrength { get; init; } = 0.5;

    // spotlight / spotlight+mono — the subject in colour in a ring of darkness.
    public double SpotlightStrength { get; init; } = 0.75;
    /// <summary>
    /// Handed to the frame as SpotlightRadius, next to SpotlightStrength, while either spotlight
    /// toggle is on.
    /// </summary>
    public double SpotlightSize { get; init; } = 0.45;

    // speaker voice FX — the effect blend (clamped to 0..1) and the echo's tail (clamped to 0.05..1.5 s).
    public double VoiceEffectStrength { get; init; } = 0.7;
    /// <summary>
    /// These ranges, like the matte window's, hold only for values from Parse; a record built
    /// directly is not clamped.
    /// </summary>
    public double VoiceEchoSeconds { get; init; } = 0.35;

    /// <summary>
    /// Parse sets every property, so the defaults passed here are the ones a config sees; the
    /// initialisers above only apply to a record built directly, so keep both in step. Only the
    /// matte window and the two voice values are clamped; everything else passes through as
    /// written.
    /// </summary>
    public static CreatorEffectsTuning Parse(JsonElement? e) => new()
    {
        MatteSampleSeconds = Math.Clamp(J.Num(e, "matteSampleSeconds", 0.2), 0.1, 2.0),
        PunchInZoom = J.Num(e, "punchInZoom", 1.6),
        PunchInEaseInSeconds = J.Num(e, "punchInEaseInSeconds", 0.12),
        PunchInHoldSeconds = J.Num(e, "punchInHoldSeconds", 1.5),
        PunchInEaseOutSeconds = J.Num(e, "punchInEaseOutSeconds", 0.4),
        PunchInOnLoudMoments = J.Bool(e, "punchInOnLoudMoments", false),
        PunchInLoudnessThreshold = J.Num(e, "punchInLoudnessThreshold", -12),
        PunchInLoudCooldownSeconds = J.Num(e, "punchInLoudCooldownSeconds", 5),
        FreezeSeconds = J.Num(e, "freezeSeconds", 1.5),
        ShakeSeconds = J.Num(e, "shakeSeconds", 0.5),
        ShakeStrength = J.Num(e, "shakeStrength", 0.6),
        ShakeSpeed = J.Num(e, "shakeSpeed", 1),
        FlashSeconds = J.Num(e, "flashSeconds", 0.35),
        FreezeUntilReleased = J.Bool(e, "freezeUntilReleased", true),
        ZoomPulseSeconds = J.Num(e, "zoomPulseSeconds", 0.5),
        ZoomPulseAmount = J.Num(e, "zoomPulseAmount", 0.15),
        StrobeSeconds = J.Num(e, "strobeSeconds", 1),
        StrobeFlashes = J.Num(e, "strobeFlashes", 6),
        DipSeconds = J.Num(e, "dipSeconds", 1),
        GlitchSeconds = J.Num(e, "glitchSeconds", 0.6),
        GlitchStrength = J.Num(e, "glitchStrength", 0.5),
        SpotlightStrength = J.Num(e, "spotlightStrength", 0.75),
        SpotlightSize = J.Num(e, "spotlightSize", 0.45),
        VoiceEffectStrength = Math.Clamp(J.Num(e, "voiceEffectStrength", 0.7), 0, 1),
        VoiceEchoSeconds = Math.Clamp(J.Num(e, "voiceEchoSeconds", 0.35), 0.05, 1.5),
    };
}
