/*
 * Reads and writes one capture policy per companion, keyed by stable source id.
 */
namespace PelvaLia.Core.Control;

using PelvaLia.Core.Companion.Policy;

public interface ICompanionPolicyStore
{
    CompanionCapturePolicy Get(Guid stableSourceId);
    void Set(Guid stableSourceId, CompanionCapturePolicy policy);
}
