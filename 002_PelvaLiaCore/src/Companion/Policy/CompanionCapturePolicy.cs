using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Companion.Policy;

/// <summary>
/// What a whole camera does, end to end.
///
/// Four decisions, all independent: <see cref="Storage"/> says where the take lives,
/// <see cref="Audio"/> says what happens to the microphone, <see cref="Stabilization"/>
/// says how much of the picture is given up to keep it level, and
/// <see cref="Quality"/> says how much bandwidth we spend.
///
/// Defaults: live only, nothing kept on the phone, no audio sent, handheld
/// stabilisation on, balanced quality.
/// </summary>
public readonly record struct CompanionCapturePolicy(
    CompanionCaptureStoragePolicy Storage,
    CompanionAudioPolicy Audio,
    CompanionStabilizationPolicy Stabilization,
    CompanionQualityPolicy Quality)
{
    /// <summary>
    /// FromPayload falls back to these values one dimension at a time, so changing one here also
    /// changes how any payload that omits that field is read.
    /// </summary>
    public static readonly CompanionCapturePolicy Default = new(
        CompanionCaptureStoragePolicy.LiveOnly,
        CompanionAudioPolicy.DoNotSend,
        CompanionStabilizationPolicy.HandheldStabilized,
        CompanionQualityPolicy.Balanced);

    /// <summary>
    /// Reads a policy from payload fields. Anything missing or unrecognised keeps that
    /// dimension at its default, so a payload without any policy fields parses to
    /// <see cref="Default"/>.
    /// </summary>
    public static CompanionCapturePolicy FromPayload(IReadOnlyDictionary<string, string> payload)
    {
        var d = Default;
        return new CompanionCapturePolicy(
            CompanionPolicyNames.ParseStorage(Get(payload, "storage")) ?? d.Storage,
            CompanionPolicyNames.ParseAudio(Get(payload, "audio")) ?? d.Audio,
            CompanionPolicyNames.ParseStabilization(Get(payload, "stabilization")) ?? d.Stabilization,
            CompanionPolicyNames.ParseQuality(Get(payload, "quality")) ?? d.Quality);
    }

    /// <summary>
    /// All four keys are always written with their wire names, so FromPayload of this result gives
    /// back the same policy.
    /// </summary>
    public Dictionary<string, string> ToPayload() => new()
    {
        ["storage"] = CompanionPolicyNames.Wire(Storage),
        ["audio"] = CompanionPolicyNames.Wire(Audio),
        ["stabilization"] = CompanionPolicyNames.Wire(Stabilization),
        ["quality"] = CompanionPolicyNames.Wire(Quality),
    };

    /// <summary>
    /// The same fields inside a set-policy message, which carries one extra flag,
    /// <c>alwaysAvailable</c>.
    /// </summary>
    public Dictionary<string, string> ToMessagePayload(bool alwaysAvailable)
    {
        var m = ToPayload();
        // Written as lowercase "true" and "false". bool.ToString() would give "True" and "False".
        m["alwaysAvailable"] = alwaysAvailable ? "true" : "false";
        return m;
    }

    /// <summary>
    /// A missing key becomes null. Every Parse method treats null as unrecognised, so that
    /// dimension keeps its default.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> p, string k) =>
        p.TryGetValue(k, out var v) ? v : null;
}

/// <summary>
/// Whether the camera has confirmed the policy the Studio asked for.
///
/// Three states and they are deliberately different: not yet confirmed, confirmed
/// exactly, and confirmed with differences that the operator needs to see.
/// </summary>
public abstract record CompanionCapturePolicyState
{
    /// <summary>
    /// The constructor is private, so only the three nested records can derive and these are the
    /// only states.
    /// </summary>
    private CompanionCapturePolicyState() { }

    /// <summary>Sent, not yet confirmed. An unanswered command never reads as applied.</summary>
    public sealed record Pending : CompanionCapturePolicyState;

    /// <summary>The camera reported exactly what was asked for.</summary>
    public sealed record Applied : CompanionCapturePolicyState;

    /// <summary>The camera reported something other than what was asked for, or sent a
    /// note with its report. <paramref name="Note"/> names the dimensions that
    /// differ; it is what goes in front of the operator.</summary>
    public sealed record PartiallyApplied(string Note) : CompanionCapturePolicyState;

    /// <summary>
    /// Applied and PartiallyApplied both count as settled.
    /// </summary>
    public bool IsSettled => this is not Pending;

    /// <summary>The dimensions on which <paramref name="reported"/> differs from
    /// <paramref name="requested"/>, named for a person.</summary>
    public static string Differences(CompanionCapturePolicy requested, CompanionCapturePolicy reported)
    {
        // Notes come out in a fixed order: storage, audio, stabilization, quality. Equal policies
        // give an empty string.
        var notes = new List<string>();
        if (requested.Storage != reported.Storage)
            notes.Add($"Capture is {CompanionPolicyNames.DisplayName(reported.Storage)}.");
        if (requested.Audio != reported.Audio)
            notes.Add($"Audio is {CompanionPolicyNames.DisplayName(reported.Audio)}.");
        if (requested.Stabilization != reported.Stabilization)
            notes.Add($"Stabilization is {CompanionPolicyNames.DisplayName(reported.Stabilization)}.");
        if (requested.Quality != reported.Quality)
            notes.Add($"Quality is {CompanionPolicyNames.DisplayName(reported.Quality)}.");
        return string.Join(" ", notes);
    }

    /// <summary>Given what was sent, what came back and the camera's note, classify.</summary>
    public static CompanionCapturePolicyState Evaluate(
        CompanionCapturePolicy requested, CompanionCapturePolicy reported, string? note)
    {
        // A null or whitespace-only note counts as no note, so it cannot turn Applied into
        // PartiallyApplied on its own.
        var n = (note ?? "").Trim();
        if (reported == requested && n.Length == 0)
            return new Applied();
        // The camera's note comes first, then the differences, and empty parts are dropped so no
        // stray spaces appear. Example: Balanced asked, Low Latency reported, note " " gives
        // "Quality is Low Latency."
        var notes = new[] { n, Differences(requested, reported) }
            .Where(s => s.Length > 0);
        return new PartiallyApplied(string.Join(" ", notes) is { Length: > 0 } s
            ? s : "The camera reported a different policy.");
    }
}
