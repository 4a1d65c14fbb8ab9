/*
 * Backs the overlay editor pane by routing every edit either to the shared overlay or to one
 * scene's placement of it. The routing depends on whether a placement was supplied. Identity edits
 * (text, media paths, sources, dynamic-media settings) always land on the overlay through
 * EditIdentity. Visual edits go through EditVisual, which in scene-edit writes only the touched
 * keys into the placement's JSON overrides. Frame and crop go to the placement when there is one,
 * else to the overlay. Setters end in Commit, which triggers autosave and raises Applied; those
 * that change the effective overlay also call Invalidate to drop its cached copy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// Overlay editor: the grouped card decks, the live Position canvas, the Animation card, and the
/// shared visual-effects card, plus edit/scene-edit modes with delete.
/// </summary>
public sealed class OverlayEditorViewModel : ObservableObject
{
    public Studio Studio { get; }
    public ShellViewModel Shell { get; }
    public Overlay Overlay { get; }

    /// <summary>Non-null when editing the scene's instance; null for an edit-mode template edit.</summary>
    public SceneOverlay? Placement { get; }

    /// <summary>The scene being edited — drives the target-canvas position space.</summary>
    public StudioScene? Scene { get; }

    /// <summary>
    /// Each list holds every value of its enum, in declaration order, for the pickers.
    /// </summary>
    public IReadOnlyList<OverlayTransitionKind> Transitions { get; } = System.Enum.GetValues<OverlayTransitionKind>();
    public IReadOnlyList<LowerThirdStyle> Styles { get; } = System.Enum.GetValues<LowerThirdStyle>();
    public IReadOnlyList<VideoLoopMode> LoopModes { get; } = System.Enum.GetValues<VideoLoopMode>();

    public OverlayEditorViewModel(ShellViewModel shell, Overlay overlay, SceneOverlay? placement = null, StudioScene? scene = null)
    {
        Shell = shell; Studio = shell.Studio; Overlay = overlay;
        // A placement is kept only when a scene is also given, and the scene only when the
        // placement survives, so both are null or both are set and IsSceneEdit is never true
        // without a scene.
        Placement = scene is null ? null : placement; Scene = Placement is null ? null : scene;
        // Canvas must be set before Position, because the canvas model below is built from it;
        // with no scene, the landscape canvas size is used.
        Canvas = ProgrammeTargetInfo.CanvasSize(Scene?.CanvasTarget ?? ProgrammeTarget.Landscape);
        Position = new PositionCanvasModel(Frame, Canvas, CropRect);
    }

    /// <summary>Raised when the UI should refresh (transport, position canvas).</summary>
    public event System.Action? Applied;

    // ---- Identity ----------------------------------------------------------
    public OverlayType Type => Overlay.Type;
    public bool IsSceneEdit => Placement is not null;

    Overlay? _effective;
    /// <summary>
    /// Cached merge of template plus placement overrides; Invalidate clears it after each edit so
    /// the next read recomputes it, and template edits just return the overlay itself.
    /// </summary>
    public Overlay Effective => _effective ??= IsSceneEdit ? Studio.EffectiveOverlay(Overlay, Placement!) : Overlay;

    public string Title => OverlayEditorCards.PaneTitle(Overlay);
    public IReadOnlyList<PackCardInfo> Cards => OverlayEditorCards.ForOverlay(Overlay);

    public string Name { get => Overlay.Name; set => EditIdentity(o => o.Name = value, nameof(Name)); }

    /// <summary>Remove the scene's per-scene overrides so the scene shows the edit-mode default again.</summary>
    public void ResetToDefault()
    {
        // The placement's frame, crop and AutoSwitcher overrides are left untouched; only visual
        // overrides and blend mode are cleared.
        if (Placement is null) return;      // resetting the template itself is meaningless
        Placement.VisualOverrides = null;
        Placement.BlendMode = null;
        Invalidate();
        // An empty property name tells bindings that every property may have changed, since any
        // visual getter can now read a different effective value.
        OnPropertyChanged(string.Empty);
        Commit();
    }

    public OverlayDeletePrompt DeletePrompt => OverlayDeletePolicy.Evaluate(Overlay);
    public bool Delete()
    {
        // When the policy refuses, the tray stays open and the caller gets false.
        if (!OverlayDeletePolicy.Delete(Studio, Overlay)) return false;
        Shell.Tray.Dismiss();
        return true;
    }

    public void Done() => Shell.Tray.Dismiss();

    // ---- Position (asset vs canvas pixel space) ----------------------------
    public SizeD Canvas { get; }
    /// <summary>
    /// The placement's frame wins in scene-edit; the overlay's frame is the template position.
    /// </summary>
    public RectD Frame => Placement?.Frame ?? Overlay.Frame;
    public System.Func<RectD?>? PositionBox { get; set; }
    public PositionCanvasModel Position { get; private set; }

    /// <summary>The box shown on the canvas — the host's *live* box during a drag (the real
    /// overlay view resizes per-frame), else the committed frame.</summary>
    public RectD DisplayFrame => PositionBox?.Invoke() ?? Frame;
    public RectD? CropRect => Placement is null ? Overlay.CropRect : Placement.CropRect;

    /// <summary>
    /// Template edits also record LastUsedFrame; scene edits never touch it. Position is rebuilt
    /// because the canvas model holds the frame and crop it was constructed with.
    /// </summary>
    public void SetFrame(RectD frame)
    {
        if (Placement is not null) Placement.Frame = frame;
        else { Overlay.Frame = frame; Overlay.LastUsedFrame = frame; }
        Position = new PositionCanvasModel(frame, Canvas, CropRect);
        OnPropertyChanged(nameof(Frame));
        Commit();
    }

    public void SetCrop(RectD? crop)
    {
        if (Placement is not null) Placement.CropRect = crop; else Overlay.CropRect = crop;
        Position = new PositionCanvasModel(Frame, Canvas, crop);
        OnPropertyChanged(nameof(CropRect));
        Commit();
    }

    public void CropDrag(PositionCanvasModel.Edge edge, double dx, double dy)
    {
        // The canvas model returns both a new crop and a new frame, so a crop drag can move or
        // resize the box as well.
        var (crop, frame) = Position.ResizeCrop(CropRect, Frame, edge, dx, dy);
        if (Placement is not null) { Placement.Frame = frame; Placement.CropRect = crop; }
        else { Overlay.Frame = frame; Overlay.LastUsedFrame = frame; Overlay.CropRect = crop; }
        Position = new PositionCanvasModel(frame, Canvas, crop);
        OnPropertyChanged(nameof(Frame));
        OnPropertyChanged(nameof(CropRect));
        Commit();
    }

    /// <summary>
    /// Frame as fractions of the canvas; on a 1920x1080 canvas, a frame (480, 270, 960, 540)
    /// becomes (0.25, 0.25, 0.5, 0.5).
    /// </summary>
    public RectD NormalizedFrame =>
        new(Frame.X / Canvas.Width, Frame.Y / Canvas.Height, Frame.Width / Canvas.Width, Frame.Height / Canvas.Height);

    public bool SizeToNewMedia(double pixelWidth, double pixelHeight)
    {
        // Only template edits of image or video overlays with positive pixel sizes qualify, so a
        // scene placement is never resized by loading new media.
        if (IsSceneEdit || Type is not (OverlayType.Image or OverlayType.Video) || pixelWidth <= 0 || pixelHeight <= 0) return false;
        // A frame the user has already moved or resized away from a default is kept as is.
        if (!IsDefaultFrame(Overlay.Frame)) return false;
        // The scale is capped at 1, so media is shrunk to fit but never enlarged: on a 1920x1080
        // canvas, 3840x2160 gives a = 0.5 and frame (0, 0, 1920, 1080), while 640x360 gives a = 1
        // and frame (640, 360, 640, 360).
        double a = System.Math.Min(1, System.Math.Min(Canvas.Width / pixelWidth, Canvas.Height / pixelHeight));
        double w = pixelWidth * a, h = pixelHeight * a;
        SetFrame(new RectD((Canvas.Width - w) / 2, (Canvas.Height - h) / 2, w, h));
        return true;
    }

    private bool IsDefaultFrame(RectD f)
    {
        // Each coordinate may differ by less than 0.1% of the canvas dimension, absorbing rounding
        // from earlier conversions.
        bool Near(RectD a, RectD b) =>
            System.Math.Abs((a.X - b.X) / Canvas.Width) < 0.001 && System.Math.Abs((a.Y - b.Y) / Canvas.Height) < 0.001 &&
            System.Math.Abs((a.Width - b.Width) / Canvas.Width) < 0.001 && System.Math.Abs((a.Height - b.Height) / Canvas.Height) < 0.001;
        return Near(f, OverlayFactory.Centered(0.4, 0.4)) || Near(f, OverlayFactory.CanvasFrame);
    }

    // ---- Transition --------------------------------------------------------
    public OverlayTransitionKind Transition
    {
        get => Effective.Transition;
        set
        {
            // Picking a kind also resets the duration to that kind's default, so the duration
            // control shows a value suited to the new transition.
            EditVisual(o => { o.Transition = value; o.TransitionDuration = OverlayTransitionInfo.DefaultDuration(value); }, nameof(Transition), nameof(TransitionDuration));
            // These notifications come after EditVisual's own, so ShowsTransitionDuration is
            // refreshed too; the first two names are raised twice.
            OnPropertyChanged(nameof(Transition)); OnPropertyChanged(nameof(TransitionDuration)); OnPropertyChanged(nameof(ShowsTransitionDuration));
        }
    }

    public double TransitionDuration
    {
        get => Effective.EffectiveTransitionDuration;
        // Clamped to 0.1–5 seconds and rounded to one decimal: 2.34 becomes 2.3, 7 becomes 5 and 0
        // becomes 0.1.
        set { EditVisual(o => o.TransitionDuration = System.Math.Round(System.Math.Clamp(value, 0.1, 5), 1), nameof(TransitionDuration)); OnPropertyChanged(nameof(TransitionDuration)); }
    }

    /// <summary>
    /// Reads the effective transition, so in scene-edit a placement override decides whether the
    /// duration row shows.
    /// </summary>
    public bool ShowsTransitionDuration => Transition != OverlayTransitionKind.Cut;
    public string TransitionDurationText => $"{TransitionDuration:0.0}s";

    // ---- Text / design -----------------------------------------------------
    public string PrimaryText { get => Overlay.PrimaryText ?? ""; set => EditIdentity(o => o.PrimaryText = value, nameof(PrimaryText)); }
    public string SecondaryText { get => Overlay.SecondaryText ?? ""; set => EditIdentity(o => o.SecondaryText = value, nameof(SecondaryText)); }
    /// <summary>
    /// Clearing the field stores null rather than an empty string; the getter maps null back to "".
    /// </summary>
    public string LowerThirdSocialText { get => Overlay.LowerThirdSocialText ?? ""; set => EditIdentity(o => o.LowerThirdSocialText = string.IsNullOrEmpty(value) ? null : value, nameof(LowerThirdSocialText)); }

    public LowerThirdStyle LowerThirdStyle
    {
        // When the effective overlay has no style set, the enum's default value is shown.
        get => Effective.LowerThirdStyle.GetValueOrDefault();
        set => EditVisual(o => o.LowerThirdStyle = value, nameof(LowerThirdStyle), nameof(LowerThirdStyle));
    }

    /// <summary>
    /// The getters' fallback colors are only displayed; nothing is stored until a setter runs.
    /// </summary>
    public string BackgroundColor { get => Effective.BackgroundColor ?? "#000000CC"; set => EditVisual(o => o.BackgroundColor = value, nameof(BackgroundColor), nameof(BackgroundColor)); }
    public string TextColor { get => Effective.TextColor ?? "#FFFFFF"; set => EditVisual(o => o.TextColor = value, nameof(TextColor), nameof(TextColor)); }
    public string AccentColor { get => Effective.AccentColor ?? "#007AFFFF"; set => EditVisual(o => o.AccentColor = value, nameof(AccentColor), nameof(AccentColor)); }

    // ---- Media (image / video) --------------------------------------------
    public string ImagePath { get => Overlay.ImagePath ?? ""; set => EditIdentity(o => { o.ImagePath = string.IsNullOrEmpty(value) ? null : value; o.ImageBookmark = null; }, nameof(ImagePath)); }
    public System.Guid? NdiSourceId { get => Overlay.NdiSourceId; set => EditIdentity(o => o.NdiSourceId = value, nameof(NdiSourceId)); }
    public System.Guid? WindowSourceId { get => Overlay.WindowSourceId; set => EditIdentity(o => o.WindowSourceId = value, nameof(WindowSourceId)); }

    public void ChooseNdi(System.Guid? id)
    {
        // The old id is captured before the setter overwrites it; the setter itself commits and
        // autosaves.
        var old = Overlay.NdiSourceId; NdiSourceId = id;
        // The new source is started whenever an id is given, even if it matches the old one.
        if (id is { } n) Studio.OverlaySources.StartNdi(n);
        // The previous source is stopped only if it differs from the new id and no other overlay
        // in the studio still uses it, so shared sources keep running.
        if (old is { } o2 && o2 != id && !Studio.Overlays.Any(x => !ReferenceEquals(x, Overlay) && x.NdiSourceId == o2))
            Studio.OverlaySources.StopNdi(o2);
    }

    public void ChooseWindow(System.Guid? id)
    {
        var old = Overlay.WindowSourceId; WindowSourceId = id;
        if (id is { } w) Studio.OverlaySources.StartWindow(w);
        // Same start-then-maybe-stop rule as ChooseNdi, applied to window sources.
        if (old is { } o2 && o2 != id && !Studio.Overlays.Any(x => !ReferenceEquals(x, Overlay) && x.WindowSourceId == o2))
            Studio.OverlaySources.StopWindow(o2);
    }

    public string VideoPath { get => Overlay.VideoPath ?? ""; set => EditIdentity(o => { o.VideoPath = string.IsNullOrEmpty(value) ? null : value; o.VideoBookmark = null; }, nameof(VideoPath)); }
    public bool HasVideo => !string.IsNullOrEmpty(Overlay.VideoPath);
    /// <summary>
    /// With no path, a localized placeholder is shown instead of a file name.
    /// </summary>
    public string VideoFileName => HasVideo ? System.IO.Path.GetFileName(Overlay.VideoPath) : L10n.Get("No file selected");

    public bool VideoChromaKeyEnabled { get => Effective.VideoChromaKeyEnabled; set => EditVisual(o => o.VideoChromaKeyEnabled = value, nameof(VideoChromaKeyEnabled), nameof(VideoChromaKeyEnabled)); }
    public string VideoChromaKeyColor { get => Effective.VideoChromaKeyColor; set => EditVisual(o => o.VideoChromaKeyColor = value, nameof(VideoChromaKeyColor), nameof(VideoChromaKeyColor)); }
    /// <summary>
    /// Clamped to 0.1–1; the text below shows it as a whole percent, so 0.456 reads "46%".
    /// </summary>
    public double VideoChromaKeyThreshold { get => Effective.VideoChromaKeyThreshold; set => EditVisual(o => o.VideoChromaKeyThreshold = System.Math.Clamp(value, 0.1, 1), nameof(VideoChromaKeyThreshold), nameof(VideoChromaKeyThreshold)); }
    public string VideoChromaKeyThresholdText => $"{(int)System.Math.Round(VideoChromaKeyThreshold * 100)}%";

    /// <summary>
    /// ShowsLoopCrossfade is passed so its change is raised; if Overlay has no property of that
    /// name, EditVisual keeps it out of the override write.
    /// </summary>
    public VideoLoopMode VideoLoopMode { get => Effective.VideoLoopMode; set => EditVisual(o => o.VideoLoopMode = value, nameof(VideoLoopMode), nameof(VideoLoopMode), nameof(ShowsLoopCrossfade)); }
    public bool ShowsLoopCrossfade => VideoLoopMode != VideoLoopMode.Once;
    /// <summary>
    /// Clamped to 0–2 seconds and rounded to one decimal, so 1.26 becomes 1.3.
    /// </summary>
    public double VideoLoopCrossfade { get => Effective.VideoLoopCrossfade; set => EditVisual(o => o.VideoLoopCrossfade = System.Math.Round(System.Math.Clamp(value, 0, 2), 1), nameof(VideoLoopCrossfade), nameof(VideoLoopCrossfade)); }
    public bool VideoBlurBackground { get => Effective.VideoBlurBackground; set => EditVisual(o => o.VideoBlurBackground = value, nameof(VideoBlurBackground), nameof(VideoBlurBackground)); }
    public bool VideoRestartOnSceneChange { get => Effective.VideoRestartOnSceneChange; set => EditVisual(o => o.VideoRestartOnSceneChange = value, nameof(VideoRestartOnSceneChange), nameof(VideoRestartOnSceneChange)); }
    public bool VideoPlayAudio { get => Effective.VideoPlayAudio; set => EditVisual(o => o.VideoPlayAudio = value, nameof(VideoPlayAudio), nameof(VideoPlayAudio)); }
    /// <summary>
    /// Clamped to 0–1 and rounded to two decimals: 0.456 becomes 0.46, shown as "46%".
    /// </summary>
    public double VideoVolume { get => Effective.VideoVolume; set => EditVisual(o => o.VideoVolume = System.Math.Round(System.Math.Clamp(value, 0, 1), 2), nameof(VideoVolume), nameof(VideoVolume)); }
    public string VideoVolumeText => $"{(int)System.Math.Round(VideoVolume * 100)}%";

    public bool VideoLowCutEnabled { get => Effective.VideoLowCutEnabled; set => EditVisual(o => o.VideoLowCutEnabled = value, nameof(VideoLowCutEnabled), nameof(VideoLowCutEnabled)); }
    public float VideoLowCutFrequency { get => Effective.VideoLowCutFrequency; set => EditVisual(o => o.VideoLowCutFrequency = value, nameof(VideoLowCutFrequency), nameof(VideoLowCutFrequency)); }
    public bool VideoHighCutEnabled { get => Effective.VideoHighCutEnabled; set => EditVisual(o => o.VideoHighCutEnabled = value, nameof(VideoHighCutEnabled), nameof(VideoHighCutEnabled)); }
    public float VideoHighCutFrequency { get => Effective.VideoHighCutFrequency; set => EditVisual(o => o.VideoHighCutFrequency = value, nameof(VideoHighCutFrequency), nameof(VideoHighCutFrequency)); }
    public bool VideoCompressorEnabled { get => Effective.VideoCompressorEnabled; set => EditVisual(o => o.VideoCompressorEnabled = value, nameof(VideoCompressorEnabled), nameof(VideoCompressorEnabled)); }
    public bool VideoDeEsserEnabled { get => Effective.VideoDeEsserEnabled; set => EditVisual(o => o.VideoDeEsserEnabled = value, nameof(VideoDeEsserEnabled), nameof(VideoDeEsserEnabled)); }
    public bool VideoNoiseGateEnabled { get => Effective.VideoNoiseGateEnabled; set => EditVisual(o => o.VideoNoiseGateEnabled = value, nameof(VideoNoiseGateEnabled), nameof(VideoNoiseGateEnabled)); }
    public float VideoNoiseGateThreshold { get => Effective.VideoNoiseGateThreshold; set => EditVisual(o => o.VideoNoiseGateThreshold = value, nameof(VideoNoiseGateThreshold), nameof(VideoNoiseGateThreshold)); }

    // ---- Visual effects (shared with scene) --------------------------------
    public LayerBlendMode? BlendMode
    {
        // In scene-edit a null placement blend mode means "inherit", so the template's mode shows
        // through.
        get => Placement is null ? Overlay.BlendMode : (Placement.BlendMode ?? Overlay.BlendMode);
        set
        {
            // Setting null on a placement removes its override and restores the template's blend
            // mode.
            if (Placement is not null) Placement.BlendMode = value; else Overlay.BlendMode = value;
            Invalidate();
            OnPropertyChanged(nameof(BlendMode));
            Commit();
        }
    }

    public void EditEffects(System.Action<VisualEffects> change)
    {
        // Effects always edit the overlay's own VisualEffects object, even in scene-edit, so every
        // scene using this overlay sees the change.
        change(Overlay.VisualEffects);
        OnPropertyChanged(nameof(VisualEffects));
        Commit();
    }

    // ---- AI camera (AutoSwitcher settings bound to auto-switcher overlays) ----
    private AutoSwitcherOverlaySettings AutoSettings => Overlay.AutoSwitcherSettings ??= new AutoSwitcherOverlaySettings();

    /// <summary>
    /// Mutate the overlay's AutoSwitcher settings, refresh engine-bound live props and flow the
    /// change to the autosave + host observers. AI-camera has no scene/template asymmetry, so it
    /// always edits the template.
    /// </summary>
    public void EditAutoSwitcher(System.Action<AutoSwitcherOverlaySettings> change, string? property = null)
    {
        change(AutoSettings);
        // Passing no property name still commits; only the change notification is skipped.
        if (property is not null) OnPropertyChanged(property);
        Commit();
    }

    public string? NoGoodCameraAction
    {
        // A scene placement's noGoodCameraAction override wins over the template's setting.
        get => Placement?.AutoSwitcherOverrides?.NoGoodCameraAction ?? AutoSettings.NoGoodCameraAction;
        set
        {
            // In scene-edit the override object is created on first write, and writing null leaves
            // the template value in effect again.
            if (Placement is { } p)
                (p.AutoSwitcherOverrides ??= new AutoSwitcherSceneOverrides()).NoGoodCameraAction = value;
            else
                AutoSettings.NoGoodCameraAction = value;
            OnPropertyChanged(nameof(NoGoodCameraAction));
            Commit();
        }
    }

    public System.Guid? WideShotSourceId { get => AutoSettings.WideShotSourceId; set => EditAutoSwitcher(s => s.WideShotSourceId = value, nameof(WideShotSourceId)); }
    public double NoCandidateGracePeriodSeconds { get => AutoSettings.NoCandidateGracePeriodSeconds; set => EditAutoSwitcher(s => s.NoCandidateGracePeriodSeconds = value, nameof(NoCandidateGracePeriodSeconds)); }
    public double FallbackWarmupSeconds { get => AutoSettings.FallbackWarmupSeconds; set => EditAutoSwitcher(s => s.FallbackWarmupSeconds = value, nameof(FallbackWarmupSeconds)); }
    public bool SpeechPauseDeferEnabled { get => AutoSettings.SpeechPauseDeferEnabled; set => EditAutoSwitcher(s => s.SpeechPauseDeferEnabled = value, nameof(SpeechPauseDeferEnabled)); }
    public double SpeechPauseDeferGap { get => AutoSettings.SpeechPauseDeferGap; set => EditAutoSwitcher(s => s.SpeechPauseDeferGap = value, nameof(SpeechPauseDeferGap)); }
    public double SpeechPauseDeferMaxWait { get => AutoSettings.SpeechPauseDeferMaxWait; set => EditAutoSwitcher(s => s.SpeechPauseDeferMaxWait = value, nameof(SpeechPauseDeferMaxWait)); }
    public bool SpeechPauseDeferSentenceEnd { get => AutoSettings.SpeechPauseDeferSentenceEnd; set => EditAutoSwitcher(s => s.SpeechPauseDeferSentenceEnd = value, nameof(SpeechPauseDeferSentenceEnd)); }

    public string DynamicMediaMediaPlacement { get => Overlay.DynamicMediaMediaPlacement; set => EditIdentity(o => o.DynamicMediaMediaPlacement = value, nameof(DynamicMediaMediaPlacement)); }
    public string DynamicMediaTextPlacement { get => Overlay.DynamicMediaTextPlacement; set => EditIdentity(o => o.DynamicMediaTextPlacement = value, nameof(DynamicMediaTextPlacement)); }

    /// <summary>Dynamic-media media placement, synced to both the overlay and every scene's
    /// placement so the picked slot shows — and goes live — now, not on the next edit.</summary>
    public string DynamicMediaPlacement
    {
        get => Overlay.DynamicMediaPlacement;
        set
        {
            // The frame is written straight to the overlay and to every placement of it in every
            // scene, matched by overlay id, bypassing per-placement frame edits.
            Overlay.DynamicMediaPlacement = value;
            var frame = DynamicMediaFrame(value, Overlay.DynamicMediaSide);
            Overlay.Frame = frame;
            Overlay.LastUsedFrame = frame;
            foreach (var scene in Studio.Scenes)
                foreach (var placement in scene.Overlays.Where(p => p.OverlayId == Overlay.Id))
                    placement.Frame = frame;
            OnPropertyChanged(nameof(DynamicMediaPlacement));
            OnPropertyChanged(nameof(Frame));
            OnPropertyChanged(nameof(DynamicMediaSideEnabled));
            Commit();
        }
    }
    /// <summary>
    /// True only for the "sideScreen" placement, which is the only one whose frame depends on the
    /// side.
    /// </summary>
    public bool DynamicMediaSideEnabled => Overlay.DynamicMediaPlacement == "sideScreen";

    /// <summary>Slot frame for a media placement.</summary>
    public static RectD DynamicMediaFrame(string placement, string side) => placement switch
    {
        "lowerThird" => new(75, 760, 1770, 260),
        "sideScreen" => side == "left" ? new RectD(0, 0, 960, 1080) : new RectD(960, 0, 960, 1080),
        _ => OverlayFactory.CanvasFrame,
    };
    /// <summary>
    /// After storing the side, a side-screen overlay re-assigns its own placement so every frame
    /// jumps to the new half at once.
    /// </summary>
    public string DynamicMediaSide { get => Overlay.DynamicMediaSide; set { EditIdentity(o => o.DynamicMediaSide = value, nameof(DynamicMediaSide)); if (DynamicMediaSideEnabled) DynamicMediaPlacement = Overlay.DynamicMediaPlacement; } }
    public string DynamicMediaDesign { get => Overlay.DynamicMediaDesign; set => EditIdentity(o => o.DynamicMediaDesign = value, nameof(DynamicMediaDesign)); }

    // ---- Edit routing (grouped vs scene-edit) ------------------------------
    /// <summary>Non-visual: lands on the overlay.</summary>
    public void EditIdentity(System.Action<Overlay> change, string property)
    {
        // Runs on the template even in scene-edit; the cached effective overlay is then dropped
        // because it merges these fields too.
        change(Overlay);
        Invalidate();
        OnPropertyChanged(property);
        Commit();
    }

    /// <summary>Visual: scene-edit computes the effective overlay, applies the change, then writes
    /// back only the overridden props — preserving global-wins on everything left untouched.
    /// Keys that are not properties of the overlay are skipped rather than written as null.</summary>
    public void EditVisual(System.Action<Overlay> change, params string[] overrideKeys)
    {
        // Reflection filters the names to real Overlay properties; the full list is still used for
        // change notifications below.
        string[] real = overrideKeys.Where(k => typeof(Overlay).GetProperty(k) is not null).ToArray();
        if (Placement is null) change(Overlay);
        else
        {
            // The change is applied to a copy of the current merged overlay, so the template
            // itself stays untouched in scene-edit.
            var newEffective = Studio.EffectiveOverlay(Overlay, Placement).Clone(false);
            change(newEffective);
            // Serializing the whole edited copy gives every field's new value; only the keys named
            // by the caller are copied out of it.
            var newJson = JsonNode.Parse(OverlayOverrides.Serialize(newEffective))!.AsObject();
            // Existing overrides are kept unless they are not a JSON object, in which case they
            // are replaced by an empty one.
            var existing = Placement.VisualOverrides is { ValueKind: JsonValueKind.Object } el
                ? JsonNode.Parse(el.GetRawText())!.AsObject() : new JsonObject();
            foreach (var key in real)
            {
                // Override keys are camel-cased property names, so "TransitionDuration" is stored
                // as "transitionDuration".
                var jn = JsonNamingPolicy.CamelCase.ConvertName(key);
                // A node can belong to only one parent, so the value is deep-cloned before it is
                // attached; a key missing from the new JSON is written as null.
                existing[jn] = newJson[jn]?.DeepClone();
            }
            // The merged object is stored back as a JsonElement using the shared settings options.
            Placement.VisualOverrides = JsonSerializer.SerializeToElement(existing, Json);
        }
        Invalidate();
        foreach (var key in overrideKeys) OnPropertyChanged(key);
        Commit();
    }

    private void Invalidate() => _effective = null;
    private void Commit()
    {
        // Every edit path ends here, so autosave and the host's refresh both follow each change.
        Studio.TriggerAutosave();
        Applied?.Invoke();
    }

    /// <summary>
    /// One shared options instance for writing placement overrides.
    /// </summary>
    private static readonly JsonSerializerOptions Json = PelvaLia.Core.Json.SwiftJson.SettingsOptions;
}
