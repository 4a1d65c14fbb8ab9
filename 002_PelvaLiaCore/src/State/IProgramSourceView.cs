namespace PelvaLia.Core.State;

/// <summary>Live per-camera geometry that only the platform adapter knows how to read from a camera backend.</summary>
public interface IProgramSourceView
{
    /// <summary>Measured frame size for the camera, false when it is not known.</summary>
    bool TryGetFrameSize(Guid sourceId, out double width, out double height);

    /// <summary>Whether the camera is in landscape orientation, null when unknown.</summary>
    bool? IsLandscape(Guid sourceId) => null;
}
