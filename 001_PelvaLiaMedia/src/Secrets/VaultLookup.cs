namespace PelvaLia.Media.Secrets;

/// <summary>
/// Why a vault value is (un)available — three-way so a restored-but-unreadable token cannot be
/// mistaken for a cleanly logged-out user. Presence is account truth and lives outside the vault;
/// vault data is entitlement.
/// </summary>
public enum VaultLookup
{
    /// <summary>Value present and decrypted.</summary>
    Found,

    /// <summary>No legitimate record — vault fine, field never stored or already invalidated.</summary>
    Absent,

    /// <summary>Record present but undecryptable (rollback / vault not yet opened).</summary>
    Unreadable,
}
