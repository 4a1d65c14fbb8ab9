/*
 * Whether a connecting companion is verified and known or needs approval.
 */
namespace PelvaLia.Core.Companion.Security;

public enum CompanionAdmission
{
    VerifiedKnownDevice,
    ApprovalRequired,
}
