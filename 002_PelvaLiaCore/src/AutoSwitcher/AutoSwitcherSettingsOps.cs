/*
 * Extension helpers that copy, derive from and merge AutoSwitcher overlay settings, plus the
 * arithmetic that keeps group and zone-mix percentages at or near a total of 100. Clone builds a
 * fresh object through CopyFrom. Applying starts from such a clone and then lays scene overrides
 * over it, so the base settings are only read. RebalancePercentages moves the four group
 * properties into locals, lets AutoSwitcherPercentages.Rebalance adjust them by reference, and
 * writes them back. The typed accessors turn stored raw strings into enums. ResolveGroup checks
 * the per-scene group map first and calls the caller-supplied fallback only when the camera has no
 * entry there or its entry does not parse.
 */
using PelvaLia.Core;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.AutoSwitcher;

public static class AutoSwitcherSettingsOps
{
    /// <summary>
    /// Builds a new default instance and fills it through CopyFrom, so any property that CopyFrom
    /// does not assign keeps the constructor's default instead of the source's value.
    /// </summary>
    public static AutoSwitcherOverlaySettings Clone(this AutoSwitcherOverlaySettings s)
    {
        var c = new AutoSwitcherOverlaySettings();
        CopyFrom(c, s);
        return c;
    }

    /// <summary>
    /// Overwrites d's properties with s's values. SourcePool and SourceGroups are given new
    /// collections, so later edits to one object's list or map do not show up in the other.
    /// </summary>
    public static void CopyFrom(this AutoSwitcherOverlaySettings d, AutoSwitcherOverlaySettings s)
    {
        d.SourcePool = new List<Guid>(s.SourcePool);
        d.SourceGroups = new Dictionary<string, string>(s.SourceGroups);
        d.IntervalRawValue = s.IntervalRawValue;
        d.MaxIntervalRawValue = s.MaxIntervalRawValue;
        d.IsRandomMode = s.IsRandomMode;
        d.RandomModeType = s.RandomModeType;
        d.SelectionMode = s.SelectionMode;
        d.GroupAPercentage = s.GroupAPercentage;
        d.GroupBPercentage = s.GroupBPercentage;
        d.GroupCPercentage = s.GroupCPercentage;
        d.GroupDPercentage = s.GroupDPercentage;
        d.ZoneMixFacePercentage = s.ZoneMixFacePercentage;
        d.ZoneMixPersonPercentage = s.ZoneMixPersonPercentage;
        d.ZoneMixMotionPercentage = s.ZoneMixMotionPercentage;
        d.ZoneMixNoZonePercentage = s.ZoneMixNoZonePercentage;
        d.SpeechPauseEnabled = s.SpeechPauseEnabled;
        d.SpeechPauseThreshold = s.SpeechPauseThreshold;
        d.SpeechPauseDuration = s.SpeechPauseDuration;
        d.SpeechPauseCooldown = s.SpeechPauseCooldown;
        d.SpeechPauseDeferEnabled = s.SpeechPauseDeferEnabled;
        d.SpeechPauseDeferGap = s.SpeechPauseDeferGap;
        d.SpeechPauseDeferMaxWait = s.SpeechPauseDeferMaxWait;
        d.SpeechPauseDeferSentenceEnd = s.SpeechPauseDeferSentenceEnd;
        d.ConcertModeEnabled = s.ConcertModeEnabled;
        d.ConcertBeatsPerSwitch = s.ConcertBeatsPerSwitch;
        d.ConcertBeatSensitivity = s.ConcertBeatSensitivity;
        d.ConcertPhraseDetection = s.ConcertPhraseDetection;
        d.ConcertMinShotBeats = s.ConcertMinShotBeats;
        d.ConcertMaxShotBeats = s.ConcertMaxShotBeats;
        d.NoGoodCameraAction = s.NoGoodCameraAction;
        d.FaceAwareSwitchingEnabled = s.FaceAwareSwitchingEnabled;
        d.DirectorStyle = s.DirectorStyle;
        d.MinimumDwellSeconds = s.MinimumDwellSeconds;
        d.NoCandidateGracePeriodSeconds = s.NoCandidateGracePeriodSeconds;
        d.FallbackWarmupSeconds = s.FallbackWarmupSeconds;
        d.WideShotSourceId = s.WideShotSourceId;
    }

    /// <summary>Sum of the four group weights.</summary>
    public static int TotalGroupPercentage(this AutoSwitcherOverlaySettings s) =>
        s.GroupAPercentage + s.GroupBPercentage + s.GroupCPercentage + s.GroupDPercentage;

    /// <summary>The typed selection mode (<c>SelectionMode</c> is its stored raw value).</summary>
    public static AutoSwitcherSelectionMode SelectionModeValue(this AutoSwitcherOverlaySettings s) =>
        AutoSwitcherSelectionModeInfo.Parse(s.SelectionMode);

    /// <summary>The typed no-good-camera rule (<c>NoGoodCameraAction</c> is its stored raw value).</summary>
    public static AutoSwitcherNoGoodCameraAction NoGoodCameraActionValue(this AutoSwitcherOverlaySettings s) =>
        AutoSwitcherNoGoodCameraActionInfo.Parse(s.NoGoodCameraAction);

    /// <summary>
    /// This is an exact, case-sensitive comparison against the stored mode name, so any other
    /// spelling, or null, reads as false.
    /// </summary>
    public static bool IsTargetedGroupMix(this AutoSwitcherOverlaySettings s) =>
        s.RandomModeType == "Targeted Group Mix";

    /// <summary>
    /// Any group outside A–D falls to the default arm and gets 100 rather than one of the stored
    /// weights.
    /// </summary>
    public static int PercentageFor(this AutoSwitcherOverlaySettings s, CameraGroup g) => g switch
    {
        CameraGroup.GroupA => s.GroupAPercentage,
        CameraGroup.GroupB => s.GroupBPercentage,
        CameraGroup.GroupC => s.GroupCPercentage,
        CameraGroup.GroupD => s.GroupDPercentage,
        _ => 100,
    };

    /// <summary>The group a camera belongs to: its group set in this scene's settings, else the
    /// caller's fallback.</summary>
    public static CameraGroup ResolveGroup(this AutoSwitcherOverlaySettings s, Guid sourceId,
        Func<CameraGroup> globalGroup) =>
        s.SourceGroups.TryGetValue(CameraIdentity.Format(sourceId), out var raw)
        && SwiftEnumRaw.TryParse<CameraGroup>(raw, out var g)
            ? g
            : globalGroup();

    /// <summary>
    /// Properties cannot be passed by ref, so the values go through locals and are written back
    /// only after Rebalance has adjusted them. C is recomputed whichever group changed.
    /// </summary>
    public static void RebalancePercentages(this AutoSwitcherOverlaySettings s, PercentageGroup afterChanging)
    {
        var a = s.GroupAPercentage;
        var b = s.GroupBPercentage;
        var c = s.GroupCPercentage;
        var d = s.GroupDPercentage;
        AutoSwitcherPercentages.Rebalance(ref a, ref b, ref c, ref d, afterChanging);
        s.GroupAPercentage = a;
        s.GroupBPercentage = b;
        s.GroupCPercentage = c;
        s.GroupDPercentage = d;
    }

    /// <summary>
    /// Returns a new object: a clone of s in which each non-null override replaces the matching
    /// property. Null overrides leave the base value, and s itself is never modified.
    /// </summary>
    public static AutoSwitcherOverlaySettings Applying(this AutoSwitcherOverlaySettings s, AutoSwitcherSceneOverrides o)
    {
        var c = s.Clone();
        // The override's collections are copied as well, so the result shares neither the
        // override's list nor its map.
        if (o.SourcePool is { } pool) c.SourcePool = new List<Guid>(pool);
        if (o.SourceGroups is { } groups) c.SourceGroups = new Dictionary<string, string>(groups);
        if (o.IntervalRawValue is { } interval) c.IntervalRawValue = interval;
        if (o.MaxIntervalRawValue is { } max) c.MaxIntervalRawValue = max;
        if (o.IsRandomMode is { } rnd) c.IsRandomMode = rnd;
        if (o.RandomModeType is { } type) c.RandomModeType = type;
        if (o.SelectionMode is { } mode) c.SelectionMode = mode;
        if (o.GroupAPercentage is { } pa) c.GroupAPercentage = pa;
        if (o.GroupBPercentage is { } pb) c.GroupBPercentage = pb;
        if (o.GroupCPercentage is { } pc) c.GroupCPercentage = pc;
        if (o.GroupDPercentage is { } pd) c.GroupDPercentage = pd;
        if (o.ZoneMixFacePercentage is { } zf) c.ZoneMixFacePercentage = zf;
        if (o.ZoneMixPersonPercentage is { } zp) c.ZoneMixPersonPercentage = zp;
        if (o.ZoneMixMotionPercentage is { } zm) c.ZoneMixMotionPercentage = zm;
        if (o.ZoneMixNoZonePercentage is { } zn) c.ZoneMixNoZonePercentage = zn;
        if (o.SpeechPauseEnabled is { } spe) c.SpeechPauseEnabled = spe;
        if (o.SpeechPauseThreshold is { } spt) c.SpeechPauseThreshold = spt;
        if (o.SpeechPauseDuration is { } spd) c.SpeechPauseDuration = spd;
        if (o.SpeechPauseCooldown is { } spc) c.SpeechPauseCooldown = spc;
        if (o.ConcertModeEnabled is { } cme) c.ConcertModeEnabled = cme;
        if (o.ConcertBeatsPerSwitch is { } cbs) c.ConcertBeatsPerSwitch = cbs;
        if (o.ConcertBeatSensitivity is { } cbp) c.ConcertBeatSensitivity = cbp;
        if (o.ConcertPhraseDetection is { } cpd) c.ConcertPhraseDetection = cpd;
        if (o.NoGoodCameraAction is { } act) c.NoGoodCameraAction = act;
        return c;
    }

}

/// <summary>
/// The group-mix percentage rebalance — always four numbers (A, B, C and D), with group C
/// taking whatever remains of 100.
/// </summary>
public static class AutoSwitcherPercentages
{
    /// <summary>
    /// After one group's percentage changes, A, B and D are clamped to 0–100; the changed group
    /// wins, the groups it squeezes are cut back so the total stays within 100, and C gets the
    /// remainder.
    /// </summary>
    public static void Rebalance(ref int groupA, ref int groupB, ref int groupC, ref int groupD,
        PercentageGroup afterChanging)
    {
        // Only A, B and D are clamped. C's incoming value is never read because it is overwritten
        // at the end.
        groupA = Math.Clamp(groupA, 0, 100);
        groupB = Math.Clamp(groupB, 0, 100);
        groupD = Math.Clamp(groupD, 0, 100);

        switch (afterChanging)
        {
            // A wins and D is kept ahead of B. Example: A is set to 70 with B at 30 and D at 20,
            // leaving 30 available. D fits and stays 20, the 10 left cuts B from 30 to 10, and C
            // becomes 0.
            case PercentageGroup.GroupA:
            {
                var available = 100 - groupA;
                if (groupD > available) groupD = Math.Max(0, available);
                var remaining = available - groupD;
                if (groupB > remaining) groupB = Math.Max(0, remaining);
                break;
            }
            // B yields to A and D, which are never reduced here. With A at 60 and D at 30, B is
            // capped at 10. If A and D together exceed 100, remaining is negative and B drops to
            // 0.
            case PercentageGroup.GroupB:
            {
                var remaining = 100 - groupA - groupD;
                if (groupB > remaining) groupB = Math.Max(0, remaining);
                break;
            }
            // This mirrors the B case: D is capped at whatever A and B leave, and A and B are
            // untouched.
            case PercentageGroup.GroupD:
            {
                var remaining = 100 - groupA - groupB;
                if (groupD > remaining) groupD = Math.Max(0, remaining);
                break;
            }
        }

        // For GroupC or any other value, nothing is cut, and C takes the remainder, floored at 0.
        groupC = Math.Max(0, 100 - groupA - groupB - groupD);
    }

    /// <summary>Total-100 rebalance for the 4-way zone mix: the overflow is taken from the
    /// three unchanged buckets in proportion to their values, the last one taking the rest.</summary>
    public static void RebalanceZoneMix(ref int face, ref int person, ref int motion, ref int noZone,
        int changedIndex)
    {
        int[] values = [face, person, motion, noZone];
        var total = values.Sum();
        // Overflow is positive when the total is above 100 and negative when it is below. The same
        // subtraction therefore takes from the other buckets or adds to them.
        var overflow = total - 100;
        if (overflow != 0)
        {
            // An index outside 0–3 excludes nothing, so all four buckets share the adjustment.
            var others = Enumerable.Range(0, 4).Where(i => i != changedIndex).ToList();
            var othersSum = others.Sum(i => values[i]);
            var remaining = overflow;
            for (var n = 0; n < others.Count; n++)
            {
                var i = others[n];
                // Example: face changed to 60 with person 30, motion 20 and noZone 10 gives an
                // overflow of 20 over an others-sum of 60. Person loses 10, motion loses
                // round(6.67)=7, and noZone takes the remaining 3, ending at 60/20/13/7.
                // Math.Max(1, …) avoids division by zero when the others are all 0; then the
                // earlier shares round to 0 and the last bucket absorbs everything.
                var sub = n == others.Count - 1
                    ? remaining
                    : (int)Math.Round(overflow * (double)values[i] / Math.Max(1, othersSum), MidpointRounding.AwayFromZero);
                // Each bucket is clamped to 0–100, while remaining drops by the unclamped sub.
                // When a clamp takes effect, the final total therefore differs from 100.
                values[i] = Math.Clamp(values[i] - sub, 0, 100);
                remaining -= sub;
            }
        }
        face = values[0]; person = values[1]; motion = values[2]; noZone = values[3];
    }
}
