namespace PelvaLia.Core.Companion.Policy;

/// <summary>
/// Which transports this build lets a phone register on, and what counts as connected with encryption.
/// </summary>
public static class CompanionTransportPolicy
{
    public const string RejectionReason = "This Studio only accepts encrypted connections. Update the companion app.";

    /// <summary>A registration this build will take: an encrypted one, a monitor-only one, or any one
    /// when unencrypted connections are allowed.</summary>
    public static bool AllowsRegistration(bool encrypted, bool monitorOnly, bool allowUnencrypted) =>
        encrypted || monitorOnly || allowUnencrypted;

    /// <summary>
    /// Unlike registration, monitor-only gives no exemption here. An unencrypted video link needs
    /// allowUnencrypted.
    /// </summary>
    public static bool AllowsVideoLink(bool encrypted, bool allowUnencrypted) =>
        encrypted || allowUnencrypted;

    /// <summary>A device that never announced its video link's encryption counts as encrypted.</summary>
    public static bool DeviceIsEncrypted(bool control, bool? video) => control && (video ?? true);
}
