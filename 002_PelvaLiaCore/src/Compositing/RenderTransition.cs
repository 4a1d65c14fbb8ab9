/*
 * Transition state for a frame: its type (crossfade by default), progress, dip color and source
 * snapshot id.
 */
namespace PelvaLia.Core.Compositing;

public sealed record RenderTransition
{
    public ProgramTransitionType Type { get; init; } = ProgramTransitionType.Crossfade;
    public double Progress { get; init; }
    public string? DipColorHex { get; init; }
    public long FromSnapshotId { get; init; }
}
