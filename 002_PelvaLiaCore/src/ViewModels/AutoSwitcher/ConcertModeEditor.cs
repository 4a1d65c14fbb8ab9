using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>Settings for Concert Mode — the picture-in-picture switcher for concerts and
/// anything else where the source itself runs on a beat.</summary>
public sealed class ConcertModeEditor
{
    public static readonly int[] TypicalShots = [1, 2, 4, 6, 8, 12, 16];
    public const int MaxShotCeiling = 64;

    private readonly AppSettings _s;
    private readonly Action _changed;
    private readonly AutoSwitcherSettingsEditor? _director;
    public ConcertModeEditor(AppSettings settings, Action changed, AutoSwitcherSettingsEditor? director = null) { _s = settings; _changed = changed; _director = director; }

    /// <summary>
    /// Every setter notifies after writing, even when the value did not change.
    /// </summary>
    private void Set(Action a) { a(); _changed(); }

    /// <summary>The switch is the Auto-Switcher's music awareness, the flag its engine reads.</summary>
    public bool Enabled { get => _director?.Settings.ConcertModeEnabled ?? _s.ConcertModeEnabled; set => Set(() => { _s.ConcertModeEnabled = value; _director?.SetMusicAwareness(value); }); }

    public static string BeatsLabel(int beats) => beats == 1 ? L10n.Get("1 beat") : L10n.Get("%lld beats", beats);

    /// <summary>The heart of the feature: how long a shot runs, in beats.</summary>
    public int TypicalShot
    {
        get => _s.ConcertBeatsPerSwitch;
        set => Set(() =>
        {
            _s.ConcertBeatsPerSwitch = value;
            // An off-beat range would fight the typical value, so keep it inside.
            if (_s.ConcertMinShotBeats > value) _s.ConcertMinShotBeats = value;
            // For example, a typical shot of 20 with a 4–16 range widens the range to 4–20.
            if (_s.ConcertMaxShotBeats < value) _s.ConcertMaxShotBeats = value;
        });
    }

    /// <summary>When on, a shot may run anywhere in a range rather than always exactly
    /// the typical length.</summary>
    public bool VaryShotLength { get => _s.ConcertVaryShotLength; set => Set(() => _s.ConcertVaryShotLength = value); }
    /// <summary>
    /// Capped by the typical shot so the range never starts above it; Math.Clamp throws if the
    /// typical shot is below 1.
    /// </summary>
    public int ShortestShot { get => _s.ConcertMinShotBeats; set => Set(() => _s.ConcertMinShotBeats = Math.Clamp(value, 1, _s.ConcertBeatsPerSwitch)); }
    /// <summary>
    /// Floored at the typical shot and capped at MaxShotCeiling; Math.Clamp throws if the typical
    /// shot exceeds 64.
    /// </summary>
    public int LongestShot { get => _s.ConcertMaxShotBeats; set => Set(() => _s.ConcertMaxShotBeats = Math.Clamp(value, _s.ConcertBeatsPerSwitch, MaxShotCeiling)); }

    /// <summary>The song drives the editing. When it gets busier the cameras change faster;
    /// when it drops a breakdown the shots stretch out.</summary>
    public bool FasterWhenSongLifts { get => _s.ConcertEnergyPacingEnabled; set => Set(() => _s.ConcertEnergyPacingEnabled = value); }

    /// <summary>
    /// Snaps to 0.05 steps inside 0.3–1.0, so 0.62 stores about 0.6 and 1.2 stores 1.0.
    /// </summary>
    public double MidEnergyScale { get => _s.ConcertEnergyMidScale; set => Set(() => _s.ConcertEnergyMidScale = Math.Clamp(Math.Round(value / 0.05) * 0.05, 0.3, 1.0)); }
    public double HighEnergyScale { get => _s.ConcertEnergyHighScale; set => Set(() => _s.ConcertEnergyHighScale = Math.Clamp(Math.Round(value / 0.05) * 0.05, 0.3, 1.0)); }

    /// <summary>Lets two cuts share a beat so the edit lands on both the strong beats and the
    /// off-beats between them.</summary>
    public bool PairBeats { get => _s.ConcertPairBeats; set => Set(() => _s.ConcertPairBeats = value); }

    /// <summary>Dissolves rather than cuts while the song runs below a chosen tempo.</summary>
    public bool TempoTransitions { get => _s.ConcertTempoTransitionsEnabled; set => Set(() => _s.ConcertTempoTransitionsEnabled = value); }
    /// <summary>
    /// Even steps from 40 to 160 BPM: 97.4 halves to 48.7, rounds to 49 and stores 98.
    /// </summary>
    public double DissolveBelowBpm { get => _s.ConcertDissolveBelowBPM; set => Set(() => _s.ConcertDissolveBelowBPM = Math.Clamp(Math.Round(value / 2.0) * 2.0, 40, 160)); }
    /// <summary>
    /// Raising the shortest past the longest drags the longest up, so shortest never exceeds
    /// longest.
    /// </summary>
    public double ShortestDissolve { get => _s.ConcertShortestDissolve; set => Set(() => { _s.ConcertShortestDissolve = HalfSeconds(value); _s.ConcertLongestDissolve = Math.Max(_s.ConcertLongestDissolve, _s.ConcertShortestDissolve); }); }
    /// <summary>
    /// Lowering the longest under the shortest pulls the shortest down to match.
    /// </summary>
    public double LongestDissolve { get => _s.ConcertLongestDissolve; set => Set(() => { _s.ConcertLongestDissolve = HalfSeconds(value); _s.ConcertShortestDissolve = Math.Min(_s.ConcertShortestDissolve, _s.ConcertLongestDissolve); }); }
    /// <summary>
    /// Half-second steps within 0.5–5.0 s: 1.3 becomes 1.5, and 0.1 becomes 0.5.
    /// </summary>
    private static double HalfSeconds(double v) => Math.Clamp(Math.Round(v * 2.0) / 2.0, 0.5, 5.0);
    public string DissolveBelowLabel => L10n.Get("Dissolve Below %lld BPM", (int)DissolveBelowBpm);
    public string ShortestDissolveLabel => L10n.Get("Shortest Dissolve: %.1f s", ShortestDissolve);
    public string LongestDissolveLabel => L10n.Get("Longest Dissolve: %.1f s", LongestDissolve);

    /// <summary>
    /// Whole percent of the scale: 0.65 reads "65% as long".
    /// </summary>
    public static string ScaleLabel(double scale) => L10n.Get("%lld% as long", (int)Math.Round(scale * 100));

    public bool HoldThroughBuilds { get => _s.ConcertHoldThroughBuilds; set => Set(() => _s.ConcertHoldThroughBuilds = value); }

    /// <summary>How many video frames a cut lands ahead of the beat, so the picture meets the
    /// drum rather than following it.</summary>
    public int CutAheadFrames { get => _s.ConcertCutLeadFrames; set => Set(() => _s.ConcertCutLeadFrames = Math.Clamp(value, 0, 10)); }
    /// <summary>
    /// 0 turns the return to the wide off, as the label shows; otherwise 1–12 shots.
    /// </summary>
    public int ReturnToWideAfter { get => _s.ConcertWideReturnAfterShots; set => Set(() => _s.ConcertWideReturnAfterShots = Math.Clamp(value, 0, 12)); }
    public string ReturnToWideLabel => ReturnToWideAfter == 0 ? L10n.Get("Return to the Wide: Off") : L10n.Get("Return to the Wide After %lld Shots", ReturnToWideAfter);
    /// <summary>
    /// 0 turns repeat avoidance off; otherwise it spans 1–6 cuts.
    /// </summary>
    public int AvoidRepeatFor { get => _s.ConcertNoRevisitCuts; set => Set(() => _s.ConcertNoRevisitCuts = Math.Clamp(value, 0, 6)); }
    public string AvoidRepeatLabel => AvoidRepeatFor == 0 ? L10n.Get("Avoid Repeating a Camera: Off") : L10n.Get("Avoid Repeating a Camera for %lld Cuts", AvoidRepeatFor);

    /// <summary>1.0 leaves phrase starts exactly as scored; higher values favour them
    /// up to 3.0.</summary>
    public double PhraseStartBias { get => _s.ConcertPhraseStartBias; set => Set(() => _s.ConcertPhraseStartBias = Math.Clamp(Math.Round(value, 1), 1.0, 3.0)); }
    /// <summary>
    /// Invariant culture keeps a dot in the multiplier, e.g. "×1.5", whatever the UI locale;
    /// exactly 1.0 reads Off.
    /// </summary>
    public string PhraseBiasLabel => PhraseStartBias <= 1.0 ? L10n.Get("Off") : "×" + PhraseStartBias.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>How firmly a kick counts as a kick. Turn it down when the drummer leans on
    /// the toms and the beat still arrives on them; up when a quiet piano is missing beats.</summary>
    public double BeatSensitivity { get => _s.ConcertBeatSensitivity; set => Set(() => _s.ConcertBeatSensitivity = (float)Math.Clamp(value, 0.10, 1.0)); }
    public string SensitivityLabel => L10n.Get("%lld%", (int)Math.Round(BeatSensitivity * 100));

    /// <summary>Marks a change of section by chord rather than only by stillness.</summary>
    public bool PhraseBoundaries { get => _s.ConcertPhraseDetectionEnabled; set => Set(() => _s.ConcertPhraseDetectionEnabled = value); }

    public string LeadMicChannel { get => _s.ConcertLeadMicChannel; set => Set(() => _s.ConcertLeadMicChannel = value); }

    public static readonly (string Value, string Key)[] LeadMicChannels =
    [
        ("left", "Left Channel"), ("right", "Right Channel"), ("both", "Both / Mono"),
    ];

    /// <summary>Maps smoothed audio energy onto the meter's twenty segments.
    /// Clamped first, because a fast attack can briefly carry a little above unity and must
    /// light the top segment rather than overflow the strip.</summary>
    public static int LitSegments(float left, float right) =>
        (int)Math.Round(Math.Clamp(MathF.Max(left, right), 0f, 1f) * 20, MidpointRounding.AwayFromZero);

    /// <summary>What a segment is coloured, as an index and not a Color. Lit state carries
    /// the level; this carries where on the scale it sits.</summary>
    public static MeterZone SegmentZone(int index)
    {
        const int n = 20;
        // Position runs over n - 1 so index 19 sits at 1.0; of twenty segments, 0–11 are green,
        // 12–16 yellow and 17–19 red.
        if (index / (double)(n - 1) < 0.6) return MeterZone.Green;
        if (index / (double)(n - 1) < 0.85) return MeterZone.Yellow;
        return MeterZone.Red;
    }

    /// <summary>
    /// A stopped engine shows No Audio even with a tempo; a running one without a tempo shows
    /// Listening.
    /// </summary>
    public static string MeterLabel(bool engineRunning, int? bpm) =>
        !engineRunning ? L10n.Get("No Audio") : bpm is { } b ? L10n.Get("%lld BPM", b) : L10n.Get("Listening");
}
