namespace PelvaLia.Core.Settings;

/// <summary>
/// How quickly auto-framing follows its subject. Lazy ignores small moves and drifts slowly;
/// Responsive follows every step (see <c>AutoFrameResponsivenessInfo</c>).
/// </summary>
public enum AutoFrameResponsiveness
{
    Lazy,
    Normal,
    Responsive,
}
