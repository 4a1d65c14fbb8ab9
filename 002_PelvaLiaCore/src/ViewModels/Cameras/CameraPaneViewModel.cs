/*
 * Immutable row records for the camera pane: feed rows derive a group color and badge from their
 * group, and missing-camera rows carry a stale-source kind.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.ViewModels.Cameras;

public sealed record FeedRowViewModel(
    Guid Id, string Title, string Subtitle, CameraGroup Group, int Number, bool IsCapturing)
{
    public string GroupColorHex => CameraPresentation.GroupColorHex(Group);
    /// <summary>
    /// The group letter followed by Number; empty when the group is unassigned.
    /// </summary>
    public string GroupBadge => Group.IsAssigned() ? Group.Letter() + Number : "";
    public bool HasGroupBadge => Group.IsAssigned();
}

public sealed record MissingCameraRowViewModel(
    Guid Id, string Title, string Subtitle, string Detail, StaleSourceKind Kind);
