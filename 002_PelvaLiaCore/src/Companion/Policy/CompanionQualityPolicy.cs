/*
 * Picks a companion trade-off among latency, balance, quality and battery.
 */
namespace PelvaLia.Core.Companion.Policy;

public enum CompanionQualityPolicy
{
    LowLatency,
    Balanced,
    HighQuality,
    BatterySaver,
}
