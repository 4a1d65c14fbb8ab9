namespace PelvaLia.Core.Compositing;

/// <summary>
/// Program is 0, the role an unset sink holds.
/// </summary>
public enum SinkRole
{
    Program,
    Recording,
    Monitor,
    /// <summary>A multiview output.</summary>
    Multiview,
}
