namespace PelvaLia.Core.Sports;

/// <summary>
/// One buffered camera a replay can show — the id the buffer
/// engine keys it by, the lowercase source name CommandBus
/// resolves, and the number shown on the replay's on-screen
/// badge.
/// </summary>
public sealed record ReplayCamera(
    Guid SourceId,
    string Name,
    int CameraNumber = int.MaxValue);
