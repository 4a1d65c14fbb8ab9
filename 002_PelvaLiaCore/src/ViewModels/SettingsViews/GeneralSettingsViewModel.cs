using System.Globalization;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// The General pane: the choices that change how PelvaLia looks and how much
/// of it is shown, which is why it is the first one a volunteer opens.
///
/// Levels are saved with the active profile, so several people can share one
/// computer without one deciding for everyone else.
/// </summary>
public sealed class GeneralSettingsViewModel
{
    public const string FontScaleKey = "uiFontScale";
    public const string ShowTooltipsKey = "showTooltips";
    public const string TooltipDelayKey = "tooltipDelaySeconds";
    public const string TipFrequencyKey = "tipFrequency";

    private readonly Studio _studio;
    private readonly ControlLevelService _level;

    public GeneralSettingsViewModel(Studio studio, ControlLevelService level)
    {
        _studio = studio;
        _level = level;
    }

    /// <summary>Raised after a setting changes, so each view can say so again without polling.</summary>
    public event Action? Changed;

    private AppSettings S => _studio.Settings;

    /// <summary>
    /// Settings stored in AppSettings go through here. Preference-backed ones below raise Changed
    /// only.
    /// </summary>
    private void Save() { _studio.Changed(); Changed?.Invoke(); }

    /// <summary>
    /// Relies on the enum's order Basic &lt; More &lt; Full, so IsFull always implies IsMore.
    /// </summary>
    public bool IsMore => _level.Effective >= ControlLevel.More;

    public bool IsFull => _level.Effective >= ControlLevel.Full;

    /// <summary>The Appearance choices — Dark, Day, Automatic.</summary>
    public IReadOnlyList<ThemeAppearance> Appearances { get; } =
        [ThemeAppearance.Dark, ThemeAppearance.Day, ThemeAppearance.Automatic];

    /// <summary>
    /// The default arm covers Automatic and any other value.
    /// </summary>
    public static string AppearanceName(ThemeAppearance a) => L10n.Get(a switch
    {
        ThemeAppearance.Dark => "Dark",
        ThemeAppearance.Day => "Day",
        _ => "Automatic",
    });

    public ThemeAppearance Appearance
    {
        get => S.ThemeAppearance;
        set { S.ThemeAppearance = value; Save(); }
    }

    public IReadOnlyList<LayoutOption> Layouts { get; } = Enum.GetValues<LayoutOption>();

    public static string LayoutName(LayoutOption o) => L10n.Get(o.ToString());

    public LayoutOption Layout
    {
        get => S.LayoutOption;
        set { S.LayoutOption = value; Save(); }
    }

    /// <summary>Basic, More, Full — in the order they reveal, deliberately.</summary>
    public IReadOnlyList<ControlLevel> Levels { get; } =
        [ControlLevel.Basic, ControlLevel.More, ControlLevel.Full];

    public IReadOnlyList<TipFrequency> TipFrequencies { get; } = Enum.GetValues<TipFrequency>();

    public static string LevelName(ControlLevel l) => L10n.Get(l switch
    {
        ControlLevel.Basic => "Basic",
        ControlLevel.More => "More",
        _ => "Full",
    });

    /// <summary>What each level reveals, for the picker's caption — so choosing
    /// one does not mean exploring to see what it shows.</summary>
    public static string LevelSummary(ControlLevel l) => L10n.Get(l switch
    {
        ControlLevel.Basic => "Record, stream and run a service; the app manages the rest",
        ControlLevel.More => "Creative control: scenes, overlays, cameras, audio and switching",
        _ => "Every setting, plus diagnostics and troubleshooting",
    });

    /// <summary>
    /// The picker shows the saved level, while IsMore and IsFull follow Effective instead.
    /// </summary>
    public ControlLevel Level => _level.Saved;

    public string LevelCaption => LevelSummary(Level);

    /// <summary>Where the chosen level goes from here — the window follows it live.</summary>
    public string LevelNote => L10n.Get(
        "Saved with the active profile. The ‹ and › buttons in a pane's header also step between levels.");

    /// <summary>Set from the picker. A no-op while locked, which the caller knows
    /// — the unlock sheet appears instead.</summary>
    public bool SetLevel(ControlLevel level)
    {
        var set = _level.TrySet(level);
        // Raised whether or not the level was set, so views refresh after a refusal as well.
        Changed?.Invoke();
        return set;
    }

    // — Locking Basic controls —

    public bool IsLocked => _level.IsLocked;

    /// <summary>Whether a passcode has ever been set — needed both to require one
    /// and to be asked to prove the change on a machine someone else left unlocked.</summary>
    public bool HasPasscode => S.ControlLevelPasscodeHash is not null;

    /// <summary>The switch for requiring a passcode to leave Basic. It only stays
    /// on while a passcode is set.</summary>
    public bool LockToBasic
    {
        get => S.ControlLevelLocked;
        set
        {
            // Turning the lock on with no passcode set stores false, so the toggle falls back to
            // off.
            _level.SetLocked(value && HasPasscode);
            Changed?.Invoke();
        }
    }

    /// <summary>Locking without a passcode would lock out for good, so the toggle
    /// is only answerable once one is set.</summary>
    public bool CanLock => HasPasscode;

    public string PasscodePlaceholder => HasPasscode ? L10n.Get("Change passcode") : L10n.Get("Set a passcode");

    public string LockHelp => L10n.Get(
        "When locked, a volunteer can't leave Basic without the passcode. Set a passcode first, then switch to Basic.");

    /// <summary>From the General pane's field. No-op if left empty.</summary>
    public void SavePasscode(string passcode)
    {
        // Only an empty string is ignored; a passcode of spaces is still saved.
        if (passcode.Length == 0) return;
        _level.SetPasscode(passcode);
        Changed?.Invoke();
    }

    /// <summary>What the unlock sheet says it is for — no scary copy, just what is happening.</summary>
    public string UnlockMessage => L10n.Get(
        "This profile is locked to Basic controls. Enter the passcode to show more.");

    public string WrongPasscode => L10n.Get("That passcode isn't right.");

    /// <summary>False on a wrong passcode, leaving lock engaged.</summary>
    public bool Unlock(string passcode)
    {
        var unlocked = _level.TryUnlock(passcode);
        Changed?.Invoke();
        return unlocked;
    }

    /// <summary>0 turns the callout off; 20 is the most it is ever shown.</summary>
    public static readonly (int Lo, int Hi) CalloutLimitRange = (0, 20);

    /// <summary>How many times the "click ‹ for more" tooltip shows before stopping.</summary>
    public int CalloutLimit
    {
        get => S.ControlLevelCalloutLimit;
        set
        {
            // 0 turns it off entirely; beyond that the callout would only ever
            // be nagging, which is the opposite of what it is for.
            S.ControlLevelCalloutLimit = Math.Clamp(value, CalloutLimitRange.Lo, CalloutLimitRange.Hi);
            Save();
        }
    }

    public string CalloutLabel =>
        L10n.Get("Show the \"click ‹ for more\" tip until it's closed %lld times", CalloutLimit);

    public static string TipFrequencyName(TipFrequency f) => L10n.Get(f switch
    {
        TipFrequency.RightAway => "Right Away",
        TipFrequency.OnceADay => "Once a Day",
        TipFrequency.OnceAWeek => "Once a Week",
        _ => "Never",
    });

    public string TipsCaption => L10n.Get(
        "Short hints that appear after you have run a service — never before, because advice "
        + "about a feature you have not reached yet is advice about a problem you do not have.");

    /// <summary>Right Away by default.</summary>
    public TipFrequency Tips
    {
        // Stored as the enum's name. A missing or unparseable value reads as RightAway.
        get => Enum.TryParse<TipFrequency>(_studio.Preferences.GetString(TipFrequencyKey),
            out var f) ? f : TipFrequency.RightAway;
        set
        {
            _studio.Preferences.SetString(TipFrequencyKey, value.ToString());
            Changed?.Invoke();
        }
    }

    public bool PauseWhenInactive
    {
        get => S.PauseWhenInactive;
        set { S.PauseWhenInactive = value; Save(); }
    }

    public bool FlashTaskbar
    {
        get => S.AttentionBounceDock;
        set { S.AttentionBounceDock = value; Save(); }
    }

    public bool Notifications
    {
        get => S.AttentionNotifications;
        set { S.AttentionNotifications = value; Save(); }
    }

    // — Text size, tooltips and confirmations —

    /// <summary>The whole-interface series a volunteer steps through. Ten per
    /// cent at a time is small enough that buttons keep the spacing the design
    /// measured, and large enough that the steps are visible.</summary>
    public static readonly (double Lo, double Hi, double Step) FontScaleRange = (0.8d, 1.4d, 0.1d);

    public static readonly (double Lo, double Hi, double Step) ConfirmationRange = (0.5d, 5d, 0.1d);

    public double FontScale
    {
        // Clamped when read as well, so a stored 2.0 reads as 1.4 and a stored 0.5 as 0.8.
        get => Math.Clamp(_studio.Preferences.GetDouble(FontScaleKey, 1d), FontScaleRange.Lo, FontScaleRange.Hi);
        set
        {
            // Steps of a tenth, never a third or seventh decimal — the same
            // number everywhere, however it was typed or clicked to.
            _studio.Preferences.SetDouble(FontScaleKey,
                Math.Clamp(Math.Round(value / FontScaleRange.Step) * FontScaleRange.Step,
                    FontScaleRange.Lo, FontScaleRange.Hi));
            Changed?.Invoke();
        }
    }

    /// <summary>"1.0×" rather than 1, so what is set and what is wanted read alike.</summary>
    public string FontScaleLabel =>
        FontScale.ToString("0.0", CultureInfo.InvariantCulture) + "×";

    public bool ShowTooltips
    {
        get => _studio.Preferences.GetBool(ShowTooltipsKey, true);
        set { _studio.Preferences.SetBool(ShowTooltipsKey, value); Changed?.Invoke(); }
    }

    /// <summary>The tooltip delays offered, in seconds.</summary>
    public static readonly double[] TooltipDelays = { 0.5d, 1d, 1.5d, 2d, 3d };

    public double TooltipDelay
    {
        get
        {
            var delay = _studio.Preferences.GetDouble(TooltipDelayKey, 1d);
            // A zero or negative stored value reads as 1 s. Positive values are kept even when
            // they are not in TooltipDelays.
            return delay <= 0d ? 1d : delay;
        }
        set { _studio.Preferences.SetDouble(TooltipDelayKey, value); Changed?.Invoke(); }
    }

    public static string TooltipDelayLabel(double seconds) =>
        seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s";

    public double ConfirmationSeconds
    {
        get => S.ConfirmationSeconds;
        // Clamped to 0.5–5 but not snapped to the 0.1 step.
        set { S.ConfirmationSeconds = Math.Clamp(value, ConfirmationRange.Lo, ConfirmationRange.Hi); Save(); }
    }

    /// <summary>Seconds a guide's banner stays when its pane opens. Shortens a
    /// little on each repeat instead of the guide going away after a fixed number
    /// of times.</summary>
    public static readonly (double Lo, double Hi, double Step) BannerRange = (2d, 15d, 1d);

    public double BannerSeconds
    {
        get => S.SetupChecklistBannerSeconds;
        // A whole-numbered whole-second value — "2.5" one moment, "2" the next
        // was a support question waiting to happen.
        set
        {
            // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. The clamp then
            // lifts 1 to 2 and caps 20 at 15.
            S.SetupChecklistBannerSeconds = Math.Clamp(Math.Round(value), BannerRange.Lo, BannerRange.Hi);
            Save();
        }
    }

    public string BannerHelp => L10n.Get(
        "How long the checklist banner stays when Settings opens. It shortens a little each time you open Settings again.");
}
