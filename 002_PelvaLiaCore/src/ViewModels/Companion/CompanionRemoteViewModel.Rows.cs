using PelvaLia.Core.Companion.Link;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// One currently-connected Panda, as the Remote's roster draws it: an identity row (the
/// chosen name above its model), an orientation, a ready state, a status line, an
/// encryption pill and a clock row with its confidence.
/// </summary>
/// <param name="DeviceId">The Panda.</param>
/// <param name="AssignedName">The name shown for it; empty if it has none.</param>
/// <param name="CustomName">The custom name, when one is set.</param>
/// <param name="ModelLine">The Panda's model label, for the secondary dim line; empty if there is none to show.</param>
/// <param name="Orientation">Portrait/Landscape, when reported.</param>
/// <param name="IsReady">Whether the Panda has signalled ready.</param>
/// <param name="ReadyTooltip">Why not ready, for a not-ready Panda; empty when ready.</param>
/// <param name="IsShooting">Whether the Panda is mid-capture.</param>
/// <param name="GroupLetter">The group letter; empty when ungrouped.</param>
/// <param name="GroupMenuText">The group menu item text, e.g. "Group A" / "No group".</param>
/// <param name="StatusText">The link status text.</param>
/// <param name="IsEncrypted">Whether the link is end-to-end encrypted.</param>
/// <param name="EncryptionText">The encryption pill's own text.</param>
/// <param name="ClockSummary">The clock reading shown in the clock row.</param>
/// <param name="ClockTooltip">Why the clock reading is what it is.</param>
/// <param name="ClockConfidence">How much to trust the clock reading.</param>
/// <param name="CanDisconnect">Whether the inline Disconnect action applies.</param>
public sealed record ConnectedRow(
    System.Guid DeviceId,
    string AssignedName,
    string CustomName,
    string ModelLine,
    string Orientation,
    bool IsReady,
    string ReadyTooltip,
    bool IsShooting,
    string GroupLetter,
    string GroupMenuText,
    string StatusText,
    bool IsEncrypted,
    string EncryptionText,
    string ClockSummary,
    string ClockTooltip,
    ClockConfidence ClockConfidence,
    bool CanDisconnect);

/// <summary>
/// One blocked Panda: its id, name, the reason it is blocked and whether it was rejected.
/// </summary>
public sealed record BlockedRow(System.Guid DeviceId, string Name, string ReasonText, bool IsRejected);

/// <summary>
/// One detected device in the preview: just its identity and a dim detail string.
/// </summary>
/// <param name="Name">The display name.</param>
/// <param name="Detail">The dim sub-line, e.g. the detected transport.</param>
public sealed record PreviewDeviceRow(string Name, string Detail);

/// <summary>
/// A live clock readout.
/// </summary>
/// <param name="Measured">False when the reading was not measured.</param>
public sealed record ClockReadout(string Name, string Text, bool Measured);
