namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>Makes one live preview surface per camera; null when the media engine has no device to draw with.</summary>
public interface IPreviewSurfaceFactory
{
    IPreviewSurface? Create(Guid cameraId);
}

/// <summary>A camera's live picture drawn into a view's panel (the panel is the UI toolkit's own object).</summary>
public interface IPreviewSurface : IDisposable
{
    bool HasFrame { get; }

    (int Width, int Height) PixelSize { get; }

    void Attach(object panel, int width, int height);

    void Detach(object panel);
}
