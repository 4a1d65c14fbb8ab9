/*
 * Keeps one private table per policy enum that pairs each value with its wire name, display name
 * and help text, and answers every name lookup from those tables so each string lives in exactly
 * one place. Wire names go out through CompanionCapturePolicy.ToPayload, and the Parse methods
 * turn them back by scanning the same table. Parsing returns null instead of throwing, and
 * FromPayload turns that null into the default for that dimension. DisplayName supplies the words
 * in the operator-facing difference notes. The closing predicates group storage and audio values
 * by what they imply for recording and the live mix.
 */
using System.Collections.Generic;

namespace PelvaLia.Core.Companion.Policy;

/// <summary>
/// Wire names and display names for <see cref="CompanionCapturePolicy"/> and its
/// dimensions. Wire names are camelCase and stable; display names are for an operator
/// who has a two-second glance to make.
///
/// When parsing, an absent field and an unrecognised value mean the same thing — "keep
/// the default".
/// </summary>
public static class CompanionPolicyNames
{
    /// <summary>
    /// The wire strings are matched exactly when parsing, so renaming one changes what is sent and
    /// makes payloads carrying the old name fall back to the LiveOnly default.
    /// </summary>
    private static readonly Dictionary<CompanionCaptureStoragePolicy, (string wire, string display, string help)> Storage = new()
    {
        [CompanionCaptureStoragePolicy.LiveOnly] = (
            "liveOnly", "Live Only",
            "The camera sends its live feed and keeps nothing. The Studio's recording is the only copy."),
        [CompanionCaptureStoragePolicy.LiveAndHighResLater] = (
            "liveAndHighResLater", "Live + High-Res Later",
            "The camera records a full-resolution file while it sends the live feed, and the Studio " +
            "collects it afterwards. The Studio stops making its own ISO file for this camera — the " +
            "phone's is better."),
        [CompanionCaptureStoragePolicy.HighResOnDemand] = (
            "highResOnDemand", "High-Res On Demand",
            "The camera keeps a full-resolution file but sends nothing until you ask for it. The " +
            "Studio still records its own ISO copy as a safety net."),
        [CompanionCaptureStoragePolicy.NeverStoreHighRes] = (
            "neverStoreHighRes", "Never Store High-Res",
            "The camera never writes a file. Use this on a borrowed phone or one that is nearly full."),
    };

    /// <summary>
    /// An audio wire name not found here parses to null, and FromPayload then keeps DoNotSend.
    /// </summary>
    private static readonly Dictionary<CompanionAudioPolicy, (string wire, string display, string help)> Audio = new()
    {
        [CompanionAudioPolicy.DoNotSend] = (
            "doNotSend", "No Audio",
            "The camera's microphone stays off the wire. Picture only."),
        [CompanionAudioPolicy.SendToStudioMix] = (
            "sendToStudioMix", "Send to Studio Mix",
            "The camera's microphone joins the Studio mix live."),
        [CompanionAudioPolicy.RecordLocalForLater] = (
            "recordLocalForLater", "Record Local for Later",
            "The camera keeps its own audio for the download-later file and sends none of it live."),
        [CompanionAudioPolicy.SendAndRecord] = (
            "sendAndRecord", "Send + Record",
            "The camera feeds the live mix and keeps its own audio track as well."),
    };

    /// <summary>
    /// An unrecognised stabilization name leaves the policy at HandheldStabilized, the default set
    /// in CompanionCapturePolicy.
    /// </summary>
    private static readonly Dictionary<CompanionStabilizationPolicy, (string wire, string display, string help)> Stabilization = new()
    {
        [CompanionStabilizationPolicy.TripodLocked] = (
            "tripodLocked", "Tripod / Locked",
            "Mounted and still. Stabilization off, so a locked-off shot never drifts or breathes."),
        [CompanionStabilizationPolicy.HandheldStabilized] = (
            "handheldStabilized", "Handheld Stabilized",
            "Somebody is holding it. Ordinary stabilization, smallest crop."),
        [CompanionStabilizationPolicy.WalkingHighMotion] = (
            "walkingHighMotion", "Walking / High Motion",
            "Walking with the camera. Strongest stabilization, wider crop, a little more delay."),
        [CompanionStabilizationPolicy.Disabled] = (
            "disabled", "Disabled",
            "Stabilization off whatever the camera is doing."),
    };

    /// <summary>
    /// An unrecognised quality name leaves the policy at Balanced.
    /// </summary>
    private static readonly Dictionary<CompanionQualityPolicy, (string wire, string display, string help)> Quality = new()
    {
        [CompanionQualityPolicy.LowLatency] = ("lowLatency", "Low Latency",
            "Smallest delay to air. Lower bitrate, shorter keyframe interval."),
        [CompanionQualityPolicy.Balanced] = ("balanced", "Balanced",
            "The default trade between delay, picture and battery."),
        [CompanionQualityPolicy.HighQuality] = ("highQuality", "High Quality",
            "Best picture on the wire. More delay and more battery."),
        [CompanionQualityPolicy.BatterySaver] = ("batterySaver", "Battery Saver",
            "Lowest power draw, for a long service on a phone that has to last."),
    };

    /// <summary>
    /// These use the dictionary indexer, so a value with no row in the table, such as an integer
    /// cast to the enum, throws KeyNotFoundException instead of producing an empty name. A new enum
    /// member needs a row before it can be sent or shown.
    /// </summary>
    public static string Wire(CompanionCaptureStoragePolicy v) => Storage[v].wire;
    public static string DisplayName(CompanionCaptureStoragePolicy v) => Storage[v].display;
    public static string Explanation(CompanionCaptureStoragePolicy v) => Storage[v].help;

    /// <summary>
    /// Audio lookups follow the same indexer rule as the storage ones above.
    /// </summary>
    public static string Wire(CompanionAudioPolicy v) => Audio[v].wire;
    public static string DisplayName(CompanionAudioPolicy v) => Audio[v].display;
    public static string Explanation(CompanionAudioPolicy v) => Audio[v].help;

    /// <summary>
    /// Stabilization lookups follow the same indexer rule.
    /// </summary>
    public static string Wire(CompanionStabilizationPolicy v) => Stabilization[v].wire;
    public static string DisplayName(CompanionStabilizationPolicy v) => Stabilization[v].display;
    public static string Explanation(CompanionStabilizationPolicy v) => Stabilization[v].help;

    /// <summary>
    /// Quality lookups follow the same indexer rule.
    /// </summary>
    public static string Wire(CompanionQualityPolicy v) => Quality[v].wire;
    public static string DisplayName(CompanionQualityPolicy v) => Quality[v].display;
    public static string Explanation(CompanionQualityPolicy v) => Quality[v].help;

    /// <summary>
    /// Null or unknown input gives null rather than an exception. For example, "highQuality" parses
    /// to HighQuality, but "HighQuality" or " highQuality" gives null because the comparison is
    /// exact and ordinal, with no trimming.
    /// </summary>
    public static CompanionCaptureStoragePolicy? ParseStorage(string? s) => Find(Storage, s);
    public static CompanionAudioPolicy? ParseAudio(string? s) => Find(Audio, s);
    public static CompanionStabilizationPolicy? ParseStabilization(string? s) => Find(Stabilization, s);
    public static CompanionQualityPolicy? ParseQuality(string? s) => Find(Quality, s);

    /// <summary>
    /// The struct and Enum constraint lets T? be a nullable value type, so "not found" can be
    /// returned as null.
    /// </summary>
    private static T? Find<T>(Dictionary<T, (string wire, string display, string help)> map, string? wire)
        where T : struct, System.Enum
    {
        // A linear scan of the table, which deconstructs each key-value pair and ignores the
        // display and help strings. The first matching wire name wins, so wire names must stay
        // unique within a table.
        foreach (var (value, (w, _, _)) in map)
            if (w == wire) return value;
        // A null input also ends here, because no wire entry in the tables is null and so nothing
        // matches it.
        return null;
    }

    /// <summary>Only this storage policy means that the Studio keeps no ISO of its own
    /// for the camera.</summary>
    public static bool ReplacesStudioIsoRecording(CompanionCaptureStoragePolicy v) =>
        v == CompanionCaptureStoragePolicy.LiveAndHighResLater;

    /// <summary>Whether the camera writes a file it can hand back.</summary>
    public static bool RecordsLocally(CompanionCaptureStoragePolicy v) =>
        v is CompanionCaptureStoragePolicy.LiveAndHighResLater or CompanionCaptureStoragePolicy.HighResOnDemand;

    /// <summary>Whether the camera's microphone is fed into the Studio's live mix.</summary>
    public static bool SendsToStudioMix(CompanionAudioPolicy v) =>
        v is CompanionAudioPolicy.SendToStudioMix or CompanionAudioPolicy.SendAndRecord;

    /// <summary>Whether the camera keeps its own copy of the audio.</summary>
    public static bool RecordsLocalAudio(CompanionAudioPolicy v) =>
        v is CompanionAudioPolicy.RecordLocalForLater or CompanionAudioPolicy.SendAndRecord;
}
