namespace PelvaLia.Core.Sports;

/// <summary>
/// One REPLAY-phase state of the replay-camera badge: nothing, the
/// literal word, a picture (read from disk at compose time), or
/// the camera's name as the tally shows it (worldwide.md v2 #7).
/// Position, sizes and tint are the operator's settings, copied in.
/// </summary>
public sealed record ReplayIndicatorSnapshot(
    ReplayIndicatorMode Mode,
    string Text,
    string ImagePath,
    ScorebugCorner Corner,
    double WidthFraction,
    string ColorHex);
