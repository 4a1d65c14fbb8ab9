namespace PelvaLia.Core.Ptz;

/// <summary>
/// An idle studio: nothing recording, nothing live on air.
///
/// Reads of studio state must never false-positive, so this view reports every
/// state as off and no audio level.
/// </summary>
public sealed class QuietStudio : IPtzStudioStatus
{
    public bool IsRecording => false;
    public bool IsBroadcasting => false;
    public bool IsNdiOutputEnabled => false;
    public bool IsVirtualCameraEnabled => false;
    public bool IsAutoSceneActive(Guid sourceId) => false;
    public bool IsInProgramOutput(Guid sourceId) => false;
    /// <summary>
    /// Null rather than zero: no level is reported for any source.
    /// </summary>
    public float? SourceAudioLevel(Guid sourceId) => null;
}
