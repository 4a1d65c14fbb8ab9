namespace PelvaLia.Core.Companion.Policy;

/// <summary>
/// Derives which companion activity loops are allowed to run, from two facts:
/// how many cameras are connected, and whether the operator currently wants a
/// program preview at all. No cameras means no polling anywhere; no preview
/// leaves only the live surfaces the operator is actually using. This is the
/// single place that decides the cost of being connected.
/// </summary>
public readonly record struct CompanionActivityPlan(
    bool StageDirection,
    bool Prompter,
    bool VideoStallWatchdog,
    bool ProgramPreview)
{
    public static CompanionActivityPlan For(int connectedCameraCount, bool programPreviewEnabled)
    {
        // A count of zero or less disables every loop. The preview also needs the operator's
        // switch to be on.
        var connected = connectedCameraCount > 0;
        return new CompanionActivityPlan(
            StageDirection: connected,
            Prompter: connected,
            VideoStallWatchdog: connected,
            ProgramPreview: connected && programPreviewEnabled);
    }
}
