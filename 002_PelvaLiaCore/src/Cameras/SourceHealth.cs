namespace PelvaLia.Core.Cameras;


/// Presence model for one camera group's source: is the device actually sending
/// video right now, and how fast.
public sealed record SourceHealthSnapshot(
    SourceKind Kind,
    string Name,
    bool HasReceiverOrCapture,
    bool HasFrame,
    double Fps,
    double MinimumFps);

/// User-facing reasons why a camera group's source can't be used.
public static class FailureReasons
{
    public const string GfxExcluded = "Excluded: designated as graphic content (GFX)";
    public const string NotOnNetwork = "Not on the network right now";
    public const string NotAssigned = "Not assigned to a group (A, B, C, or D)";

    /// The sentence a group shows when its device isn't actually sending video
    /// right now. Null when the source is healthy.
    public static string? SourceFailureReason(SourceHealthSnapshot s) => s.Kind switch
    {
        SourceKind.Ndi => !s.HasReceiverOrCapture
            ? "No receiver for " + s.Name
            : (!s.HasFrame
                ? "No frame from " + s.Name
                : (s.Fps < s.MinimumFps ? FpsTooLow(s) : null)),
        SourceKind.Companion => !s.HasFrame
            ? "No frame from " + s.Name
            : (s.Fps < s.MinimumFps ? FpsTooLow(s) : null),
        SourceKind.Local or SourceKind.Screen => !s.HasReceiverOrCapture
            ? s.Name + " not capturing"
            : (!s.HasFrame ? "No frame from " + s.Name : null),
        _ => "Source not connected",
    };

    /// <summary>
    /// Both values are truncated to int, so 24.9 fps against a minimum of 25 prints "24&lt;25".
    /// </summary>
    private static string FpsTooLow(SourceHealthSnapshot s) =>
        $"{s.Name} FPS too low ({(int)s.Fps}<{(int)s.MinimumFps})";

    /// The reason a group fails the basic eligibility gate. Null when the group
    /// clears this gate.
    public static string? BasicEligibilityReason(
        bool isGfx,
        bool isLive,
        string group,
        bool requireRecordingForGroupCD,
        bool isRecording)
    {
        // Checks run in order and the first failure wins, so a GFX source that is also offline
        // reports only the GFX reason.
        if (isGfx) return GfxExcluded;
        if (!isLive) return NotOnNetwork;
        if (!CameraGroups.IsAssigned(group)) return NotAssigned;
        // The group names are matched as exact strings. The recording rule is checked only after
        // assignment, so an unassigned group reports NotAssigned instead.
        if ((group == "Camera Group C" || group == "Camera Group D")
            && requireRecordingForGroupCD && !isRecording)
        {
            return "Group " + CameraGroups.Letter(group) + " camera requires active recording";
        }
        return null;
    }
}
