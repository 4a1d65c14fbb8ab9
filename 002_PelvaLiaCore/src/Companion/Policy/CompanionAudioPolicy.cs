/*
 * Chooses whether companion audio is sent, recorded locally, both, or neither.
 */
namespace PelvaLia.Core.Companion.Policy;

public enum CompanionAudioPolicy
{
    DoNotSend,
    SendToStudioMix,
    RecordLocalForLater,
    SendAndRecord,
}
