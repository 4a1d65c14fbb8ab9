namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Shared zone resolution used by manual recall and the per-frame tracker.
/// </summary>
public static class StageZoneResolution
{
    /// <summary>
    /// Resolves the effective zone geometry for a camera state.
    /// Priority order: (1) the active zone when the camera is at its tracked position, (2) the first preset-less zone on a fixed camera, (3) the first zone on a fixed camera when <paramref name="lenientFallback"/> is set; otherwise null.
    /// </summary>
    public static StageZone? Resolve(
        IReadOnlyList<PtzPositionedStageZone> zones,
        bool isPtz,
        bool cameraAtTrackedPosition,
        Guid? activeZoneId,
        bool lenientFallback)
    {
        if (zones.Count == 0) return null;

        // An active id that is no longer in the list falls through to the later rules.
        if (cameraAtTrackedPosition && activeZoneId is { } activeId &&
            zones.FirstOrDefault(z => z.Id == activeId) is { } stable)
            return stable.Zone;

        // PTZ cameras never reach rules 2 or 3.
        if (!isPtz && zones.FirstOrDefault(static z => z.PresetSlot is null) is { } stationary)
            return stationary.Zone;

        // zones[0] may have a preset slot; here it is used anyway.
        return lenientFallback && !isPtz ? zones[0].Zone : null;
    }

    /// <summary>
    /// Ascending 200..254 first free zone slot; null when the whole pool is taken.
    /// </summary>
    public static int? FirstFreeZoneSlot(IEnumerable<int> usedSlots)
    {
        // Duplicates collapse and slots outside 200..254 are ignored; used {200, 201, 203} gives
        // 202.
        var used = usedSlots.ToHashSet();
        for (var slot = 200; slot <= 254; slot++)
            if (!used.Contains(slot)) return slot;
        return null;
    }
}
