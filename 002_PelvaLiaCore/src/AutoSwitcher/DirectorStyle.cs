/*
 * Keeps a fixed table of director styles with their display data, and writes each style's preset
 * switching values onto an overlay settings object. `Info` looks up a style's entry by the enum's
 * integer value. `TryParse` maps the persisted string back to the enum, and `WideGroup` and
 * `GroupMixPreview` derive display facts from the table and the presets. `ApplyToOverlay` runs
 * `Apply` first and then stamps the style's raw string, because `Apply` never touches
 * `DirectorStyle`. `ConcertTuningOf` and `PushConcertTuning` read the resulting concert fields and
 * copy them onto app settings only while concert mode is on.
 */
using PelvaLia.Core.Models;
namespace PelvaLia.Core.AutoSwitcher;
/// <summary>
/// Presentation metadata for a <see cref="DirectorStyle"/>. <see cref="DirectorStyle"/> is the
/// canonical enum and <see cref="AutoSwitcherOverlaySettings.DirectorStyle"/> (a string) is the
/// persisted value; <see cref="DirectorStyleCatalog.TryParse"/> bridges them in one place.
/// </summary>
public sealed record DirectorStyleInfo(
    DirectorStyle Style,
    string RawValue,
    string DisplayName,
    DirectorStyleCategory Category,
    string Subtitle,
    string SfSymbol,
    double AccentR, double AccentG, double AccentB,
    string RoleA, string RoleB, string RoleC, string RoleD,
    string[] Highlights);

public static class DirectorStyleCatalog
{
    /// <summary>
    /// `Info` reads this list by position, so the entry at index i must be the one whose `Style`
    /// has integer value i; reordering the list or the enum breaks every lookup. `RawValue` is the
    /// string persisted in settings and matched exactly by `TryParse`, and the four role names map
    /// to camera groups A to D in order.
    /// </summary>
    public static readonly IReadOnlyList<DirectorStyleInfo> All = new DirectorStyleInfo[]
    {
        new(DirectorStyle.Sermons, "Sermons", "Sermons", DirectorStyleCategory.Talks,
            "Zone-aware sermon coverage with steady cuts and brief reaction shots",
            "person.wave.2.fill", 0.48, 0.30, 0.88,
            "Pastor", "Reaction", "Wide", "Audience",
            new[] {
                "Zone-aware preacher shots", "Cuts naturally at speech gaps",
                "Brief reaction and wide coverage",        "Favor group A heavily" }),
        new(DirectorStyle.Anchor, "Anchor", "Anchor / Announcements", DirectorStyleCategory.Talks,
            "Stays on the speaker with slow, steady cuts",
            "person.crop.square.filled.and.at.rectangle", 0.30, 0.55, 0.95,
            "Pastor", "Side angle", "Wide", "Audience",
            new[] {
                "Long sermon takes", "Face-centered preacher shots",
                "Sparse, deliberate cuts",                  "Favor group A heavily" }),
        new(DirectorStyle.Conversational, "Conversational", "Conversational", DirectorStyleCategory.Talks,
            "Calm back-and-forth cutting for a few people talking",
            "bubble.left.and.bubble.right.fill", 0.20, 0.70, 0.65,
            "Speaker", "Reaction", "Wide", "Audience",
            new[] {
                "Modern multi-cam pacing", "Cut on speech gaps",
                "Balanced A/B coverage",                    "Avoid rapid cuts" }),
        new(DirectorStyle.Reactor, "Reactor", "Reactor", DirectorStyleCategory.Talks,
            "Cuts to reactions and the audience often",
            "bolt.heart.fill", 1.00, 0.45, 0.20,
            "Speaker", "Listener", "Wide", "Crowd",
            new[] {
                "Emotion-driven cutaways", "Cut frequently to reactions",
                "Mixed group coverage",                     "Fast pace" }),
        new(DirectorStyle.Cinematic, "Cinematic", "Cinematic", DirectorStyleCategory.Talks,
            "Long, film-like takes that wait for the speaker to breathe",
            "film.fill", 0.55, 0.30, 0.85,
            "Lead", "Tight", "Wide", "Crowd",
            new[] {
                "Long, varied takes", "Waits for a pause before cutting",
                "Balanced A / B / C coverage",              "Pre-positions the next camera" }),
        new(DirectorStyle.Patient, "Patient", "Patient", DirectorStyleCategory.Talks,
            "Holds each shot a long time — very few cuts",
            "tortoise.fill", 0.45, 0.50, 0.85,
            "Pastor", "Wide", "Detail", "Audience",
            new[] {
                "Documentary pacing", "Very long takes",
                "Minimal cuts",                             "Trust the face" }),
        new(DirectorStyle.Pulse, "Pulse", "Pulse", DirectorStyleCategory.Concerts,
            "Fast cuts in time with the beat",
            "waveform.path.ecg", 0.95, 0.25, 0.65,
            "Lead", "Players", "Wide", "Crowd",
            new[] {
                "Short shots in time with the beat",
                "Any camera in the mix",                    "Energy-first",
                "Beat-locked tempo" }),
        new(DirectorStyle.Vibe, "Vibe", "Vibe", DirectorStyleCategory.Concerts,
            "Relaxed cuts that follow the song's mood",
            "music.note.list", 0.80, 0.40, 0.95,
            "Lead", "Mood", "Wide", "Audience",
            new[] {
                "Phrase-paced rhythm", "Mood-driven selection",
                "Soft tempo handoffs",                      "Visual texture priority" }),
        new(DirectorStyle.Anthem, "Anthem", "Anthem", DirectorStyleCategory.Concerts,
            "Cuts speed up as the song builds to the chorus",
            "music.mic", 0.95, 0.75, 0.20,
            "Lead vocal", "Players", "Wide", "Crowd",
            new[] {
                "Builds with the energy", "Chorus-time cuts",
                "Wide → tight build",                       "Energy-following" }),
        new(DirectorStyle.Lead, "Lead", "Lead", DirectorStyleCategory.Concerts,
            "Stays on the lead singer, cuts to the crowd on breaks",
            "star.fill", 0.95, 0.20, 0.30,
            "Lead", "Backing", "Wide", "Crowd",
            new[] {
                "Lock on the lead singer",                  "Crowd on instrumental breaks",
                "Minimize cutaways",                        "Trust the lead group" }),
        new(DirectorStyle.Crowd, "Crowd", "Crowd", DirectorStyleCategory.Concerts,
            "Follows the audience and cuts on big moments",
            "person.3.fill", 0.30, 0.80, 0.45,
            "Lead", "Players", "Stage wide", "Audience",
            new[] {
                "Audience-driven", "Energy cuts from the floor",
                "Wide reaction shots",                      "Crowd group priority" })
    };

    /// <summary>
    /// The enum's integer value is the list index, so `Info(DirectorStyle.Pulse)` returns
    /// `All[(int)DirectorStyle.Pulse]`. A value outside 0 to Count-1 throws.
    /// </summary>
    public static DirectorStyleInfo Info(DirectorStyle s) => All[(int)s];

    /// <summary>
    /// The choice is binary: any category other than `Talks` gets the concert label.
    /// </summary>
    public static string CategoryLabel(DirectorStyleCategory c) =>
        c == DirectorStyleCategory.Talks ? "Talks / Preaching" : "Concerts / Praise & Worship";

    /// <summary>Parses a persisted settings string into the enum.</summary>
    public static bool TryParse(string raw, out DirectorStyle style)
    {
        // A linear scan with ordinal, case-sensitive string equality, so "sermons" or a null
        // string matches no entry; the first matching entry wins.
        foreach (var info in All)
            if (info.RawValue == raw) { style = info.Style; return true; }
        // On failure the out value is still set to `Sermons`, so a caller that ignores the return
        // value falls back to the first preset.
        style = DirectorStyle.Sermons;
        return false;
    }

    /// <summary>
    /// True only for `Concerts`; all other categories count as talks.
    /// </summary>
    public static bool IsMusic(DirectorStyle s) => Info(s).Category == DirectorStyleCategory.Concerts;

    // ---- Group semantics ---------------------------------------------------

    /// <summary>
    /// The camera group that serves as the "wide" establishing shot for a style, derived from
    /// which role slot name contains "wide".
    /// </summary>
    public static CameraGroup? WideGroup(DirectorStyle s)
    {
        var info = Info(s);
        // Slots are checked in A, B, C, D order, and the first role containing "wide" in any case
        // decides the group.
        var roles = new (string Role, CameraGroup Group)[] {
            (info.RoleA, CameraGroup.GroupA), (info.RoleB, CameraGroup.GroupB),
            (info.RoleC, CameraGroup.GroupC), (info.RoleD, CameraGroup.GroupD) };
        // For example, Crowd's RoleC "Stage wide" gives `GroupC`, and Patient's RoleB "Wide" gives
        // `GroupB`; with no such slot the result is null.
        foreach (var (role, group) in roles)
            if (role.Contains("wide", StringComparison.OrdinalIgnoreCase)) return group;
        return null;
    }

    /// <summary>
    /// Display-only `A 45% B 30% C 25%` preview of a preset's current group mix. Derived live
    /// from the preset values — there is no stored display string to drift.
    /// </summary>
    public static string GroupMixPreview(DirectorStyle s)
    {
        // A fresh preset object is built on each call, so the preview always reflects the current
        // preset table rather than any user-edited settings.
        var p = PresetSettings(s);
        var parts = new List<string>();
        // Groups at zero are left out. Sermons (70, 20, 10, 0) gives "A 70% B 20% C 10%", and if
        // every group is zero the result is an empty string.
        if (p.GroupAPercentage > 0) parts.Add($"A {p.GroupAPercentage}%");
        if (p.GroupBPercentage > 0) parts.Add($"B {p.GroupBPercentage}%");
        if (p.GroupCPercentage > 0) parts.Add($"C {p.GroupCPercentage}%");
        if (p.GroupDPercentage > 0) parts.Add($"D {p.GroupDPercentage}%");
        return string.Join(" ", parts);
    }

    // ---- The preset table --------------------------------------------------

    /// <summary>Materializes a fresh settings object holding exactly this preset's values.</summary>
    public static AutoSwitcherOverlaySettings PresetSettings(DirectorStyle s)
    {
        // Starts from a default-constructed settings object, so fields that `Apply` never writes,
        // including `DirectorStyle`, keep their constructor defaults.
        var d = new AutoSwitcherOverlaySettings();
        Apply(s, d);
        return d;
    }

    /// <summary>Overwrites the destination faithfully as shipped WITHOUT changing DirectorStyle.</summary>
    public static void Apply(DirectorStyle style, AutoSwitcherOverlaySettings s)
    {
        // These baseline values are written first so that fields a preset does not set cannot
        // carry over from an earlier style. Talk presets never touch the concert beat fields, and
        // concert presets never touch the speech-pause duration, cooldown or defer fields.
        // `SpeechPauseThreshold`, the random mode type and the selection mode are set only here,
        // so they are the same for every style.
        s.RandomModeType = "compound";
        s.SelectionMode = AutoSwitcherSelectionModeInfo.Raw(AutoSwitcherSelectionMode.WeightedByPercentage);
        s.SpeechPauseThreshold = 0.1;
        s.SpeechPauseDuration = 1.5;
        s.SpeechPauseCooldown = 5;
        s.SpeechPauseDeferEnabled = false;
        s.SpeechPauseDeferGap = 1;
        s.SpeechPauseDeferMaxWait = 10;
        s.SpeechPauseDeferSentenceEnd = true;
        s.ConcertBeatsPerSwitch = 8;
        s.ConcertBeatSensitivity = 0.5;
        s.ConcertPhraseDetection = true;
        s.ConcertMinShotBeats = 4;
        s.ConcertMaxShotBeats = 17;
        s.NoCandidateGracePeriodSeconds = 5;
        s.FallbackWarmupSeconds = 0;

        // A style with no case gets only the baseline above, and the interval, mix, dwell and mode
        // fields keep whatever the destination already held.
        switch (style)
        {
            case DirectorStyle.Sermons:
                // The arguments are positional. For Sermons they are: min and max interval strings
                // "10"/"45", pause duration 1.5, cooldown 10, defer on, defer gap 1, max wait 12,
                // dwell 6, grace 10, warmup 6, group mix 70/20/10/0, and zone mix 80/15/3/2. In
                // every row, the four group values and the four zone values each sum to 100, but
                // nothing here checks that.
                Talk("10", "45", 1.5, 10, true, 1, 12, 6, 10, 6, 70, 20, 10, 0, 80, 15, 3, 2);
                break;
            case DirectorStyle.Anchor:
                Talk("15", "60", 2.0, 15, true, 2, 15, 8, 12, 8, 75, 20, 5, 0, 75, 20, 3, 2);
                break;
            case DirectorStyle.Conversational:
                Talk("5", "15", 1.0, 5, true, 1, 6, 3, 5, 3, 50, 40, 10, 0, 55, 30, 10, 5);
                break;
            case DirectorStyle.Reactor:
                // Reactor passes defer false, so its gap 1 and max wait 10 are ignored, and the
                // baseline values of 1 and 10 stay in place.
                Talk("3", "10", 0.5, 3, false, 1, 10, 2, 3, 2, 55, 30, 15, 0, 50, 30, 15, 5);
                break;
            case DirectorStyle.Cinematic:
                Talk("7", "30", 1.5, 8, true, 1, 10, 4, 6, 4, 45, 35, 20, 0, 60, 25, 10, 5);
                break;
            case DirectorStyle.Patient:
                Talk("30", "60", 2.5, 30, true, 2, 20, 12, 15, 10, 85, 10, 5, 0, 80, 15, 3, 2);
                break;
            case DirectorStyle.Pulse:
                // Concert arguments for Pulse are: intervals "3"/"5", 4 typical beats per switch,
                // shots of 2 to 12 beats, sensitivity 0.7, phrase detection off, zone-aware off,
                // dwell 0.5, grace 2, warmup 1, then the group and zone mixes.
                Concert("3", "5", 4, 2, 12, 0.7, false, false, 0.5, 2, 1, 30, 25, 30, 15, 30, 30, 25, 15);
                break;
            case DirectorStyle.Vibe:
                Concert("10", "20", 12, 6, 25, 0.45, true, true, 4, 5, 3, 35, 25, 30, 10, 50, 30, 15, 5);
                break;
            case DirectorStyle.Anthem:
                Concert("5", "15", 8, 4, 17, 0.55, true, true, 2, 3, 2, 35, 20, 35, 10, 40, 30, 20, 10);
                break;
            case DirectorStyle.Lead:
                // Lead uses the widest beat range: a typical 16 beats within 8 to 32, with the
                // lowest sensitivity (0.30).
                Concert("20", "45", 16, 8, 32, 0.30, true, true, 8, 8, 6, 60, 15, 20, 5, 80, 15, 3, 2);
                break;
            case DirectorStyle.Crowd:
                Concert("5", "10", 6, 3, 14, 0.75, true, false, 2, 2, 1, 20, 15, 35, 30, 35, 30, 25, 10);
                break;
        }

        // Sermon/talk presets share one mechanical template (speech-gap cuts,
        // pause-triggered defer) — only the parameters differ.
        void Talk(
            string min, string max, double gapDur, double gapCd, bool defer, double deferGap,
            double maxWait, double dwell, double grace, double warmup,
            int a, int b, int c, int d, int zf, int zp, int zm, int zn)
        {
            s.IntervalRawValue = min; s.MaxIntervalRawValue = max; s.IsRandomMode = true;
            s.SpeechPauseEnabled = true; s.SpeechPauseDuration = gapDur; s.SpeechPauseCooldown = gapCd;
            s.SpeechPauseDeferEnabled = defer;
            // When defer is off, the gap and wait arguments are dropped, and the baseline values
            // of 1 and 10 remain.
            if (defer) { s.SpeechPauseDeferGap = deferGap; s.SpeechPauseDeferMaxWait = maxWait; }
            // Concert mode is turned off, while the beat fields keep their baseline values of 8,
            // 0.5, 4 and 17. Face-aware switching is always on for talk presets.
            s.ConcertModeEnabled = false; s.FaceAwareSwitchingEnabled = true;
            s.MinimumDwellSeconds = dwell; s.NoCandidateGracePeriodSeconds = grace;
            s.FallbackWarmupSeconds = warmup;
            Mix(a, b, c, d, zf, zp, zm, zn);
        }

        // Speech-pause detection is turned off here, but the pause duration, cooldown and defer
        // settings keep their baseline values. `zoneAware` drives `FaceAwareSwitchingEnabled`, so
        // Pulse and Crowd disable it.
        void Concert(
            string min, string max, int typical, int minBeats, int maxBeats, double sensitivity,
            bool phrase, bool zoneAware, double dwell, double grace, double warmup,
            int a, int b, int c, int d, int zf, int zp, int zm, int zn)
        {
            s.IntervalRawValue = min; s.MaxIntervalRawValue = max; s.IsRandomMode = true;
            s.SpeechPauseEnabled = false;
            s.ConcertModeEnabled = true;
            s.ConcertBeatsPerSwitch = typical; s.ConcertMinShotBeats = minBeats;
            s.ConcertMaxShotBeats = maxBeats; s.ConcertBeatSensitivity = sensitivity;
            s.ConcertPhraseDetection = phrase;
            s.FaceAwareSwitchingEnabled = zoneAware;
            s.MinimumDwellSeconds = dwell; s.NoCandidateGracePeriodSeconds = grace;
            s.FallbackWarmupSeconds = warmup;
            Mix(a, b, c, d, zf, zp, zm, zn);
        }

        // Copies the eight percentages exactly as given, with no range check or normalization.
        void Mix(int a, int b, int c, int d, int zf, int zp, int zm, int zn)
        {
            s.GroupAPercentage = a; s.GroupBPercentage = b; s.GroupCPercentage = c; s.GroupDPercentage = d;
            s.ZoneMixFacePercentage = zf; s.ZoneMixPersonPercentage = zp;
            s.ZoneMixMotionPercentage = zm; s.ZoneMixNoZonePercentage = zn;
        }
    }

    // ---- Top-level apply ---------------------------------------------------

    /// <summary>
    /// Applies a preset's mechanical settings and stamps
    /// <see cref="AutoSwitcherOverlaySettings.DirectorStyle"/>. When scene overrides are given,
    /// their concert-mode value is set to match the preset.
    /// </summary>
    public static void ApplyToOverlay(DirectorStyle style, AutoSwitcherOverlaySettings s, AutoSwitcherSceneOverrides sceneOverrides = null)
    {
        // `Apply` must run before the style is stamped; it leaves `DirectorStyle` untouched, so
        // the order of these two steps does not overwrite the stamp.
        Apply(style, s);
        // Storing the table's `RawValue` means `TryParse` can turn this string back into the same
        // enum value.
        s.DirectorStyle = Info(style).RawValue;
        // Keep a scene override from shadowing the chosen mode.
        if (sceneOverrides != null)
            sceneOverrides.ConcertModeEnabled = s.ConcertModeEnabled;
    }

    /// <summary>
    /// The concert tuning held by the settings, or null when concert mode is off.
    /// </summary>
    public static ConcertTuning ConcertTuningOf(AutoSwitcherOverlaySettings s)
    {
        // Returns null whenever concert mode is off, even though the beat fields still hold
        // values, for example the baseline values left by a talk preset.
        if (!s.ConcertModeEnabled) return null;
        // Sensitivity is narrowed from double to float; the other four values pass through
        // unchanged.
        return new ConcertTuning(s.ConcertBeatsPerSwitch, (float)s.ConcertBeatSensitivity,
            s.ConcertPhraseDetection, s.ConcertMinShotBeats, s.ConcertMaxShotBeats);
    }

    /// <summary>Pushes the concert tuning onto the app settings (no-op outside concert mode).</summary>
    public static void PushConcertTuning(AutoSwitcherOverlaySettings s, PelvaLia.Core.Settings.AppSettings app)
    {
        // Outside concert mode the app settings are not touched at all, so any concert values from
        // an earlier push stay in place.
        var t = ConcertTuningOf(s);
        if (t is null) return;
        // The five fields are copied one to one from the tuning, so the app ends up with exactly
        // the overlay's current concert values.
        app.ConcertBeatsPerSwitch = t.BeatsPerSwitch;
        app.ConcertBeatSensitivity = t.BeatSensitivity;
        app.ConcertPhraseDetectionEnabled = t.PhraseDetection;
        app.ConcertMinShotBeats = t.MinShotBeats;
        app.ConcertMaxShotBeats = t.MaxShotBeats;
    }
}
