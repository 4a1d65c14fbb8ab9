/*
 * Chooses when, if ever, high-resolution capture is kept beyond live.
 */
namespace PelvaLia.Core.Companion.Policy;

public enum CompanionCaptureStoragePolicy
{
    LiveOnly,
    LiveAndHighResLater,
    HighResOnDemand,
    NeverStoreHighRes,
}
