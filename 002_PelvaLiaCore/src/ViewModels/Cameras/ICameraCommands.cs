using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>The actions the Cameras screen sends to the studio.</summary>
public interface ICameraCommands
{
    /// <summary>Forces the camera onto Program, or clears the override when it already holds it.</summary>
    void ToggleOverride(Guid id);

    /// <summary>Takes the camera out of the pool; without auto-reconnect it stays out.</summary>
    void RemoveCamera(Guid id, bool autoReconnect);

    /// <summary>Sets how hard camera previews are throttled to save power.</summary>
    void SetPreviewThrottle(PreviewPowerMode mode);

    /// <summary>Puts a removed camera back into the auto switcher's pool.</summary>
    void AddToAutoSwitcherPool(Guid id);
}
