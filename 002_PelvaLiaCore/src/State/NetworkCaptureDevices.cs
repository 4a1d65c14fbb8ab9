using PelvaLia.Core.Cameras.Network;

namespace PelvaLia.Core.State;

/// <summary>A saved network camera together with its password.</summary>
public sealed record NetworkCameraEntry(SavedNetworkCamera Camera, string Password);

/// <summary>The outcome of toggling an overlay: its visibility afterwards, and whether the change awaits confirmation.</summary>
public readonly record struct OverlayToggleResult(bool? IsVisible, bool AwaitingConfirmation);

/// <summary>The outcome of one hide-all request: the layers that were hidden, and those awaiting confirmation.</summary>
public sealed record HideAllResult(IReadOnlyList<string> Hidden, IReadOnlyList<string> AwaitingConfirmation);
