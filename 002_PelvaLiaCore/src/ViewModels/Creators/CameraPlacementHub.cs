using PelvaLia.Core.Creators;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>
/// Main window hands off to the Cameras window exactly as the Mac opens
/// `CameraPlacementController` from `QuickOpen`.
/// </summary>
public static class CameraPlacementHub
{
    /// <summary>
    /// This stays null until the window side assigns it, so callers must check for null before
    /// invoking it.
    /// </summary>
    public static Action? OpenWindow { get; set; }
}

/// <summary>One row of the camera floor plan (Mac <c>CameraPlacementRow</c>).</summary>
public sealed record PlacedCamera(string SourceName, string Label, CameraPlacement Placement, bool IsConnected);
