/*
 * Holds one get-ready step as a value-equal record; AlertText defaults to null when omitted.
 */
namespace PelvaLia.Core.ViewModels.GetReady;

public sealed record GetReadyStep(
    GetReadyStepId Id,
    GetReadyStepStatus Status,
    string Subtitle,
    bool IsRequired,
    string? AlertText = null);
