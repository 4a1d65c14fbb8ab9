namespace PelvaLia.Core.Sports;

/// <summary>One sub-path's camera pick in the per-watcher dialog's
/// strip — the camera's id and its display name, the two things
/// the dialog draws and the watcher's subscription needs.</summary>
public sealed record ReplayCameraChoice(Guid Id, string Name);
