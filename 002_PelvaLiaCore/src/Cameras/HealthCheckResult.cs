/*
 * Carries one health check's outcome: an optional new status plus reconnect flags.
 */
namespace PelvaLia.Core.Cameras;

public readonly record struct HealthCheckResult(
    SourceStatus? NewStatus,
    bool AttemptReconnect,
    bool ResetReconnectAttempts);
