/*
 * Copies the scripture fields of the saved AppSettings onto the two live objects that read them: a
 * ScriptureDetectorSettings and a ScriptureCalloutCoordinator. Create builds a new detector
 * settings object and fills it through the same Apply used for later updates, so a first build and
 * a refresh set exactly the same fields.
 */
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Scripture;

/// <summary>Copies the saved scripture settings onto the live detector settings and the callout
/// coordinator, so a settings change reaches them without rebuilding either.</summary>
public static class ScriptureSettingsBinding
{
    public static ScriptureDetectorSettings Create(AppSettings settings)
    {
        var detector = new ScriptureDetectorSettings();
        Apply(detector, settings);
        return detector;
    }

    /// <summary>
    /// Overwrites every listed detector field from its matching AppSettings value, with no checks
    /// or conversions. A detector field left out of this list keeps whatever value it already had,
    /// both on a new object and after a settings change.
    /// </summary>
    public static void Apply(ScriptureDetectorSettings d, AppSettings s)
    {
        d.AutoDetectEnabled = s.ScriptureAutoDetectEnabled;
        d.AutoDwellSeconds = s.ScriptureAutoDwellSeconds;
        d.AutoMinWords = s.ScriptureAutoMinWords;
        d.AutoRequireDistinctive = s.ScriptureAutoRequireDistinctive;
        d.ListenForAnyVerse = s.ScriptureListenForAnyVerse;
        d.ListenForCallouts = s.ScriptureListenForCallouts;
        d.AutoFastReferenceDisplay = s.ScriptureAutoFastReferenceDisplay;
        d.StickyCallOuts = s.ScriptureStickyCallOuts;
        d.StickyCallOutMinutes = s.ScriptureStickyCallOutMinutes;
        d.AutoArmedMinWords = s.ScriptureAutoArmedMinWords;
        d.AutoDisplayEnabled = s.ScriptureAutoDisplayEnabled;
        d.CalloutDisplayOnReceive = s.ScriptureCalloutDisplayOnReceive;
        d.CalloutAutoRemoveEnabled = s.ScriptureCalloutAutoRemoveEnabled;
        d.CalloutFadeSeconds = s.ScriptureCalloutFadeSeconds;
        d.ProcessIntervalSeconds = s.ScriptureProcessIntervalSeconds;
        d.PauseThresholdSeconds = s.ScripturePauseThresholdSeconds;
        d.OverlayFadeSeconds = s.ScriptureOverlayFadeSeconds;
        d.MinimumDwellSeconds = s.ScriptureMinimumDwellSeconds;
        d.DebugOverlayEnabled = s.ScriptureDebugOverlayEnabled;
    }

    /// <summary>
    /// Only these four coordinator values follow the settings; the rest of the coordinator's state
    /// is left as it is.
    /// </summary>
    public static void Apply(ScriptureCalloutCoordinator c, AppSettings s)
    {
        c.CalloutIntegrationEnabled = s.ScriptureCalloutIntegrationEnabled;
        c.AutoRemoveClearsPresenter = s.ScriptureAutoRemoveClearsPresenter;
        c.RecentCalloutsMinutes = s.ScriptureRecentCalloutsMinutes;
        c.RankResetSeconds = s.ScriptureCalloutRankResetSeconds;
    }
}
