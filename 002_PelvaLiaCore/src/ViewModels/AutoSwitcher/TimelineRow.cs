/*
 * Immutable row of display strings, with a camera id that may be null.
 */
namespace PelvaLia.Core.ViewModels.AutoSwitcher;

public sealed record TimelineRow(
    string Label, string Timing, string CameraName, string Reason,
    Guid? CameraId);
