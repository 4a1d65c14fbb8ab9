/*
 * Each value is a const string, so it is compiled into any assembly that references it, and
 * changing a value means rebuilding those assemblies.
 */
namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// Message-type literals shared by Master Mode outbound messages.
/// </summary>
public static class CompanionTypes
{
    /// <summary>
    /// Every value is the prefix companion followed by the member name in camel case; for example,
    /// ModeOffer becomes companionModeOffer.
    /// </summary>
    public const string ModeOffer = "companionModeOffer";
    public const string ModeState = "companionModeState";
    public const string DirectorState = "companionDirectorState";
    public const string PrompterState = "companionPrompterState";
    /// <summary>
    /// Master Mode and multi-view each have a granted, revoked and rejected type.
    /// </summary>
    public const string MasterModeGranted = "companionMasterModeGranted";
    public const string MasterModeRevoked = "companionMasterModeRevoked";
    public const string MasterModeRejected = "companionMasterModeRejected";
    public const string MasterModeCommandFailed = "companionMasterModeCommandFailed";
    public const string MasterModeStatusResponse = "companionMasterModeStatusResponse";
    public const string MasterModePreviews = "companionMasterModePreviews";
    public const string MasterModeStudioState = "companionMasterModeStudioState";
    public const string CommandDeck = "companionCommandDeck";
    public const string WatchKeyIssued = "companionWatchKeyIssued";
    public const string MultiViewGranted = "companionMultiViewGranted";
    public const string MultiViewRevoked = "companionMultiViewRevoked";
    public const string MultiViewRejected = "companionMultiViewRejected";
    /// <summary>
    /// The three walkie types cover start, stop and audio sent from the studio.
    /// </summary>
    public const string WalkieStartFromStudio = "companionWalkieStartFromStudio";
    public const string WalkieStopFromStudio = "companionWalkieStopFromStudio";
    public const string WalkieAudioFromStudio = "companionWalkieAudioFromStudio";
}
