/*
 * Builds a fixed, ordered catalog of cinematic effect cards for a settings shelf, together with
 * the helpers that make their controls and the localized text around them. Each card bundles an
 * id, a section, English title, subtitle and help text, an optional on/off setting path, a list of
 * controls, the store its values live in, a badge, and an optional trigger with action and release
 * labels. The small factories S, Check, Seg and Hue fill in the common control shapes. EnumChoices
 * and Raw turn an enum into choices keyed by the lowercased member name, which is the same string
 * the cards use as their DefaultRaw. Card looks a card up by id, and SectionTitle and
 * SectionSubtitle supply the localized headings for each section.
 */
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Cinematic;

/// <summary>
/// Every cinematic effect, in shelf order.
///
/// Labels are stored in English and translated where they are used, the
/// same as every other panel in the app. Raw values and setting paths are
/// written in full because a control cannot work out its own path from its
/// label, especially when the label is given in someone else's language.
/// </summary>
public static class CinematicCatalog
{
  /// <summary>The colour wheel's seven swatches: label and hue on a 0 to 1 turn.</summary>
  public static readonly IReadOnlyList<(string Colour, double Hue)> Swatches =
  [
    ("Red", 0.000),
    ("Orange", 0.083),
    ("Yellow", 0.167),
    ("Green", 0.333),
    ("Cyan", 0.500),
    ("Blue", 0.611),
    ("Magenta", 0.833),
  ];

  /// <summary>
  /// Initialized once, during the static initialization of the class, by calling Build; every read
  /// after that returns the same list in shelf order. Static initializers run in textual order, so
  /// Swatches is already set by the time Build runs, although Build does not read it. Card searches
  /// this list, so the order here is the order a lookup scans.
  /// </summary>
  public static IReadOnlyList<CinematicCard> Cards { get; } = Build();

  /// <summary>
  /// Slider factory that passes its arguments to CinematicControl in the order kind, title, path,
  /// min, max, step, default, format. Without overrides a slider runs from 0 to 1 in steps of 0.01
  /// and shows as a percent. For example, S("Threshold", "halation.threshold", 0.75, min: 0.3, max:
  /// 0.95) gives a 0.3 to 0.95 slider that starts at 0.75. Camera Shake calls it positionally:
  /// S("Speed", "speed", 1, 0.25, 4, 0.05, Times) gives min 0.25, max 4 and step 0.05. Nothing here
  /// checks that the default lies inside the range.
  /// </summary>
  private static CinematicControl S(string title, string path, double def,
      double min = 0, double max = 1, double step = 0.01,
      CinematicFormat f = CinematicFormat.Percent) =>
      new(CinematicControlKind.Slider, title, path, min, max, step, def, f);

  /// <summary>
  /// Checkbox factory whose default is false unless one is passed; in this catalog only the grain
  /// card's Mono grain passes true. Slider-only arguments such as min, max and step are left to the
  /// CinematicControl defaults.
  /// </summary>
  private static CinematicControl Check(string title, string path, bool def = false) =>
      new(CinematicControlKind.Check, title, path, DefaultBool: def);

  /// <summary>
  /// Segmented-control factory. The default is typed object so it can be either a string raw value
  /// or a bool, as in Anamorphic's Tint, whose choices carry false and true. Each call in the
  /// catalog passes a default equal to one of its choices' raw values, but this method does not
  /// compare them.
  /// </summary>
  private static CinematicControl Seg(string title, string path, object def, params CinematicChoice[] choices) =>
      new(CinematicControlKind.Segmented, title, path, Choices: choices, DefaultRaw: def);

  /// <summary>
  /// Swatch-row factory with an empty title and a fixed 0 to 1 range in steps of 0.01, matching the
  /// turn scale used by Swatches. Split Toning and Selective Color place it directly above a
  /// HueDegrees slider on the same path, so both controls edit one value. The slider stops at 0.999
  /// while this row allows up to 1.
  /// </summary>
  private static CinematicControl Hue(string path, double def) =>
      new(CinematicControlKind.Swatches, "", path, 0, 1, 0.01, def);

  /// <summary>One choice per enum value, labelled by <paramref name="label"/> and keyed by its raw value.</summary>
  private static CinematicChoice[] EnumChoices<T>(Func<T, string> label) where T : struct, Enum =>
      Enum.GetValues<T>().Select(v => new CinematicChoice(label(v), Raw(v))).ToArray();

  /// <summary>
  /// Returns a new list grouped by section in shelf order: Color, Light, Lens, Moves, On Set. The
  /// aspect card is listed under the Light comment but declares CinematicSection.Lens, so its
  /// section field decides where it belongs, not its position. Crash Zoom, Dolly Zoom, Hero Shot
  /// and Freeze have no isOnPath, so they have no switch and act only through their trigger. Camera
  /// Shake breaks the pattern: its id has no "cinematic." prefix, it lives in the Shake store with
  /// bare paths (isOn, intensity, speed), and its Presets control has an empty path and
  /// dictionaries keyed by the slider paths. Freeze, Whip Pan and Slate set Store on individual
  /// controls, and Whip Pan's Duration writes crossfadeDuration in the Crossfade store. The Film
  /// Look, Light Leak and Aspect choices get their labels from Label while this method runs, so the
  /// labels that call L10n.Get hold the text it returned at that moment. Hero Shot's grid index
  /// runs from 0 to 8 in whole steps and starts at 4, the middle of that range.
  /// </summary>
  private static List<CinematicCard> Build() =>
  [
      // 1. Color ------------------------------------------------ //

      new(id: "cinematic.lut", section: CinematicSection.Color,
          title: "LUT", subtitle: "Grade with a .cube table",
          intent: "Load a .cube lookup table (1D or 3D) from your colorist or camera maker. Intensity mixes it with the ungraded picture.",
          isOnPath: "lut.isOn",
          controls: [
              new(CinematicControlKind.LutFile, "File", "lut.path", DefaultNum: 0),
              S("Intensity", "lut.intensity", 1),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE790"),

      new(id: "cinematic.filmLook", section: CinematicSection.Color,
          title: "Film Look", subtitle: "Teal and orange, and more",
          intent: "A ready-made color look, from a warm print film to a cold thriller. Intensity mixes it with the original picture.",
          isOnPath: "filmLook.isOn",
          controls: [
              new(CinematicControlKind.Segmented, "Look", "filmLook.preset",
                  Choices: EnumChoices<FilmLookPreset>(Label), DefaultRaw: "tealOrange"),
              S("Intensity", "filmLook.intensity", 0.8),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE8B9"),

      new(id: "cinematic.splitToning", section: CinematicSection.Color,
          title: "Split Toning", subtitle: "Tint shadows and highlights",
          intent: "One color in the shadows and another in the highlights, the way teal and orange grades are built.",
          isOnPath: "splitToning.isOn",
          controls: [
              Hue("splitToning.shadowHue", 0.55),
              S("Shadows", "splitToning.shadowHue", 0.55, max: 0.999, f: CinematicFormat.HueDegrees),
              Hue("splitToning.highlightHue", 0.08),
              S("Highlights", "splitToning.highlightHue", 0.08, max: 0.999, f: CinematicFormat.HueDegrees),
              S("Balance", "splitToning.balance", 0.5),
              S("Amount", "splitToning.amount", 0.5),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE790"),

      new(id: "cinematic.selectiveColor", section: CinematicSection.Color,
          title: "Selective Color", subtitle: "Keep one color",
          intent: "Keeps one color, such as a red dress, and turns everything else black and white.",
          isOnPath: "selectiveColor.isOn",
          controls: [
              Hue("selectiveColor.hue", 0),
              S("Hue", "selectiveColor.hue", 0, max: 0.999, f: CinematicFormat.HueDegrees),
              S("Range", "selectiveColor.range", 0.08, min: 0.01, max: 0.4),
              S("Softness", "selectiveColor.softness", 0.5),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE790"),

      new(id: "cinematic.dayForNight", section: CinematicSection.Color,
          title: "Day for Night", subtitle: "Daylight as moonlight",
          intent: "Underexposes, cools and desaturates the picture and crushes the blacks, so daylight reads as night.",
          isOnPath: "dayForNight.isOn",
          controls: [S("Amount", "dayForNight.amount", 0.6)],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE708"),

      // 2. Light ------------------------------------------------ //

      new(id: "cinematic.halation", section: CinematicSection.Light,
          title: "Halation & Bloom",
          subtitle: "Highlights glow",
          intent: "Bright highlights glow into the dark around them. Slide Halation up for the red-orange fringe film gives off, down for a neutral bloom.",
          isOnPath: "halation.isOn",
          controls: [
              S("Amount", "halation.amount", 0.5),
              S("Threshold", "halation.threshold", 0.75, min: 0.3, max: 0.95),
              S("Radius", "halation.radius", 0.35),
              S("Halation", "halation.halationMix", 0.7),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE706"),

      new(id: "cinematic.lightLeaks", section: CinematicSection.Light,
          title: "Light Leaks & Flares",
          subtitle: "Warm leaks or a flare",
          intent: "Light made in code, laid over the picture. The On Air switch runs it gently for as long as it is on. Fire sends a single burst that ramps in, holds and fades; its three times are in Settings > Video > Cinematic.",
          isOnPath: "lightLeaks.isOn",
          controls: [
              new CinematicControl(CinematicControlKind.Segmented, "Style", "lightLeaks.style",
                  Choices: EnumChoices<LightLeakStyle>(Label), DefaultRaw: "warmLeak"),
              S("Intensity", "lightLeaks.intensity", 0.6),
              S("Speed", "lightLeaks.speed", 0.5),
              S("Across", "lightLeaks.positionX", 0.78),
              S("Up", "lightLeaks.positionY", 0.72),
          ],
          store: CinematicStore.Look, badge: "On Air", trigger: CinematicTrigger.LightLeak,
          actionLabel: "Fire Burst", releaseLabel: "Release", glyph: "\uE706"),

      new(id: "cinematic.anamorphic", section: CinematicSection.Light,
          title: "Anamorphic",
          subtitle: "Horizontal streaks",
          intent: "Horizontal blue or amber streaks from bright lights, as an anamorphic lens makes them. The oval out-of-focus highlights of those lenses cannot be made from a live picture without depth information, so they are not faked here.",
          isOnPath: "anamorphic.isOn",
          controls: [
              S("Streak", "anamorphic.streak", 0.5),
              S("Threshold", "anamorphic.threshold", 0.8, min: 0.3, max: 0.95),
              Seg("Tint", "anamorphic.isAmber", false,
                  new CinematicChoice("Blue", false), new CinematicChoice("Amber", true)),
              Check("2.39:1 crop", "anamorphic.crop239"),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE7B3"),

      new(id: "cinematic.vignette", section: CinematicSection.Light,
          title: "Vignette", subtitle: "Darker edges",
          intent: "Darkens the corners of this camera's own picture, before overlays are added.",
          isOnPath: "vignette.isOn",
          controls: [
              S("Amount", "vignette.amount", 0.5),
              S("Size", "vignette.size", 0.55, min: 0.1),
              S("Softness", "vignette.softness", 0.6),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uEA3A"),

      new(id: "cinematic.aspect", section: CinematicSection.Lens,
          title: "Aspect Mask", subtitle: "Black bars for film",
          intent: "Black bars to a film frame. Changing the ratio opens or closes the bars; how long that takes is set in Settings > Video > Cinematic.",
          isOnPath: "aspect.isOn",
          controls: [
              new CinematicControl(CinematicControlKind.Segmented, "Ratio", "aspect.ratio",
                  Choices: EnumChoices<AspectRatioKind>(Label), DefaultRaw: "cinema239"),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE799"),

      new(id: "cinematic.depthOfField", section: CinematicSection.Lens,
          title: "Depth of Field", subtitle: "Blur the room",
          intent: "Cuts the person out and defocuses everything behind them into round bokeh. How good it looks depends on how cleanly the person is separated from the room: plain backgrounds and good light work best.",
          isOnPath: "depthOfField.isOn",
          controls: [
              S("Blur", "depthOfField.blur", 0.5),
              S("Falloff", "depthOfField.falloff", 0.5),
              S("Bloom", "depthOfField.bloom", 0.4),
              Check("Oval bokeh (anamorphic)", "depthOfField.isOval"),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE722"),

      new(id: "cinematic.tiltShift", section: CinematicSection.Lens,
          title: "Tilt-Shift", subtitle: "A miniature look",
          intent: "Keeps a horizontal band sharp and blurs above and below it, so the scene looks like a model.",
          isOnPath: "tiltShift.isOn",
          controls: [
              S("Focus", "tiltShift.focus", 0.5),
              S("Band", "tiltShift.band", 0.25, min: 0.05, max: 0.8),
              S("Blur", "tiltShift.blur", 0.5),
              S("Pop", "tiltShift.pop", 0.3),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE722"),

      new(id: "cinematic.lens", section: CinematicSection.Lens,
          title: "Lens Character", subtitle: "A vintage lens",
          intent: "The imperfections that make a lens feel like film: color fringing, soft edges and a touch of barrel distortion.",
          isOnPath: "lens.isOn",
          controls: [
              S("Fringe", "lens.fringe", 0.3),
              S("Edges", "lens.edgeSoftness", 0.3),
              S("Distortion", "lens.distortion", 0),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE722"),

      new(id: "cinematic.shutter", section: CinematicSection.Lens,
          title: "Shutter Angle", subtitle: "Motion blur amount",
          intent: "A simulation after capture; real shutter blur is set in the camera itself. 180° is the cinema default and changes nothing. Above it, frames are blended for longer motion blur. Below it, the picture is sharpened and frames are held so movement strobes.",
          isOnPath: "shutter.isOn",
          controls: [
              S("Angle", "shutter.angle", 180, min: 45, max: 360, step: 5, f: CinematicFormat.Degrees),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE722"),

      new(id: "cinematic.grain", section: CinematicSection.Lens,
          title: "Film Grain", subtitle: "Moving grain",
          intent: "Fine, moving grain over the picture, new on every frame.",
          isOnPath: "grain.isOn",
          controls: [
              S("Amount", "grain.amount", 0.35),
              S("Size", "grain.size", 0.3),
              Check("Mono grain", "grain.isMono", true),
          ],
          store: CinematicStore.Look, badge: "On Air", glyph: "\uE8B9"),

      // 3. Moves ------------------------------------------------ //

      new(id: "cinematic.crashZoom", section: CinematicSection.Moves,
          title: "Crash Zoom", subtitle: "A punchy push-in",
          intent: "A very fast digital push-in on the largest face (the center when there is none) with motion blur only while it moves. Works on any camera, no PTZ needed. Fire again while it is held to release early. The in, hold and out times are in Settings > Video > Cinematic.",
          controls: [
              S("Zoom", "crashZoom.zoom", 1.8, min: 1.2, max: 4, step: 0.05, f: CinematicFormat.Times),
              S("Blur", "crashZoom.blur", 0.6),
          ],
          store: CinematicStore.Look, badge: "On Air", trigger: CinematicTrigger.CrashZoom,
          actionLabel: "Fire", releaseLabel: "Release", glyph: "\uE71E"),

      new(id: "cinematic.dollyZoom", section: CinematicSection.Moves,
          title: "Dolly Zoom", subtitle: "The room rushes or stretches",
          intent: "The Vertigo effect: the person holds still while the room behind them rushes in or stretches away. Direction, strength and length come from here; how the camera does it follows this camera's saved Dolly Zoom action in Camera Actions.",
          controls: [
              Seg("Background", "dollyCard.direction", "rushIn",
                  new CinematicChoice("Rushes in", "rushIn"),
                  new CinematicChoice("Stretches away", "stretchAway")),
              S("Strength", "dollyCard.strength", 1.6, min: 1.2, max: 3, step: 0.05, f: CinematicFormat.Times),
              S("Duration", "dollyCard.seconds", 4, min: 0.5, max: 30, step: 0.5, f: CinematicFormat.Seconds),
          ],
          store: CinematicStore.Look, badge: "On Air", trigger: CinematicTrigger.DollyZoom,
          actionLabel: "Fire", releaseLabel: "Stop", glyph: "\uE7B3"),

      new(id: "cinematic.speedRamp", section: CinematicSection.Moves,
          title: "Speed Ramp", subtitle: "Into slow motion",
          intent: "Cuts the last seconds of this camera, then plays them on program: real time, slowing into slow motion, and back to real time. Arm the camera first so its picture is kept ready; the ramp can only use what was kept. Clip length, slow speed and the ramp points are in Settings > Video > Cinematic. Smooth slow motion needs a high-frame-rate camera.",
          isOnPath: "speedRamp.isOn",
          controls: [],
          store: CinematicStore.Look, badge: "Armed", trigger: CinematicTrigger.SpeedRamp,
          actionLabel: "Ramp Last Seconds", releaseLabel: "Stop Ramp", glyph: "\uEC4A"),

      new(id: "cinematic.heroShot", section: CinematicSection.Moves,
          title: "Product Hero Shot", subtitle: "Push-in and glow",
          intent: "One press: a slow push toward the point you pick, a vignette closing in and the highlights glowing, then a smooth release. Press again to release early. Push, hold and release times are in Settings > Video > Cinematic.",
          controls: [
              new CinematicControl(CinematicControlKind.HeroGrid, "Push toward", "heroShot.focusIndex", 0, 8, 1, 4),
              S("Zoom", "heroShot.zoom", 1.35, min: 1.05, max: 2.5, step: 0.05, f: CinematicFormat.Times),
              S("Vignette", "heroShot.vignette", 0.5),
              S("Glow", "heroShot.glow", 0.5),
          ],
          store: CinematicStore.Look, badge: "On Air", trigger: CinematicTrigger.HeroShot,
          actionLabel: "Fire", releaseLabel: "Release", glyph: "\uE734"),

      new(id: "cinematic.freeze", section: CinematicSection.Moves,
          title: "Freeze + Name",
          subtitle: "With a name card",
          intent: "Freezes the whole program on every output, the recording included, with an optional name card that slides in. Leave both fields empty for a plain freeze. The hold time (0 holds until you press again) and the slide-in time are in Settings > Video > Cinematic.",
          controls: [
              new CinematicControl(CinematicControlKind.Text, "Name", "freeze.name", Placeholder: "Jane Doe", Store: CinematicStore.Stage),
              new CinematicControl(CinematicControlKind.Text, "Subtitle", "freeze.subtitle", Placeholder: "Lead Pastor", Store: CinematicStore.Stage),
              new CinematicControl(CinematicControlKind.Segmented, "Card", "freeze.style",
                  Choices: [
                      new CinematicChoice("Lower left", "lowerLeft"),
                      new CinematicChoice("Centered", "centered"),
                  ],
                  Store: CinematicStore.Stage, DefaultRaw: "lowerLeft"),
              new CinematicControl(CinematicControlKind.Slider, "Desaturate", "freeze.desaturate", Store: CinematicStore.Stage),
              new CinematicControl(CinematicControlKind.Slider, "Tint", "freeze.tint", Store: CinematicStore.Stage),
              new CinematicControl(CinematicControlKind.Slider, "Tint hue", "freeze.tintHue", DefaultNum: 0.58, Store: CinematicStore.Stage),
          ],
          store: CinematicStore.Stage, badge: "On Air", trigger: CinematicTrigger.Freeze,
          actionLabel: "Freeze", releaseLabel: "Release", glyph: "\uE9CA"),

      new(id: "cinematic.whipPan", section: CinematicSection.Moves,
          title: "Whip Pan", subtitle: "On every cut",
          intent: "Camera cuts become a whip pan: the picture slides out fast with strong motion blur, the next one slides in blurred. The switch makes it the Default Transition and puts back the one you had when you turn it off; a scene set to its own transition keeps that. The speed is the transition time.",
          isOnPath: "whip.isOn",
          controls: [
              new CinematicControl(CinematicControlKind.Segmented, "Direction", "whip.direction",
                  Choices: [
                      new CinematicChoice("Left", "left"),
                      new CinematicChoice("Right", "right"),
                      new CinematicChoice("Up", "up"),
                      new CinematicChoice("Down", "down"),
                  ],
                  Store: CinematicStore.Stage, DefaultRaw: "left"),
              new CinematicControl(CinematicControlKind.Slider, "Duration", "crossfadeDuration", 0.1, 3, 0.05, 1, CinematicFormat.Seconds, Store: CinematicStore.Crossfade),
          ],
          store: CinematicStore.Stage, badge: "On Air", glyph: "\uE7AD"),

      new(id: "cameraShake", section: CinematicSection.Moves,
          title: "Camera Shake", subtitle: "Handheld jostle",
          intent: "The slight handheld jostle an action scene is shot with, so a fixed camera never looks locked off. The picture zooms in a little to make room to move. Overlays and lower thirds stay steady.",
          isOnPath: "isOn",
          controls: [
              new CinematicControl(CinematicControlKind.Presets, "", "", DefaultNum: 0,
                  Presets: [
            new CinematicPreset("Handheld", new Dictionary<string, double>{ ["intensity"] = 0.25, ["speed"] = 0.8 }),
            new CinematicPreset("Action", new Dictionary<string, double>{ ["intensity"] = 0.5, ["speed"] = 1.8 }),
            new CinematicPreset("Impact", new Dictionary<string, double>{ ["intensity"] = 0.9, ["speed"] = 3.0 }),
          ]),
              S("Intensity", "intensity", 0.35, 0.05, f: CinematicFormat.Percent),
              S("Speed", "speed", 1, 0.25, 4, 0.05, CinematicFormat.Times),
          ],
          store: CinematicStore.Shake, badge: "On Air", trigger: CinematicTrigger.None,
          actionLabel: "Fire", releaseLabel: "Release", glyph: "\uE7B3"),

      // 4. On set ----------------------------------------------- //

      new(id: "cinematic.slate", section: CinematicSection.OnSet,
          title: "Slate", subtitle: "A clapper on each recording",
          intent: "The slate goes after Start Recording, into the recording file only: not the stream, NDI or the virtual camera. It shows the production, scene, take, roll, camera, date and timecode, then ends with a white flash and a beep. Hold times and the beep are in Settings > Video > Cinematic.",
          isOnPath: "slate.isOn",
          controls: [
              new CinematicControl(CinematicControlKind.Text, "Production", "slate.production", Placeholder: "Sunday Service", Store: CinematicStore.Stage),
              new CinematicControl(CinematicControlKind.Text, "Scene", "slate.scene", Placeholder: "12A", Store: CinematicStore.Stage),
              new CinematicControl(CinematicControlKind.Text, "Roll", "slate.roll", Placeholder: "A001", Store: CinematicStore.Stage),
              new CinematicControl(CinematicControlKind.Check, "Slate each Take Review take", "slate.onEachTake", Store: CinematicStore.Stage),
              new CinematicControl(CinematicControlKind.Check, "Upside-down tail slate", "slate.tailSlate", Store: CinematicStore.Stage),
          ],
          store: CinematicStore.Stage, badge: "On", trigger: CinematicTrigger.None,
          actionLabel: "Fire", releaseLabel: "Release", glyph: "\uE8B2"),
  ];

  /// <summary>A card by id, for the Selected Effect window and for Property Panels.</summary>
  public static CinematicCard? Card(string id) => Cards.FirstOrDefault(c => c.Id == id);

  /// <summary>
  /// Maps a section to its localized heading, calling L10n.Get on every call so the text follows
  /// the current language. Only Color, Light, Lens and Moves are matched by name. Every other
  /// value, OnSet or any undefined enum value alike, falls through to the discard arm and gets "On
  /// Set".
  /// </summary>
  public static string SectionTitle(CinematicSection section) => section switch
  {
    CinematicSection.Color => L10n.Get("Color"),
    CinematicSection.Light => L10n.Get("Light"),
    CinematicSection.Lens => L10n.Get("Lens"),
    CinematicSection.Moves => L10n.Get("Moves"),
    _ => L10n.Get("On Set"),
  };

  /// <summary>
  /// Works the same way as SectionTitle: one localized subtitle per named section, with the discard
  /// arm supplying the On Set text for any value not matched above it. A change to the section list
  /// has to be made in both switches to keep each title paired with its subtitle.
  /// </summary>
  public static string SectionSubtitle(CinematicSection section) => section switch
  {
    CinematicSection.Color => L10n.Get("The grade that sets the mood"),
    CinematicSection.Light => L10n.Get("Glow, flare and falloff"),
    CinematicSection.Lens => L10n.Get("Focus, frame and texture"),
    CinematicSection.Moves => L10n.Get("The shots people remember"),
    _ => L10n.Get("For you, not the audience"),
  };

  /// <summary>The raw value of an enum, lowercased the way PropertyPanelSettings stores it.</summary>
  public static string Raw<T>(T v) where T : struct, Enum
  {
    // Enum ToString returns the member name, for example "TealOrange", and returns the number as
    // text for a value that has no named member. Enum names are never empty, so indexing the first
    // character cannot fail.
    var name = v.ToString();
    // Lowercases only the first character and keeps the rest unchanged, so TealOrange becomes
    // "tealOrange", Cinema239 becomes "cinema239" and WarmLeak becomes "warmLeak", matching the
    // DefaultRaw strings in Build. The invariant culture keeps the key the same whatever language
    // the app runs in. A culture-sensitive lowercasing could turn a leading "I" into a different
    // character.
    return char.ToLowerInvariant(name[0]) + name[1..];
  }

  /// <summary>
  /// Display label for each film look, translated through L10n.Get at call time. Seven presets are
  /// matched by name. The discard arm returns "Cool Thriller" for every other value, so any value
  /// not listed above also shows as Cool Thriller.
  /// </summary>
  public static string Label(FilmLookPreset p) => p switch
  {
    FilmLookPreset.TealOrange => L10n.Get("Teal & Orange"),
    FilmLookPreset.PrintFilm => L10n.Get("Print Film"),
    FilmLookPreset.BleachBypass => L10n.Get("Bleach Bypass"),
    FilmLookPreset.FadedPastel => L10n.Get("Faded Pastel"),
    FilmLookPreset.CrossProcess => L10n.Get("Cross Process"),
    FilmLookPreset.SilverBW => L10n.Get("Silver B&W"),
    FilmLookPreset.WarmVintage => L10n.Get("Warm Vintage"),
    _ => L10n.Get("Cool Thriller"),
  };

  /// <summary>
  /// Aspect labels are ratio numerals and are returned as they are, without L10n.Get, since they
  /// read the same in any language. Four ratios are matched by name, and every other value,
  /// including one with no listed arm, shows as "1:1".
  /// </summary>
  public static string Label(AspectRatioKind a) => a switch
  {
    AspectRatioKind.Cinema239 => "2.39:1",
    AspectRatioKind.Flat185 => "1.85:1",
    AspectRatioKind.Widescreen169 => "16:9",
    AspectRatioKind.Academy43 => "4:3",
    _ => "1:1",
  };

  /// <summary>
  /// Display label for each light-leak style, translated at call time. WarmLeak and RainbowLeak are
  /// matched by name, and the discard arm labels every other value "Lens Flare".
  /// </summary>
  public static string Label(LightLeakStyle s) => s switch
  {
    LightLeakStyle.WarmLeak => L10n.Get("Warm Leak"),
    LightLeakStyle.RainbowLeak => L10n.Get("Rainbow Leak"),
    _ => L10n.Get("Lens Flare"),
  };
}
