/*
 * Backs a studio panel that edits creator effects for one camera at a time, using the JSON blob
 * stored for that camera in the studio settings. Each getter reads a freshly parsed
 * CreatorEffectsSpec from that blob. Each setter clamps or normalizes its value, then hands a
 * single path to Write, which stores the updated blob back for the camera and calls
 * SettingsChanged. Voice choice and voice tuning go through studio-wide state rather than the
 * per-camera blob, and camera hits are sent straight to the studio's impact effects. Summary
 * properties turn the current state of each section into a short status line.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cinematic;
using static PelvaLia.Core.ViewModels.Cinematic.CinematicCatalog;
using ST = PelvaLia.Core.State.Studio;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>
/// The AI Creator Effects module of the Studio tool belt. Behind-the-subject
/// backgrounds (blur, color pop, solid, gradient, an imported picture), the
/// looks, behind-subject text, the voice change, and the camera hits.
///
/// Every choice lives in the picked camera's creator-effects settings.
/// </summary>
public sealed class CreatorEffectsViewModel
{
    /// <summary>
    /// The single source of cameras, settings, voice state and effects; the view model keeps no
    /// copy of any of it.
    /// </summary>
    private readonly Studio _studio;
    public CreatorEffectsViewModel(Studio studio) { _studio = studio; }

    /// <summary>
    /// Creators Pack module gate.
    /// </summary>
    public bool Unlocked => _studio.ModuleUnlocked("creatorEffects");
    /// <summary>
    /// The cameras to work on, in camera order.
    /// </summary>
    public IReadOnlyList<(Guid Id, string Name)> Cameras =>
        _studio.Cameras.Select(c => (c.Id, c.DisplayName)).ToList();

    /// <summary>
    /// The camera being edited: the one you picked, else the live one.
    /// </summary>
    public Guid? SourceId
    {
        get
        {
            // A picked camera is honoured only while it still appears in Cameras; if it has been
            // removed, the program source is used, then the first camera, and null when there are
            // no cameras at all.
            if (_picked is Guid p && Cameras.Any(c => c.Id == p)) return p;
            return _studio.ProgramSourceId ?? Cameras.Select(c => (Guid?)c.Id).FirstOrDefault();
        }
        // The setter stores the pick without checking it; the getter validates it on every read,
        // so a stale id falls back quietly.
        set { _picked = value; }
    }

    /// <summary>
    /// Null means nothing has been picked, so SourceId follows the program source.
    /// </summary>
    private Guid? _picked;

    public string CameraName => SourceId is Guid id
        ? _studio.Settings.CameraDisplayName(id)
        : L10n.Get("No camera yet");

    /// <summary>
    /// Null when there is no camera or the camera has no creator-effects entry yet; Spec and Write
    /// both start from this value.
    /// </summary>
    private JsonElement? Blob
        => SourceId is Guid id
           && _studio.Settings.CreatorEffects.TryGetValue(id, out var e) ? e : null;

    /// <summary>
    /// Parsed again on every access, so callers that read several fields, like the summaries, take
    /// it once into a local.
    /// </summary>
    public CreatorEffectsSpec Spec => CreatorEffectsSpec.Parse(Blob);

    /// <summary>
    /// Every per-camera setter funnels through here with a settings key or a dotted path such as
    /// "looks.&lt;raw value&gt;"; a null value is passed to turn a look off or to clear the
    /// picture.
    /// </summary>
    private void Write(string path, JsonNode? value)
    {
        // With no camera to edit, the write is dropped without any notice.
        if (SourceId is not Guid id) return;
        // The stored blob is replaced by the result of the path update, and only then is
        // SettingsChanged raised, so listeners see the new value.
        _studio.Settings.CreatorEffects[id] = JsonSettingPath.Set(Blob, path, value);
        _studio.SettingsChanged();
    }

    // MARK: - Background

    public static string Title(CreatorBackgroundMode m) => m switch
    {
        CreatorBackgroundMode.Off => L10n.Get("Off"),
        CreatorBackgroundMode.Bokeh => L10n.Get("Portrait Blur"),
        CreatorBackgroundMode.ColorPop => L10n.Get("Color Pop"),
        CreatorBackgroundMode.Color => L10n.Get("Solid Color"),
        CreatorBackgroundMode.Gradient => L10n.Get("Gradient"),
        _ => L10n.Get("Picture")
    };

    /// <summary>
    /// Background modes are stored as their raw string from CinematicCatalog, not as the enum's
    /// number.
    /// </summary>
    private static string Raw<T>(T v) where T : struct, Enum => CinematicCatalog.Raw(v);

    public CreatorBackgroundMode Background
    {
        get => Spec.Background;
        set => Write("background", JsonValue.Create(Raw(value)));
    }

    public double BokehStrength
    {
        get => Spec.BokehStrength;
        // Example: 0 is stored as 0.05 and 1.3 as 1.0, so a blur that is turned on is never zero.
        set => Write("bokehStrength", JsonValue.Create(Math.Clamp(value, 0.05, 1.0)));
    }

    public double ColorPopSaturation
    {
        get => Spec.ColorPopSaturation;
        // The stored key name differs from the property name, and saturation is capped at 0.6.
        set => Write("colorPopBackgroundSaturation",
            JsonValue.Create(Math.Clamp(value, 0.0, 0.6)));
    }

    public string BackgroundColorHex
    {
        get => Spec.BackgroundColorHex;
        set => Write("backgroundColorHex", JsonValue.Create(value));
    }

    public string GradientTopHex
    {
        get => Spec.GradientTopHex;
        set => Write("gradientTopHex", JsonValue.Create(value));
    }

    public string GradientBottomHex
    {
        get => Spec.GradientBottomHex;
        set => Write("gradientBottomHex", JsonValue.Create(value));
    }

    /// <summary>
    /// The imported picture behind the subject, as a path on disk.
    /// Null: no picture chosen.
    /// </summary>
    public string? BackgroundImagePath
    {
        get => Spec.BackgroundImagePath;
        // Null stays null instead of becoming a JSON string, which clears the chosen picture.
        set => Write("backgroundImagePath", value is null ? null : JsonValue.Create(value));
    }

    public double EdgeSoftness
    {
        get => Spec.EdgeSoftness;
        set => Write("edgeSoftness", JsonValue.Create(Math.Clamp(value, 0.0, 1.0)));
    }

    // MARK: - Looks

    public static string Title(CreatorLook l) => l switch
    {
        CreatorLook.BackgroundDim => L10n.Get("Dim"),
        CreatorLook.SubjectGlow => L10n.Get("Glow"),
        CreatorLook.NeonOutline => L10n.Get("Neon"),
        CreatorLook.DuotoneRoom => L10n.Get("Duotone"),
        CreatorLook.PixelateRoom => L10n.Get("Pixelate"),
        CreatorLook.SoftFocus => L10n.Get("Soft"),
        CreatorLook.Warmth => L10n.Get("Warmth"),
        CreatorLook.VintageFilm => L10n.Get("Vintage"),
        CreatorLook.DreamyGlow => L10n.Get("Dreamy"),
        CreatorLook.Comic => L10n.Get("Comic"),
        CreatorLook.SpotlightRoom => L10n.Get("Spotlight"),
        CreatorLook.RainbowOutline => L10n.Get("Rainbow"),
        CreatorLook.GlitchEdge => L10n.Get("Glitch"),
        CreatorLook.ColorSpinRoom => L10n.Get("Spin"),
        CreatorLook.KaleidoscopeRoom => L10n.Get("Prism"),
        CreatorLook.Halftone => L10n.Get("Halftone"),
        CreatorLook.Sketch => L10n.Get("Sketch"),
        CreatorLook.Thermal => L10n.Get("Thermal"),
        CreatorLook.NightVision => L10n.Get("Night"),
        _ => L10n.Get("Retro")
    };

    public bool IsOn(CreatorLook l) => Spec.IsOn(l);

    /// <summary>
    /// On and amount share one key: turning a look on stores its default amount there, and turning
    /// it off writes null to that key.
    /// </summary>
    public void SetLook(CreatorLook l, bool on)
        => Write("looks." + CreatorLookInfo.RawValue(l),
            on ? JsonValue.Create(CreatorLookInfo.DefaultAmount(l)) : null);

    public double Amount(CreatorLook l) => Spec.Amount(l);

    public void SetAmount(CreatorLook l, double v)
    {
        // Per-look bounds, passed as (minimum, maximum) to Math.Clamp.
        var r = CreatorLookInfo.AmountRange(l);
        // Writes the same "looks.<raw value>" key that SetLook uses.
        Write("looks." + CreatorLookInfo.RawValue(l), JsonValue.Create(
            Math.Clamp(v, r.Item1, r.Item2)));
    }

    public double LookCycleSeconds
    {
        get => Spec.LookCycleSeconds;
        // The time for one look cycle is kept between 2 and 60 seconds.
        set => Write("lookCycleSeconds", JsonValue.Create(Math.Clamp(value, 2.0, 60.0)));
    }

    /// <summary>
    /// The color wells one look offers, in panel order: (caption, json key).
    /// </summary>
    public static IReadOnlyList<(string Label, string Key)> ColorsOf(CreatorLook l) => l switch
    {
        CreatorLook.SubjectGlow => new[] { ("Glow", "glowColorHex") },
        CreatorLook.NeonOutline => new[] { ("Line", "neonColorHex") },
        CreatorLook.DuotoneRoom => new[] { ("Shadows", "duotoneShadowHex"),
                                           ("Highlights", "duotoneHighlightHex") },
        CreatorLook.ColorSpinRoom => new[] { ("First", "spinColorAHex"),
                                             ("Second", "spinColorBHex") },
        _ => Array.Empty<(string, string)>()
    };

    /// <summary>
    /// A color written to the blob under this key takes precedence; otherwise the matching Spec
    /// default is used. Any key not listed falls through to the second spin color.
    /// </summary>
    public string Color(string key)
        => JsonSettingPath.String(Blob, key, null)
           ?? (key switch
           {
               "glowColorHex" => Spec.GlowColorHex,
               "neonColorHex" => Spec.NeonColorHex,
               "duotoneShadowHex" => Spec.DuotoneShadowHex,
               "duotoneHighlightHex" => Spec.DuotoneHighlightHex,
               "spinColorAHex" => Spec.SpinColorAHex,
               _ => Spec.SpinColorBHex
           });

    /// <summary>
    /// The hex string is written to the top-level key as given, without any checking.
    /// </summary>
    public void SetColor(string key, string hex) => Write(key, JsonValue.Create(hex));

    public string EffectsSummary
    {
        get
        {
            if (SourceId is null) return L10n.Get("No camera yet");
            var s = Spec;
            // Example: Background Off with no looks gives "Nothing on"; Gradient with two looks
            // gives "Gradient · 2 effects on".
            int n = s.ActiveLooks.Count();
            string looks = n == 1 ? L10n.Get("1 effect on") : L10n.Get("%lld effects on", (long)n);
            if (s.Background == CreatorBackgroundMode.Off)
                return n == 0 ? L10n.Get("Nothing on") : looks;
            return n == 0 ? Title(s.Background) : Title(s.Background) + " · " + looks;
        }
    }

    // MARK: - Text behind the subject

    /// <summary>
    /// Text set where the subject can step in front of it.
    /// </summary>
    public bool BehindTextOn
    {
        get => Spec.BehindTextOn;
        set => Write("behindTextOn", JsonValue.Create(value));
    }

    /// <summary>
    /// Keeps at most the first two lines of the text.
    /// </summary>
    public static string LimitedToTwoLines(string text)
    {
        // Windows line endings are turned into "\n" first, so "\r\n" is not counted as two breaks.
        // Example: "a\r\nb\nc" becomes "a\nb".
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Both branches join with "\n", so text of one or two lines comes back with its line
        // endings normalized.
        return lines.Length > 2 ? string.Join("\n", lines.Take(2)) : string.Join("\n", lines);
    }

    public string BehindText
    {
        get => Spec.BehindText;
        // The text is cut to two lines before it is stored, so the stored value never holds more
        // than two.
        set => Write("behindText", JsonValue.Create(LimitedToTwoLines(value)));
    }

    /// <summary>
    /// 0 at the top of the frame, 1 at the bottom.
    /// </summary>
    public double BehindTextPosition
    {
        get => Spec.BehindTextPosition;
        set => Write("behindTextPosition", JsonValue.Create(Math.Clamp(value, 0.0, 1.0)));
    }

    /// <summary>
    /// Reads the whole stored style, lets the caller change one field, and writes the full object
    /// back under "behindTextStyle" after a round trip through TolerantJson and JsonNode.Parse.
    /// </summary>
    private void WriteStyle(Action<TextStyle> edit)
    {
        var s = Spec.BehindTextStyle;
        edit(s);
        Write("behindTextStyle", JsonNode.Parse(TolerantJson.ToJson(s).GetRawText()));
    }

    /// <summary>
    /// The text size as a share of the frame height (0.03 to 0.5), stored
    /// against a 1080-line frame.
    /// </summary>
    public double BehindTextSize
    {
        // The stored size is in lines of a 1080-line frame; for example, a stored 108 reads as
        // 0.1.
        get => Spec.BehindTextStyle.Size / 1080.0;
        // Example: 0.1 is stored as 108; the clamp keeps stored sizes between 32 (0.03 × 1080 =
        // 32.4, rounded) and 540.
        set => WriteStyle(s => s.Size =
            Math.Round(Math.Clamp(value, 0.03, 0.5) * 1080.0));
    }

    public string? BehindTextColorHex
    {
        // Colors are stored without a leading "#"; the getter always adds exactly one, so "ff0000"
        // and "#ff0000" both read as "#ff0000".
        get => "#" + Spec.BehindTextStyle.TextColorHex.TrimStart('#');
        set => WriteStyle(s => s.TextColorHex = value!.TrimStart('#'));
    }

    public string TextBehindSummary
    {
        get
        {
            if (SourceId is null) return L10n.Get("No camera yet");
            var s = Spec;
            // Only the first line is shown, trimmed; with no text the summary is just On or Off.
            var first = s.BehindText.Split('\n')[0].Trim();
            var onText = s.BehindTextOn ? L10n.Get("On") : L10n.Get("Off");
            return first.Length == 0 ? onText : onText + " · " + first;
        }
    }

    // MARK: - Voice

    /// <summary>
    /// The change of voice, for the studio program.
    /// </summary>
    public VoiceEffect Voice => _studio.VoiceEffect;

    /// <summary>Press a voice; press the one that is on to get your own back.</summary>
    public void PressVoice(VoiceEffect e) =>
        _studio.SetVoiceEffect(Voice == e ? VoiceEffect.Off : e);

    /// <summary>
    /// For the voice that is already on, the help text also explains that pressing it again
    /// restores your own voice.
    /// </summary>
    public string VoiceHelp(VoiceEffect e) => Voice == e
        ? L10n.Get("%@. Press again for your own voice.", VoiceEffectInfo.Help(e))
        : VoiceEffectInfo.Help(e);

    /// <summary>
    /// What the program will sound like.
    /// </summary>
    public string VoiceSummary => Voice == VoiceEffect.Off
        ? L10n.Get("Your own voice")
        : VoiceEffectInfo.Title(Voice);

    /// <summary>
    /// Tuning is studio-wide, not per camera, and is parsed from settings on every read.
    /// </summary>
    private CreatorEffectsTuning Tuning => CreatorEffectsTuning.Parse(
        _studio.Settings.CreatorEffectsTuning);

    public double VoiceStrength
    {
        get => Tuning.VoiceEffectStrength;
        // Goes through the studio's tuning setter rather than Write, so it does not depend on a
        // camera being selected.
        set => _studio.SetCreatorTuning("voiceEffectStrength",
            JsonValue.Create(System.Math.Clamp(value, 0.0, 1.0)));
    }

    public double VoiceEchoSeconds
    {
        get => Tuning.VoiceEchoSeconds;
        // The echo delay is kept between 0.05 and 1.5 seconds.
        set => _studio.SetCreatorTuning("voiceEchoSeconds",
            JsonValue.Create(System.Math.Clamp(value, 0.05, 1.5)));
    }

    // MARK: - Camera hit

    public bool IsHitOn(ImpactKind k) => ImpactKindInfo.IsToggle(k) && _studio.Effects.Impact.IsOn(k);

    /// <summary>
    /// Fire one hit, while the Creators Pack is unlocked.
    /// </summary>
    public void Hit(ImpactKind k)
    {
        // While the pack is locked, the hit is ignored without any message, unlike PunchIn.
        if (!Unlocked) return;
        _studio.Effects.Impact.Hit(k, ST.EffectsNow);
    }

    /// <summary>
    /// Punch In on the camera being edited, toward its cached face.
    /// Returns null, or the reason nothing happened.
    /// </summary>
    public string? PunchIn()
    {
        // The lock is checked before the camera, so a locked module reports the pack message even
        // when no camera exists.
        if (!Unlocked) return L10n.Get("Punch In is part of the Creators Pack.");
        if (SourceId is not Guid id) return L10n.Get("No camera is live.");
        // Aims at the face position the studio reports for this camera, with the same effects
        // clock as Hit.
        _studio.Effects.TriggerPunchIn(id, _studio.FaceBottomLeft(id), ST.EffectsNow);
        return null;
    }

    public string HitsSummary
    {
        get
        {
            var active = new List<string>();
            // Only toggle hits appear here, in a fixed order; one-shot hits such as Flash never
            // do.
            if (IsHitOn(ImpactKind.Freeze)) active.Add(L10n.Get("Freeze held"));
            if (IsHitOn(ImpactKind.Strobe)) active.Add(L10n.Get("Strobing"));
            if (IsHitOn(ImpactKind.DipToBlack)) active.Add(L10n.Get("Dipped to black"));
            if (IsHitOn(ImpactKind.Mono)) active.Add(L10n.Get("Black and white"));
            // Both spotlight kinds show as the same phrase.
            if (IsHitOn(ImpactKind.Spotlight) || IsHitOn(ImpactKind.SpotlightMono))
                active.Add(L10n.Get("Spotlight on"));
            // Active hits are joined with " · "; when none are on, the text names the camera being
            // edited, if there is one.
            if (active.Count > 0) return string.Join(" · ", active);
            return SourceId is not null
                ? L10n.Get("Ready on %@", CameraName)
                : L10n.Get("Ready");
        }
    }

    /// <summary>Every look that works from the subject matte.</summary>
    public static IReadOnlyList<CreatorLook> AroundYou { get; } =
        Enum.GetValues<CreatorLook>().Where(l => CreatorLookInfo.UsesMatte(l)).ToArray();

    /// <summary>Every picture-wide look: over the background and the subject both.</summary>
    public static IReadOnlyList<CreatorLook> WholePicture { get; } =
        Enum.GetValues<CreatorLook>().Where(l => !CreatorLookInfo.UsesMatte(l)).ToArray();

    /// <summary>
    /// The camera hits, in panel order: (caption, glyph, kind, tooltip).
    /// </summary>
    public static IReadOnlyList<(string Label, string Symbol, ImpactKind Kind, string Action)> Hits { get; } = new (string, string, ImpactKind, string)[]
    {
        ("Flash", "\uE706", ImpactKind.Flash,
            "Flash the program · ⌃⌥F"),
        ("Hit", "\uE9D9", ImpactKind.Shake,
            "Camera Hit: shake the program · ⌃⌥K"),
        ("Freeze", "\uE9CA", ImpactKind.Freeze,
            "Freeze the program · ⌃⌥Z. Press again to unfreeze."),
        ("Pulse", "\uE740", ImpactKind.ZoomPulse,
            "Zoom Pulse: a quick punch in and back out on the program, on the beat"),
        ("Strobe", "\uE781", ImpactKind.Strobe,
            "White flashes on the program until you press it again"),
        ("Dip", "\uE793", ImpactKind.DipToBlack,
            "Dip to Black: fade the program to black; press again to fade back up"),
        ("Glitch", "\uE8B9", ImpactKind.Glitch,
            "A digital glitch: the color channels split and jump"),
        ("B & W", "\uE790", ImpactKind.Mono,
            "Black & White: take the program to black and white; press again for color"),
        ("Spotlight", "\uE754", ImpactKind.Spotlight,
            "Darken the edges of the program around the middle, in color; press again to turn it off"),
        ("Spot B&W", "\uE754", ImpactKind.SpotlightMono,
            "Spotlight B&W: the spotlight in black and white; press again to turn it off"),
    };
}

/// <summary>
/// The shell's hook for opening its window.
/// </summary>
public static class TeleprompterHub
{
    /// <summary>
    /// Null until the shell assigns it, so callers must check before invoking it.
    /// </summary>
    public static Action? OpenWindow { get; set; }
}
