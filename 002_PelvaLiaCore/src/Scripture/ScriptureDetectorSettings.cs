namespace PelvaLia.Core.Scripture;


/// <summary>
/// Pure detector configuration. Contains no platform state.
/// </summary>
public sealed class ScriptureDetectorSettings
{
    /// <summary>Processing switch. Default off.</summary>
    public bool AutoDetectEnabled { get; set; }

    /// <summary>The single Auto-display switch — Off / Wait for recital / Immediate.</summary>
    public ScriptureAutoDisplayMode AutoDisplayMode
    {
        // Off whenever AutoDisplayEnabled is false, whatever CalloutDisplayOnReceive holds. The
        // defaults (enabled, not on receive) give WaitForRecital.
        get => AutoDisplayEnabled ? CalloutDisplayOnReceive ? ScriptureAutoDisplayMode.Immediate : ScriptureAutoDisplayMode.WaitForRecital : ScriptureAutoDisplayMode.Off;
        set
        {
            AutoDisplayEnabled = value != ScriptureAutoDisplayMode.Off;
            // Setting Off leaves CalloutDisplayOnReceive untouched, so turning AutoDisplayEnabled
            // back on restores the earlier Immediate or WaitForRecital choice.
            if (value != ScriptureAutoDisplayMode.Off) CalloutDisplayOnReceive = value == ScriptureAutoDisplayMode.Immediate;
        }
    }

    /// <summary>autoDwellSeconds</summary>
    public double AutoDwellSeconds { get; set; } = 8.0;

    /// <summary>autoMinWords</summary>
    public int AutoMinWords { get; set; } = 7;

    /// <summary>autoRequireDistinctive</summary>
    public bool AutoRequireDistinctive { get; set; } = true;

    /// <summary>listenForAnyVerse</summary>
    public bool ListenForAnyVerse { get; set; }

    /// <summary>listenForCallouts</summary>
    public bool ListenForCallouts { get; set; } = true;

    /// <summary>autoFastReferenceDisplay</summary>
    public bool AutoFastReferenceDisplay { get; set; } = true;

    /// <summary>Sticky call-outs switch. Default on.</summary>
    public bool StickyCallOuts { get; set; } = true;

    /// <summary>Sticky reference store lifetime in minutes. Default 60.</summary>
    public double StickyCallOutMinutes { get; set; } = 60;

    /// <summary>autoArmedMinWords</summary>
    public int AutoArmedMinWords { get; set; } = 3;

    /// <summary>autoDisplayEnabled</summary>
    public bool AutoDisplayEnabled { get; set; } = true;

    /// <summary>calloutDisplayOnReceive</summary>
    public bool CalloutDisplayOnReceive { get; set; }

    /// <summary>calloutAutoRemoveEnabled. Default false.</summary>
    public bool CalloutAutoRemoveEnabled { get; set; }

    /// <summary>calloutFadeSeconds</summary>
    public double CalloutFadeSeconds { get; set; } = 7;

    /// <summary>processIntervalSeconds</summary>
    public double ProcessIntervalSeconds { get; set; } = 0.3;

    /// <summary>pauseThresholdSeconds</summary>
    public double PauseThresholdSeconds { get; set; } = 0.7;

    /// <summary>overlayFadeSeconds</summary>
    public double OverlayFadeSeconds { get; set; } = 1.0;

    /// <summary>minimumDwellSeconds</summary>
    public double MinimumDwellSeconds { get; set; } = 1.0;

    /// <summary>debugOverlayEnabled</summary>
    public bool DebugOverlayEnabled { get; set; }
}
