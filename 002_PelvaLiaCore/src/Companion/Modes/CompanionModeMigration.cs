namespace PelvaLia.Core.Companion.Modes;

/// <summary>
/// The one-time move from the old device grants to the per-mode grant model.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>Every device that was trusted before gets the Camera mode.</item>
///   <item>Every Sports Replay role a device held becomes the matching mode
///     grant, so the feature keeps reaching the devices that were already
///     members of it.</item>
/// </list>
/// </remarks>
public static class CompanionModeMigration
{
    /// <summary>
    /// Apply the migration to a grant table, once.
    /// </summary>
    /// <param name="alreadyMigrated">
    /// The caller's durable flag. Recorded next to the grants rather than
    /// inferred from them, because an empty table must not read as "never ran".
    /// </param>
    /// <param name="grants">Mutated in place. Device key to mode ids.</param>
    /// <param name="legacyTrustedDeviceIds">
    /// The devices trusted before this change. Each one gets Camera.
    /// </param>
    /// <param name="sportsRoleGrants">
    /// Device key to the Sports Replay roles it held. Each known role is turned
    /// into the equivalent mode grant.
    /// </param>
    /// <returns>
    /// Whether the migration ran — so a caller can write the flag only then.
    /// </returns>
    public static bool Run(
        bool alreadyMigrated,
        IDictionary<string, List<string>> grants,
        IEnumerable<Guid> legacyTrustedDeviceIds,
        IEnumerable<KeyValuePair<string, IEnumerable<string>>> sportsRoleGrants)
    {
        // Returns without touching grants, so the caller leaves its flag as it is.
        if (alreadyMigrated) return false;

        void Add(CompanionMode mode, string key)
        {
            // A device with no entry gets a new list. An existing list is extended, never
            // replaced.
            if (!grants.TryGetValue(key, out var modes))
                grants[key] = modes = new();
            // The duplicate check keeps one entry per mode when a device is both legacy-trusted
            // and role-holding, or holds a role twice.
            if (!modes.Contains(mode.WireId()))
                modes.Add(mode.WireId());
        }

        // Keys are the hyphenated 36-character uppercase form. Sports-role keys are used as given,
        // so they must already be in this form to merge with the Camera entry.
        foreach (var id in legacyTrustedDeviceIds)
            Add(CompanionMode.Camera, id.ToString("D").ToUpperInvariant());

        // Roles with no matching mode are skipped.
        foreach (var (key, roles) in sportsRoleGrants)
            foreach (var role in roles)
                if (CompanionModes.FromSportsRole(role) is { } mode)
                    Add(mode, key);

        // This is true even when nothing was added, because an empty run still counts as done.
        return true;
    }
}
