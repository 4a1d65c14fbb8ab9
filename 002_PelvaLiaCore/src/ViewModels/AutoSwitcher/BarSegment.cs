using PelvaLia.Core.Models;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>
/// One contiguous region of the preview bar — a time span assigned to one
/// camera (or a gap, where <see cref="Group"/> is null), with its position and
/// width as given by the caller.
/// </summary>
public readonly record struct BarSegment(
    CameraGroup? Group,
    int Value,
    double X,
    double Width,
    string Label);
