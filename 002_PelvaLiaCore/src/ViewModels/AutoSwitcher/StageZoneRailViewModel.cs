/*
 * Turns camera zone cards supplied by a caller into rail text (title, caption, tooltip) and hands
 * recall clicks back through a second delegate, camera id first, then zone id.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

public sealed record StageZoneCard(
    Guid CameraId,
    Guid ZoneId,
    string? ZoneName,
    string CameraReference,
    string DeviceName,
    bool IsActive);

public sealed class StageZoneRailViewModel
{
    private readonly Func<IReadOnlyList<StageZoneCard>> _zones;
    private readonly Action<Guid, Guid> _recall;

    public StageZoneRailViewModel(
        Func<IReadOnlyList<StageZoneCard>> zones,
        Action<Guid, Guid> recall)
    {
        _zones = zones;
        _recall = recall;
    }

    /// <summary>
    /// The supplied function runs on every read, so the list is never cached here.
    /// </summary>
    public IReadOnlyList<StageZoneCard> Cards => _zones();
    public string EmptyText => L10n.Get("No PTZ cameras or zones");

    /// <summary>
    /// An empty or null zone name falls back to the localized "Zone on %@" text filled with the
    /// camera reference.
    /// </summary>
    public string Title(StageZoneCard card) =>
        !string.IsNullOrEmpty(card.ZoneName)
            ? card.ZoneName!
            : L10n.Get("Zone on %@", card.CameraReference);

    public string Caption(StageZoneCard card) =>
        L10n.Get("ZONE - %@ %@", card.CameraReference, card.DeviceName);

    /// <summary>
    /// Active cards get wording that says recalling repeats the current zone.
    /// </summary>
    public string Tooltip(StageZoneCard card) => card.IsActive
        ? L10n.Get("%@ — the camera is on this zone now. Click to recall it again.", Title(card))
        : L10n.Get("Recall %@ on %@", Title(card), card.CameraReference);

    public void Recall(StageZoneCard card) => _recall(card.CameraId, card.ZoneId);
}
