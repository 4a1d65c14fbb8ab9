/*
 * Immutable camera record whose display name is derived on each read rather than stored.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.State;

public sealed record CameraEntry(
    Guid Id, string Name, CameraGroup Group, int Number,
    string CustomName, bool IsGraphicContent, DateTime? LastSeen)
{
    /// <summary>
    /// Recomputed on every access, so copies made with `with` get a matching name.
    /// </summary>
    public string DisplayName => CameraNumbering.DisplayName(CustomName, Group.Raw(), Number);
}
