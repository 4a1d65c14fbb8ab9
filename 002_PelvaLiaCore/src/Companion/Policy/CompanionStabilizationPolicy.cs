/*
 * Stabilisation choices: tripod locked, handheld, walking high motion, or disabled.
 */
namespace PelvaLia.Core.Companion.Policy;

public enum CompanionStabilizationPolicy
{
    TripodLocked,
    HandheldStabilized,
    WalkingHighMotion,
    Disabled,
}
