using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Compositing.Effects;

public sealed class SourceEffectsController : ISourceEffectsHost
{
    /// <summary>
    /// Settings are read through this on every call, so edits take effect on the next frame.
    /// Tunings are parsed on each read.
    /// </summary>
    private readonly Func<Settings.AppSettings> _settings;
    private readonly Func<string, bool> _owns;
    private readonly object _gate = new();
    /// <summary>
    /// Per-source motion state, only touched under _gate.
    /// </summary>
    private readonly Dictionary<Guid, State> _states = new();
    private readonly LoudMomentTrigger _loud = new();

    public SourceEffectsController(Func<Settings.AppSettings> settings, Func<string, bool>? ownsPack = null)
    {
        _settings = settings;
        // With no ownership check given, every pack counts as owned.
        _owns = ownsPack ?? (_ => true);
        Impact = new ImpactState(() => CreatorTuning());
    }

    // Reactive impact state, shared by every output.
    public ImpactState Impact { get; }

    // Prepares the behind-text raster for a source's creator spec at the given size.
    public Func<Guid, CreatorEffectsSpec, int, int, string?>? BehindTextPreparer { get; set; }

    public CreatorEffectsTuning CreatorTuning() =>
        CreatorEffectsTuning.Parse(_settings().CreatorEffectsTuning);

    public CinematicLookTuning LookTuning() =>
        CinematicLookTuning.Parse(_settings().CinematicLookTuning);

    public double MatteSampleSeconds => CreatorTuning().MatteSampleSeconds;

    private CinematicLookSpec LookOf(Guid id) =>
        _settings().CinematicLook.TryGetValue(id, out var raw)
            ? CinematicLookSpec.Parse(raw)
            : CinematicLookSpec.Parse(null);

    private CreatorEffectsSpec CreatorOf(Guid id) =>
        _settings().CreatorEffects.TryGetValue(id, out var raw)
            ? CreatorEffectsSpec.Parse(raw)
            : CreatorEffectsSpec.Parse(null);

    /// <summary>
    /// Creates the entry on first use. Callers hold _gate.
    /// </summary>
    private State St(Guid id)
    {
        if (!_states.TryGetValue(id, out var s)) _states[id] = s = new State();
        return s;
    }

    // Punch-in: a trigger during an active bout releases it; once released,
    // the next trigger starts a new bout.
    public bool TriggerPunchIn(Guid id, RectD? faceBottomLeft, double now)
    {
        lock (_gate)
        {
            var s = St(id);
            var punch = s.Punch;
            if (punch is { ReleasedAt: null })
            {
                // ReleasedAt is stored as an offset from Start, not as a clock time. A bout
                // started at 10.0 and released at 12.5 stores 2.5, which is the form the punch-in
                // and envelope maths take.
                punch.ReleasedAt = now - punch.Start;
                return false;
            }
            s.Punch = new Timed { Start = now, Focus = PunchInMath.FocusPoint(faceBottomLeft) };
            return true;
        }
    }

    public bool TriggerCrashZoom(Guid id, RectD? faceBottomLeft, double now)
    {
        lock (_gate)
        {
            var s = St(id);
            // A repeat trigger only releases when the hold time is zero or less, because only then
            // does the zoom wait for a manual release. With a positive hold, a repeat trigger
            // restarts the zoom from the new focus.
            if (s.Crash is { ReleasedAt: null } && LookTuning().CrashZoomHoldSeconds <= 0)
            {
                s.Crash.ReleasedAt = now - s.Crash.Start;
                return false;
            }
            s.Crash = new Timed { Start = now, Focus = CrashZoomMath.FocusPoint(faceBottomLeft) };
            return true;
        }
    }

    public void TriggerHeroShot(Guid id, double now)
    {
        var focus = HeroShotMath.FocusPoint(LookOf(id).HeroFocusIndex);
        lock (_gate) St(id).Hero = new Timed { Start = now, Focus = focus };
    }

    public void TriggerLightLeak(Guid id, LightLeakStyle? style, double now)
    {
        var resolved = style ?? LookOf(id).LeakStyle;
        lock (_gate) St(id).Leak = new Timed { Start = now, Style = resolved };
    }

    // Two-state toggle; returns whether the dolly is now running. Starts from
    // committed spec values unless overridden.
    public bool ToggleDollyZoom(Guid id, (double, double)? anchorBottomLeft, double now)
    {
        var l = LookOf(id);
        return ToggleDollyZoom(id, anchorBottomLeft, l.DollyRushIn, l.DollyStrength, l.DollySeconds, now);
    }

    public bool ToggleDollyZoom(Guid id, (double, double)? anchorBottomLeft, bool rushIn, double strength, double seconds, double now)
    {
        lock (_gate)
        {
            var s = St(id);
            // Any running dolly is stopped, whatever the new arguments are.
            if (s.Dolly != null)
            {
                s.Dolly = null;
                // Clearing the matte wait here keeps a stopped dolly from holding the matte
                // request open.
                s.DollyAwaitingMatte = false;
                return false;
            }
            // Without an anchor, the dolly centres on the middle of the source.
            s.Dolly = new Timed { Start = now, Focus = anchorBottomLeft ?? (0.5, 0.5) };
            s.DollyRushIn = rushIn;
            s.DollyStrength = strength;
            s.DollySeconds = seconds;
            s.DollyAwaitingMatte = false;
            return true;
        }
    }

    public void AwaitDollyMatte(Guid id, bool value)
    {
        lock (_gate) St(id).DollyAwaitingMatte = value;
    }

    public bool IsDollyZoomRunning(Guid id)
    {
        // Reads without creating state.
        lock (_gate) return _states.TryGetValue(id, out var s) && s.Dolly != null;
    }

    // True while a crash-zoom is pushing, holding or releasing. With no hold
    // time it keeps running until released, so the host keeps repainting until
    // this goes false.
    public bool IsCrashZoomRunning(Guid id, double now)
    {
        var t = LookTuning();
        lock (_gate)
        {
            // With no hold time, the zoom keeps running until released.
            if (!_states.TryGetValue(id, out var s) || s.Crash is not { } c) return false;
            var elapsed = now - c.Start;
            if (c.ReleasedAt is { } released)
                return elapsed < released + t.CrashZoomOutSeconds;
            return t.CrashZoomHoldSeconds <= 0 ||
                   elapsed < t.CrashZoomInSeconds + t.CrashZoomHoldSeconds + t.CrashZoomOutSeconds;
        }
    }

    // Same for the hero shot, which has no manual release (it settles after its
    // own fixed hold).
    public bool IsHeroShotRunning(Guid id, double now)
    {
        var t = LookTuning();
        lock (_gate)
            return _states.TryGetValue(id, out var s)
                && s.Hero is { } h
                && now - h.Start < t.HeroPushSeconds + t.HeroHoldSeconds + t.HeroReleaseSeconds;
    }

    // Loud-moment: feed the loudness trigger and maybe trip punch-in. Returns true if a punch-in fired.
    public bool OnLoudness(double lufs, Guid? programCamera, RectD? faceBottomLeft, double now)
    {
        var t = CreatorTuning();
        // The loudness trigger is fed only while no punch-in bout is running on the program
        // camera. Its cooldown state is shared by every camera.
        if (!t.PunchInOnLoudMoments || programCamera is not { } id || !_owns("creators")) return false;
        lock (_gate)
            if (St(id).Punch is { ReleasedAt: null }) return false; // already in a bout — don't spam
        // Because of the short-circuit, a punch-in fires only when the loudness trigger trips.
        return _loud.Update(lufs, t.PunchInLoudnessThreshold, t.PunchInLoudCooldownSeconds, now)
            && TriggerPunchIn(id, faceBottomLeft, now);
    }

    public bool IsPunchInActive(Guid id)
    {
        lock (_gate) return _states.TryGetValue(id, out var s) && s.Punch != null;
    }

    // Global ImpactFX frame for this instant. Null when the creators pack is
    // unowned.
    public ImpactFrame? ImpactFor(double now) => _owns("creators") ? Impact.Frame(now) : null;

    // Camera-shake offset for one source, null when it should not move this
    // instant (off, pack not owned, or fully ramped down). `now` is the same host
    // clock for every output, so shakes cut together across outputs.
    public CameraShakeMath.Frame? ShakeFor(Guid id, double now)
    {
        var app = _settings();
        JsonElement? raw = app.CameraShake.TryGetValue(id, out var found) ? found : null;
        // Shake also needs the movie pack owned.
        var on = J.Bool(raw, "isOn") && _owns("movie");
        var strength = J.Num(raw, "intensity", 0.35);
        var speed = J.Num(raw, "speed", 1);
        lock (_gate)
        {
            if (!_states.TryGetValue(id, out var s))
            {
                if (!on) return null;
                // A new State has envelope 0 and ShakeStarted false.
                s = St(id); // first touch starts a settled envelope, not a jolt
            }
            // Once the shake has fully ramped down and is off, ShakeStarted is cleared. Without
            // that, the next switch-on would take the whole idle gap since ShakeLast as one dt.
            if (s.ShakeEnvelope == 0 && !on)
            {
                s.ShakeStarted = false;
                return null;
            }
            // The first shaken frame uses dt 0, so the envelope rises from 0 instead of jumping. A
            // clock that steps backwards also gives dt 0.
            var dt = s.ShakeStarted ? Math.Max(0, now - s.ShakeLast) : 0;
            s.ShakeStarted = true;
            s.ShakeLast = now;
            // Phase advances 0.8 per second at speed 1. For example, dt 0.5 at speed 2 adds 0.8. A
            // negative speed freezes the phase instead of reversing it.
            s.ShakePhase += dt * 0.8 * Math.Max(0, speed);
            s.ShakeEnvelope = CameraShakeMath.Envelope(
                s.ShakeEnvelope, on, dt, app.CameraShakeRampSeconds);
            if (s.ShakeEnvelope == 0) return null;
            // Strength is clamped to 0..1, whatever the settings hold.
            var amount = CameraShakeMath.Eased(s.ShakeEnvelope) * Math.Min(1, Math.Max(0, strength));
            // The seed depends only on the source id, so each source keeps its own shake pattern
            // on every output.
            return CameraShakeMath.Shake(s.ShakePhase, amount, CameraShakeMath.Seed(id));
        }
    }

    // Where outputs draw their source rect: shake composes on top of the
    // window's framing — it never replaces it. `window` is x/y/w/h on the
    // whole source; the shake is a fraction of the visible window.
    public static RectD? Compose(RectD? window, RectD? shake)
    {
        // For example, window (0.25, 0.25, 0.5, 0.5) with shake (0.02, 0.01, 0.96, 0.98) gives
        // (0.26, 0.255, 0.48, 0.49).
        if (window is not { } w) return shake;
        if (shake is not { } sh) return w;
        return new RectD(
            w.MinX + sh.MinX * w.Width, w.MinY + sh.MinY * w.Height,
            sh.Width * w.Width, sh.Height * w.Height);
    }

    // Spec focus is bottom-left-origin; crops are authored top-left (the same
    // bottom-left → top-left bridge as DollyOp and ZoomBlurOp).
    private static RectD TopLeft(RectD bottomLeft) =>
        new(bottomLeft.X, 1 - bottomLeft.MaxY, bottomLeft.Width, bottomLeft.Height);

    // The per-frame plan any output renders. Order: dolly → depth-of-field →
    // creator FX → punch → visual effects → hero and crash crops → cinematic
    // look → aspect bars → shutter. `frameSequence` drives the shutter cadence;
    // pass a monotonic counter that increments per committed frame.
    public SourceEffectPlan? PlanFor(Guid id, int width, int height, double now, long frameSequence)
    {
        // Zero or negative sizes return before any state is touched, which also keeps w / h
        // finite.
        if (width <= 0 || height <= 0) return null;
        var creators = _owns("creators");
        var movie = _owns("movie");
        var creator = creators ? CreatorOf(id) : null;
        var look = LookOf(id);
        var tuning = LookTuning();
        var creatorTuning = CreatorTuning();
        var ops = new List<EffectOp>();
        var needsMatte = false;
        var needsFrames = false;
        var hold = false;
        var h = (double)height;
        var w = (double)width;

        lock (_gate)
        {
            _states.TryGetValue(id, out var s);
            var movieLooks = movie && look.IsAnyOn;

            var aspectTarget = movie ? look.AspectTarget : null;
            // State is created only when something must persist across frames. Idle sources
            // allocate nothing.
            if (s == null && (aspectTarget != null || creator?.IsActive == true || movieLooks))
                s = St(id);
            if (s != null)
            {
                s.Aspect.Retarget(aspectTarget, w / h);
                s.Aspect.Step(now, tuning.AspectChangeSeconds);
                // The cadence advances once per committed frame. Several outputs planning the same
                // frame share one sequence number, so the frame is counted once. LastSequence
                // starts at long.MinValue, so the first plan always counts.
                if (frameSequence != s.LastSequence)
                {
                    s.LastSequence = frameSequence;
                    s.Cadence.NewFrame(now);
                }
            }

            // A dolly waiting for its matte still asks for one, so the host
            // keeps delivering it.
            if (s is { DollyAwaitingMatte: true }) needsMatte = true;

            if (movie)
            {
                if (s?.Dolly is { } d)
                {
                    // With no dolly duration the progress is 1 at once. Progress is not capped at
                    // 1 here.
                    var raw = s.DollySeconds > 0 ? (now - d.Start) / s.DollySeconds : 1;
                    var minBg = DollyZoomMath.MinimumBackgroundScale(d.Focus, new RectD(0, 0, 1, 1));
                    var bg = DollyZoomMath.BackgroundScale(raw, s.DollyRushIn, s.DollyStrength, minBg);
                    // The focus y is flipped to top-left for the op.
                    ops.Add(new DollyOp(bg, d.Focus.Item1, 1 - d.Focus.Item2));
                    needsMatte = true;
                    needsFrames = true;
                }
            }
            var dofOn = movieLooks && look.DofOn;
            if (dofOn)
            {
                ops.Add(new DofOp(
                    CinematicParams.DofBokehRadius(look.DofBlur, h),
                    CinematicParams.DofFeather(look.DofFalloff, h),
                    CinematicParams.DofBloomGain(look.DofBloom),
                    look.DofOval));
                needsMatte = true;
            }
            if (creator is { IsActive: true })
            {
                ops.Add(new CreatorOp(
                    creator,
                    CreatorLookMotion.Phase(now, creator.LookCycleSeconds),
                    now,
                    s?.Cadence.FrameIndex ?? 0,
                    dofOn,
                    creator.ShowsBehindText
                        ? BehindTextPreparer?.Invoke(id, creator, width, height)
                        : null));
                needsMatte |= creator.NeedsMatte;
                needsFrames |= creator.ActiveLooks.Any(l => CreatorLookInfo.IsAnimated(l));
            }
            // Punch state is only evaluated and cleared while the creators pack is owned. Crash
            // zoom below is gated the same way, even though its timings come from the look tuning;
            // without the pack a triggered zoom is dropped, so it never stays running.
            if (creators && s?.Punch is { } punch)
            {
                if (PunchInMath.Amount(
                        now - punch.Start,
                        creatorTuning.PunchInEaseInSeconds,
                        creatorTuning.PunchInHoldSeconds,
                        creatorTuning.PunchInEaseOutSeconds,
                        punch.ReleasedAt) is { } amount)
                {
                    var zoom = PunchInMath.Zoom(amount, creatorTuning.PunchInZoom);
                    ops.Add(new CropOp(TopLeft(PunchInMath.CropRect(
                        new RectD(0, 0, 1, 1), punch.Focus, zoom))));
                    needsFrames = true; // visible motion: the host must keep the clock running
                }
                else s.Punch = null;
            }
            if (_settings().SourceVisualEffects.TryGetValue(id, out var fx) && fx.HasActiveEffects)
            {
                var spec = OverlayEffects.Spec(fx);
                ops.Add(new VisualFxOp(spec, spec.GreenScreenEnabled && !spec.GreenScreenTransparent
                    ? fx.GreenScreenReplacementImagePath : null));
                // The swapped w/h feed the crash blur and the aspect bars below. Depth of field
                // has already used the unswapped height.
                if (spec.Rotation is 90 or 270) (w, h) = (h, w); // the fill space turns with the content
            }
            if (movie)
            {
                if (s?.Hero is { } hp)
                {
                    // The hero envelope is evaluated here for the crop and again below for glow
                    // and vignette, with the same inputs. Clearing Hero here also skips the second
                    // evaluation.
                    var env = CinematicEnvelope.Evaluate(
                        now - hp.Start, tuning.HeroPushSeconds, tuning.HeroHoldSeconds,
                        tuning.HeroReleaseSeconds, null, false, CinematicEnvelope.Rise.Smooth);
                    if (env is { } sample)
                    {
                        var zoom = 1 + (look.HeroZoom - 1) * sample.Amount;
                        ops.Add(new CropOp(TopLeft(PunchInMath.CropRect(
                            new RectD(0, 0, 1, 1), hp.Focus, zoom))));
                        needsFrames = true;
                    }
                    else s.Hero = null;
                }
            }
            if (!creators && s != null) s.Crash = null;
            if (creators && s?.Crash is { } crash)
            {
                var env = CinematicEnvelope.Evaluate(
                    now - crash.Start, tuning.CrashZoomInSeconds, tuning.CrashZoomHoldSeconds,
                    tuning.CrashZoomOutSeconds, crash.ReleasedAt,
                    tuning.CrashZoomHoldSeconds <= 0, CinematicEnvelope.Rise.FastOut);
                if (env is { } sample)
                {
                    var zoom = CrashZoomMath.Zoom(sample.Amount, look.CrashZoom);
                    ops.Add(new CropOp(TopLeft(PunchInMath.CropRect(
                        new RectD(0, 0, 1, 1), crash.Focus, zoom))));
                    var blur = CrashZoomMath.BlurAmount(
                        sample.Velocity, look.CrashZoom, look.CrashBlur, h);
                    // Blur at or below 0.5 adds no pass.
                    if (blur > 0.5) ops.Add(new ZoomBlurOp(blur, crash.Focus.Item1, 1 - crash.Focus.Item2));
                    needsFrames = true;
                }
                else s.Crash = null;
            }
            // The spec's style applies unless a triggered burst carries its own. leakLevel stays
            // null when no burst is running.
            LightLeakStyle leakStyle = look.LeakStyle;
            double? leakLevel = null;
            if (movie && s?.Leak is { } leak)
            {
                leakLevel = CinematicEnvelope.Burst(
                    now - leak.Start, tuning.LightLeakRampSeconds,
                    tuning.LightLeakHoldSeconds, tuning.LightLeakFadeSeconds);
                leakStyle = leak.Style;
                if (leakLevel == null) s.Leak = null;
            }
            // The hero shot's glow and vignette track its own push/hold/release.
            double? heroAmount = null;
            if (movie && s?.Hero is { } hot)
            {
                var env = CinematicEnvelope.Evaluate(
                    now - hot.Start, tuning.HeroPushSeconds, tuning.HeroHoldSeconds,
                    tuning.HeroReleaseSeconds, null, false, CinematicEnvelope.Rise.Smooth);
                heroAmount = env?.Amount;
            }

            // Cinematic look: LUTs + filters (colour), halation +
            // anamorphic (light), light leak, lens, tilt-shift, vignette, grain.
            if (movie)
            {
                if (look.LutOn && !string.IsNullOrEmpty(look.LutPath))
                {
                    var path = look.LutPath;
                    // The cache key carries the path and the quantised intensity, so the same LUT
                    // at the same strength reuses one cube. pct 75 mixes 0.75 of the LUT with
                    // identity.
                    var pct = CinematicCubeSpec.Q(look.LutIntensity);
                    ops.Add(new CubeOp(new CubeRef(
                        $"lut|{path}|{pct}",
                        () => CubeFileCache.Get(path)?.MixedWithIdentity(pct / 100.0))));
                }
                if (look.FilmOn)
                {
                    var film = new CinematicCubeSpec.Film(look.FilmPreset,
                        CinematicCubeSpec.Q(look.FilmIntensity));
                    ops.Add(new CubeOp(new CubeRef(film.ToString(), film.Build)));
                }
                if (look.SplitOn)
                {
                    var split = new CinematicCubeSpec.Split(
                        CinematicCubeSpec.Q(look.SplitShadowHue),
                        CinematicCubeSpec.Q(look.SplitHighlightHue),
                        CinematicCubeSpec.Q(look.SplitBalance),
                        CinematicCubeSpec.Q(look.SplitAmount));
                    ops.Add(new CubeOp(new CubeRef(split.ToString(), split.Build)));
                }
                if (look.DayForNightOn)
                {
                    var dfn = new CinematicCubeSpec.DayForNight(
                        CinematicCubeSpec.Q(look.DayForNightAmount));
                    ops.Add(new CubeOp(new CubeRef(dfn.ToString(), dfn.Build)));
                }
                if (look.SelectiveOn)
                {
                    // This keeps two digits of the hue's fractional part, and negative hues wrap.
                    // For example, 1.37 gives 37 and -0.25 gives 75. The range is doubled before
                    // quantising, so 0.25 becomes 0.5.
                    var hueCell = (int)((look.SelectiveHue - Math.Floor(look.SelectiveHue)) * 100) % 100;
                    var sel = new CinematicCubeSpec.Selective(hueCell,
                        CinematicCubeSpec.Q(look.SelectiveRange / 0.5),
                        CinematicCubeSpec.Q(look.SelectiveSoftness));
                    ops.Add(new CubeOp(new CubeRef(sel.ToString(), sel.Build)));
                }
                if (look.HalationOn)
                    ops.Add(new HalationOp(look.HalationAmount,
                        CinematicParams.HalationThreshold(look.HalationThreshold),
                        look.HalationRadius, look.HalationMix));
                if (look.AnamorphicOn)
                    ops.Add(new StreakOp(look.AnamorphicStreak, look.AnamorphicThreshold, look.AnamorphicAmber));
                // Hero glow and vignette scale with the hero envelope, so they fade with it.
                if (heroAmount is { } hero && look.HeroGlow > 0)
                    ops.Add(new HalationOp(look.HeroGlow * hero, 0.7, 0.5, 0));
                var leakAmount = LightLeakMath.Level(look.LeakIntensity, look.LeaksOn, leakLevel);
                if (leakAmount > 0)
                {
                    var flare = leakStyle == LightLeakStyle.LensFlare;
                    var blobs = flare
                        ? LightLeakMath.Flare(look.LeakX, 1 - look.LeakY, now, look.LeakSpeed)
                        : LightLeakMath.Blobs(leakStyle, now, look.LeakSpeed);
                    ops.Add(new LeakOp(blobs, leakAmount, flare));
                    needsFrames = true;
                }
                if (look.LensOn)
                    ops.Add(new LensOp(look.LensDistortion, look.LensFringe, look.LensEdgeSoftness));
                if (look.TiltShiftOn)
                    ops.Add(new TiltShiftOp(look.TiltFocus, look.TiltBand, look.TiltBlur, look.TiltPop));
                if (look.VignetteOn)
                    ops.Add(new VignetteOp(look.VignetteAmount, look.VignetteSize, look.VignetteSoftness));
                if (heroAmount is { } heroV && look.HeroVignette > 0)
                    ops.Add(new VignetteOp(look.HeroVignette * heroV, 0.45, 0.7));
                if (look.GrainOn)
                    ops.Add(new GrainOp(look.GrainAmount, look.GrainSize, look.GrainMono,
                        s?.Cadence.FrameIndex ?? 0));
            }

            // Aspect: after every effect, so the bars frame exactly the visible
            // picture. It goes in whenever bars remain or a change is mid-flight.
            if (s != null && movie)
            {
                var rect = s.Aspect.VisibleRect(w / h);
                if (rect is { } vis)
                {
                    ops.Add(new AspectOp(vis));
                    needsFrames |= s.Aspect.IsAnimating;
                }
            }

            // Shutter look: below 180° frames are held and sharpened; from 180°
            // up frames are blended.
            if (movie && look.ShutterActive && s is not null)
            {
                if (look.ShutterAngle < 180)
                {
                    var hz = ShutterMath.HoldFrames(look.ShutterAngle,
                        s.Cadence.MeasuredFps ?? 0, tuning.ShutterMinOutputFps);
                    hold = s.Cadence.ShouldHold(hz);
                    ops.Add(new ShutterSharpenOp(ShutterMath.SharpenAmount(look.ShutterAngle)));
                }
                else ops.Add(new ShutterBlendOp(ShutterMath.BlendWeight(look.ShutterAngle)));
            }

            // Settled motion state with nothing left to show: drop it so the host
            // leaves the fast path untouched until someone moves again.
            if (s is not null && ops.Count == 0 && !s.Aspect.IsAnimating
                && s.Punch == null && s.Crash == null && s.Hero == null && s.Leak == null
                && s.Dolly == null && !s.DollyAwaitingMatte && s.ShakeEnvelope == 0)
                _states.Remove(id);
        }

        // A plan with no ops is still returned while a matte is needed, so the host keeps
        // delivering it.
        if (ops.Count == 0 && !needsMatte) return null;
        return new SourceEffectPlan(ops, needsMatte, hold, needsFrames);
    }

    /// <summary>
    /// ReleasedAt, when set, is seconds after Start, not a clock time.
    /// </summary>
    private sealed class Timed
    {
        public double Start;
        public double? ReleasedAt;                 // null until released
        public (double, double) Focus;             // bottom-left-origin focus
        public LightLeakStyle Style;
    }

    private sealed class State
    {
        public readonly AspectBarAnimator Aspect = new();
        public readonly ShutterFrameCadence Cadence = new();
        public long LastSequence = long.MinValue;
        public Timed? Punch;
        public Timed? Crash;
        public Timed? Hero;
        public Timed? Leak;
        public Timed? Dolly;             // null = not running (two-state toggle)
        public bool DollyRushIn;
        public bool DollyAwaitingMatte;  // Dolly started; matte not ready yet
        public double DollyStrength;
        public double DollySeconds;
        public double ShakePhase;
        public double ShakeEnvelope;
        public double ShakeLast;
        public bool ShakeStarted;
    }
}
