namespace PelvaLia.Core.Ptz;

/// <summary>
/// Consumer for the Movement Directory (kind "movement"). A stored movement files under
/// its own id; an incoming id that is already taken is given the next free numeric
/// suffix on the way in.
/// </summary>
public static class MovementPresets
{
    /// <summary>
    /// Only movements with stored edits are exported; the exchange id derives from the movement id,
    /// so re-exports match.
    /// </summary>
    public static IReadOnlyList<PresetTransfer.Preset> Export(MovementStore store) =>
        store.Resolved()
            .Where(m => store.Edits.ContainsKey(m.Id))
            .Select(m => PresetTransferBridge.Pack(m, "movement",
                PresetTransferBridge.StableId("movement." + m.Id), m.Name))
            .ToList();

    public static ISet<string> InstalledNames(MovementStore store) =>
        store.Resolved().Select(m => m.Name).ToHashSet();

    /// <summary>Apply one preset, or null if its contents are not recognisable here.</summary>
    public static CameraMovement? Apply(MovementStore store, PresetTransfer.Preset preset,
        ISet<string> takenIds)
    {
        CameraMovement movement;
        try { movement = PresetTransferBridge.Unpack<CameraMovement>(preset); }
        catch (PresetTransferBridge.BridgeException) { return null; }
        movement = movement with { Name = preset.Name };
        if (takenIds.Contains(movement.Id))
        {
            string id = movement.Id;
            // Suffixes start at 2 and build on the original id: with pan and pan-2 taken, the
            // result is pan-3.
            int n = 2;
            while (takenIds.Contains(id)) id = $"{movement.Id}-{n++}";
            movement = movement with { Id = id };
        }
        store.Set(movement);
        // Updated so later presets in the same import avoid this id.
        takenIds.Add(movement.Id);
        return movement;
    }

    public static ISet<string> InstalledIds(MovementStore store) =>
        store.Resolved().Select(m => m.Id).ToHashSet();
}
