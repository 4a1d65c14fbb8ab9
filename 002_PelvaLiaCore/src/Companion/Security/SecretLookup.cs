namespace PelvaLia.Core.Companion.Security;

// Three answers. The old two-branch convention collapsed "no item" and "locked
// item" into one, which made an enterprise key policy look like a brand-new
// pairing and mint a fresh identity — discarding the trust already earned.
public enum SecretLookup
{
    /// <summary>
    /// Found is 0, so an unassigned SecretLookup reads as Found rather than Absent.
    /// </summary>
    Found,

    // No item under this name. The only lookup that may mint fresh material.
    Absent,

    // An item exists but could not be read.
    Unreadable,
}
