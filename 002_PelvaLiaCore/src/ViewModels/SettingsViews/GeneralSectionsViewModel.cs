/*
 * Exposes the General settings sections as bindable properties over the studio's settings object.
 * Each setter writes the setting, clamping or snapping it first where the section has limits, then
 * calls Save, which notifies the studio and raises Changed. Slider-style controls move by index
 * over a fixed array of stops: the getter reports the stop nearest the stored value, and the
 * setter writes that stop's exact value. Static preset lists and formatters supply the labels,
 * always formatted with the invariant culture.
 */
using System.ComponentModel;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// View-model for PelvaLia's General settings sections. These all bind to
/// <see cref="Studio.Settings"/>: same value mappings, same numeric clamps,
/// nearest-stop labels for display, exact-stop for saved setting values.
/// </summary>
public sealed class GeneralSectionsViewModel
{
    /// <summary>
    /// Read through the studio on every access, so it reflects whatever settings object the studio
    /// holds at that moment.
    /// </summary>
    private AppSettings S => _studio.Settings;
    private Studio _studio;

    public GeneralSectionsViewModel(Studio studio) => _studio = studio;

    public event Action? Changed;

    /// <summary>
    /// Every setter and ResetLearnedOrder end here: the studio is told first, then listeners on
    /// Changed.
    /// </summary>
    private void Save()
    {
        _studio.Changed();
        Changed?.Invoke();
    }

    /// <summary>
    /// The invariant culture keeps a dot as the decimal mark whatever the user's locale, so 1.5
    /// with "0.0" gives "1.5".
    /// </summary>
    private static string Num(double v, string format)
        => v.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

    // Lower third reveal.
    public static readonly IReadOnlyList<(double Stagger, string Label)> LetterPresets =
    [
        (0.0, "All At Once"), (0.045, "Gently"), (0.028, "Normal"), (0.016, "Quickly"),
    ];
    /// <summary>
    /// The getter returns the nearest preset, not the stored value: a stored 0.03 is 0.002 from
    /// 0.028 and 0.014 from 0.016, so it reads as 0.028. The setter keeps the raw value, floored at
    /// 0 only.
    /// </summary>
    public double LetterStagger
    {
        get => LetterPresets.MinBy(p => Math.Abs(p.Stagger - S.LowerThirdGlyphStagger)).Stagger;
        set { S.LowerThirdGlyphStagger = Math.Max(0, value); Save(); }
    }
    /// <summary>
    /// Uses the same nearest-preset match as LetterStagger, so any stagger value gets one of the
    /// four labels.
    /// </summary>
    public static string LetterLabel(double stagger)
        => Localization.L10n.Get(LetterPresets.MinBy(p => Math.Abs(p.Stagger - stagger)).Label);
    /// <summary>
    /// The %@ placeholder takes the reveal budget, formatted to one decimal place.
    /// </summary>
    public string LetterCaption => Localization.L10n.Get(
        "How a name arrives on the lower third. The whole line is capped at %@s however long it is, so a long title does not run on after the eye has moved past it.",
        Num(S.LowerThirdRevealBudget, "0.0"));

    // Program snap / transitions.
    public static readonly double[] CrossfadeStops = new double[] { 0, 0.06, 0.125, 0.25, 0.35, 0.5, 0.65, 0.75, 1.0, 1.25, 1.50, 1.75, 2.0, 2.5, 3.0 };

    /// <summary>
    /// This is a linear scan with a strict comparison, so on a tie the earlier stop wins, and an
    /// empty list returns 0. For a value of 0.2 in CrossfadeStops, 0.25 is 0.05 away and 0.125 is
    /// 0.075 away, so the result is index 3.
    /// </summary>
    public static int NearestStopIndex(double value, IReadOnlyList<double> stops)
    {
        int best = 0;
        for (int i = 1; i < stops.Count; i++)
            if (Math.Abs(stops[i] - value) < Math.Abs(stops[best] - value)) best = i;
        return best;
    }

    /// <summary>
    /// Zero reads as "Cut". Other values show up to three decimals: 0.125 gives "0.125s" and 1.50
    /// gives "1.5s".
    /// </summary>
    public static string FormatCrossfade(double v)
        => v == 0 ? Localization.L10n.Get("Cut") : Num(v, "0.###") + "s";

    public int CrossfadeIndex
    {
        get => NearestStopIndex(S.CrossfadeDuration, CrossfadeStops);
        // The index is clamped, so an out-of-range index writes the first or last stop instead of
        // throwing.
        set { S.CrossfadeDuration = CrossfadeStops[Math.Clamp(value, 0, CrossfadeStops.Length - 1)]; Save(); }
    }
    /// <summary>
    /// Formats the stored duration itself, which can differ from the stop that CrossfadeIndex
    /// reports.
    /// </summary>
    public string CrossfadeText => FormatCrossfade(S.CrossfadeDuration);

    /// <summary>
    /// Built once, when the type is first used. It leaves out the Stinger category and drops any
    /// category with no transitions.
    /// </summary>
    public static IReadOnlyList<(TransitionCategory Category, IReadOnlyList<ProgramTransitionType> Types)> TransitionGroups { get; }
        = Enum.GetValues<TransitionCategory>()
              .Where(c => c != TransitionCategory.Stinger)
              .Select(c => (c, (IReadOnlyList<ProgramTransitionType>)TransitionInfo.InCategory(c).ToList()))
              .Where(g => g.Item2.Count > 0)
              .ToList();
    public static string TransitionName(ProgramTransitionType t) => Localization.L10n.Get(TransitionInfo.DisplayName(t));

    public ProgramTransitionType DefaultTransition
    {
        get => S.DefaultTransitionType;
        set { S.DefaultTransitionType = value; Save(); }
    }
    public bool ShowsDipColor => TransitionInfo.NeedsColorPicker(S.DefaultTransitionType);
    public string DipColor
    {
        // A null colour is shown as black but is not saved until the setter runs.
        get => S.DefaultTransitionColor ?? "#000000";
        set { S.DefaultTransitionColor = value; Save(); }
    }

    // MemoryAndMedia.
    public double MediaFadeSeconds
    {
        get => S.MediaOverrideFadeDuration;
        // The value is rounded to the nearest half second, then clamped to 0.5–10. For example,
        // 3.3 becomes 6.6, rounds to 7 and is stored as 3.5; 0.1 rounds to 0 and clamps to 0.5.
        set { S.MediaOverrideFadeDuration = Math.Clamp(Math.Round(value * 2) / 2, 0.5, 10); Save(); }
    }
    public string MediaFadeText => Num(S.MediaOverrideFadeDuration, "0.0") + "s";

    // Camera status chip.
    public static IReadOnlyList<QualityChipMetric> ChipMetrics { get; } = Enum.GetValues<QualityChipMetric>();
    /// <summary>
    /// Any metric that is not one of the first three falls to the last arm and reads as "Optical
    /// Quality".
    /// </summary>
    public static string ChipName(QualityChipMetric m) => Localization.L10n.Get(m switch
    {
        QualityChipMetric.FpsStability => "FPS Stability",
        QualityChipMetric.FrameQuality => "Frame Quality",
        QualityChipMetric.ConnectionSignal => "Connection Signal",
        _ => "Optical Quality",
    });
    public static string ChipDescription(QualityChipMetric m) => Localization.L10n.Get(m switch
    {
        QualityChipMetric.FpsStability => "Current FPS as a percentage of your minimum-FPS target. Universal across source types.",
        QualityChipMetric.FrameQuality => "Perceptual picture quality (brightness, motion stability). NDI cameras only — other sources show a dash.",
        QualityChipMetric.ConnectionSignal => "Connection state plus recent frame flow. Quickest at-a-glance read of whether the source is still alive.",
        _ => "How the picture looks, not how it arrives: subject sharpness and framing. Hover the chip for what to fix.",
    });
    public QualityChipMetric ChipMetric
    {
        get => S.QualityChipMetric;
        set { S.QualityChipMetric = value; Save(); }
    }
    /// <summary>
    /// The sample-length control only matters while the chip shows optical quality.
    /// </summary>
    public bool ShowsOpticalSample => S.QualityChipMetric == QualityChipMetric.OpticalQuality;

    public static readonly (double Lo, double Hi, double Step) OpticalSampleRange = (0.5, 30, 0.5);
    public double OpticalSampleSeconds
    {
        get => S.OpticalQualitySampleSeconds;
        // For example, 2.3 divides to 4.6, rounds to 5 and is stored as 2.5; anything above 30 is
        // stored as 30.
        set
        {
            // Snap to the 0.5s slider step.
            var snapped = Math.Clamp(Math.Round(value / OpticalSampleRange.Step) * OpticalSampleRange.Step, OpticalSampleRange.Lo, OpticalSampleRange.Hi);
            S.OpticalQualitySampleSeconds = snapped;
            Save();
        }
    }
    public static string SecondsText(double v, string format = "0.0") => Num(v, format) + "s";

    // CameraOverride.
    public bool SpeedDial
    {
        get => S.CameraSpeedDialEnabled;
        set { S.CameraSpeedDialEnabled = value; Save(); }
    }
    public static readonly (int Lo, int Hi) SpeedDialSlotRange = (2, 6);
    public int SpeedDialSlots
    {
        get => S.CameraSpeedDialSlots;
        // Values outside 2–6 are pulled to the nearest end, so 9 is stored as 6.
        set { S.CameraSpeedDialSlots = Math.Clamp(value, SpeedDialSlotRange.Lo, SpeedDialSlotRange.Hi); Save(); }
    }
    public string SpeedDialSlotsLabel => Localization.L10n.Get("Buttons on the Dial: %lld", S.CameraSpeedDialSlots);

    public static readonly (double Lo, double Hi, double Step) SpeedDialOpenRange = (0.05, 0.6, 0.05);
    public double SpeedDialOpenSeconds
    {
        get => S.CameraSpeedDialOpenSeconds;
        // This setter only clamps. The Step in the range tuple is not applied here.
        set { S.CameraSpeedDialOpenSeconds = Math.Clamp(value, SpeedDialOpenRange.Lo, SpeedDialOpenRange.Hi); Save(); }
    }

    public static readonly (double Lo, double Hi, double Step) SpeedDialCloseRange = (0, 15, 0.5);
    public double SpeedDialCloseSeconds
    {
        get => S.CameraSpeedDialAutoCloseSeconds;
        set { S.CameraSpeedDialAutoCloseSeconds = Math.Clamp(value, SpeedDialCloseRange.Lo, SpeedDialCloseRange.Hi); Save(); }
    }
    /// <summary>
    /// Zero or any negative value reads as "Never".
    /// </summary>
    public static string CloseText(double v) => v <= 0 ? Localization.L10n.Get("Never") : SecondsText(v);

    /// <summary>
    /// Clears both the usage counts and the pinned actions, then saves once.
    /// </summary>
    public void ResetLearnedOrder()
    {
        S.CameraTileActionUsage.Clear();
        S.PinnedCameraTileActionIds.Clear();
        Save();
    }

    public bool ClickToOverride
    {
        get => S.ClickToOverrideEnabled;
        set { S.ClickToOverrideEnabled = value; Save(); }
    }

    // StaleCamera.
    public static readonly double[] MemoryStops = new[] { 0, 1.0 / 48, 1.0 / 24, 1.0 / 12, 1.0 / 6, 1.0 / 3, 0.5, 1, 2, 3, 4, 5, 6, 7, -1.0 };
    /// <summary>
    /// The last stop, -1, stands for "Always". Any negative input maps straight to it, and the scan
    /// stops before it, so a positive value never lands there. For example, 10 days gives index 13,
    /// which is 7 days.
    /// </summary>
    public static int MemoryStopIndex(double days)
    {
        int neverIdx = MemoryStops.Length - 1;
        if (days < 0) return neverIdx;
        int best = 0;
        for (int i = 0; i < neverIdx; i++)
            if (Math.Abs(MemoryStops[i] - days) < Math.Abs(MemoryStops[best] - days)) best = i;
        return best;
    }
    /// <summary>
    /// Days are converted to whole minutes first. 1/48 day is 30 minutes and reads "30 min"; 0.5
    /// day is 720 minutes and reads "12 hours". Hours use integer division, so 90 minutes would
    /// read "1 hour", and 1440 minutes or more is shown in rounded days.
    /// </summary>
    public static string FormatMemory(double days)
    {
        if (days < 0) return Localization.L10n.Get("Always");
        if (days == 0) return Localization.L10n.Get("Never");
        int minutes = (int)Math.Round(days * 24 * 60);
        if (minutes < 60) return Localization.L10n.Get("%lld min", minutes);
        if (minutes < 1440)
        {
            int h = minutes / 60;
            return h != 1 ? Localization.L10n.Get("%lld hours", h) : Localization.L10n.Get("1 hour");
        }
        int d = (int)Math.Round(days);
        return d != 1 ? Localization.L10n.Get("%lld days", d) : Localization.L10n.Get("1 day");
    }
    public int MemoryIndex
    {
        get => MemoryStopIndex(S.StaleCameraMemoryDays);
        // Writes the exact stop value, so the last index stores -1, which reads as "Always".
        set { S.StaleCameraMemoryDays = MemoryStops[Math.Clamp(value, 0, MemoryStops.Length - 1)]; Save(); }
    }
    public string MemoryText => FormatMemory(S.StaleCameraMemoryDays);
}
