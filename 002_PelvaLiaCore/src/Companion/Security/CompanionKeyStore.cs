using System;
using System.Collections.Concurrent;
using System.Text;

namespace PelvaLia.Core.Companion.Security;

/// <summary>
/// The keychain-backed half of the key protocol: one random 256-bit secret per
/// device, plus the studio's own identifier, which the protocol's HMAC message
/// binds against. Reads are deliberately tri-state (see SecretLookup): a secure
/// agent timing out once must not be read as "no key" and thereby revoke a
/// trusted device.
/// </summary>
public sealed class CompanionKeyStore
{
    readonly ICompanionSecretStore _secrets;

    public const string Service = "com.lumenaproductions.pelvalia.companionKeys";
    const string StudioIdAccount = "studioId";

    /// <summary>
    /// Stands for a studio whose own identity could not be read. Holding
    /// one per store (rather than minting per read) keeps reads stable even
    /// while the store is unreadable.
    /// </summary>
    readonly Guid _unsavedStudioId;

    public CompanionKeyStore(ICompanionSecretStore secrets)
    {
        _secrets = secrets;
        // This id is minted once per instance, so repeated unreadable reads return the same id for
        // this instance's lifetime. It is never saved.
        _unsavedStudioId = Guid.NewGuid();
    }

    /// <summary>Null when there is no key or when the store is unreadable right now.</summary>
    public byte[]? Key(Guid deviceId)
    {
        // The account is the lowercase device GUID. IssueKey and DeleteKey must format it
        // identically, or they address a different entry.
        var account = deviceId.ToString().ToLowerInvariant();
        // Absent and Unreadable both yield null here, so HasKey is false while the store cannot be
        // read.
        return _secrets.TryGet(Service, account, out var key) == SecretLookup.Found ? key : null;
    }

    public bool HasKey(Guid deviceId) => Key(deviceId) is not null;

    public byte[] IssueKey(Guid deviceId)
    {
        var key = CompanionDeviceKey.RandomBytes();
        // This replaces any key already stored for the device.
        _secrets.Set(Service, deviceId.ToString().ToLowerInvariant(), key);
        return key;
    }

    public void DeleteKey(Guid deviceId) =>
        _secrets.Delete(Service, deviceId.ToString().ToLowerInvariant());

    /// <summary>
    /// The studio's stable identifier, created the first time it is asked for.
    /// An unreadable store does not rotate the identity: that would revoke
    /// every paired device over a secure-agent timeout.
    /// </summary>
    public Guid StudioId
    {
        get
        {
            switch (_secrets.TryGet(Service, StudioIdAccount, out var raw))
            {
                case SecretLookup.Found:
                    // A stored value that does not parse falls through and is overwritten with a
                    // fresh id.
                    if (Guid.TryParse(Encoding.UTF8.GetString(raw), out var existing))
                        return existing;
                    break;
                case SecretLookup.Unreadable:
                    return _unsavedStudioId;
            }

            // This is reached on Absent or on an unparseable value. The id is saved as lowercase
            // text, the form the parse above reads back.
            var fresh = Guid.NewGuid();
            _secrets.Set(Service, StudioIdAccount, Encoding.UTF8.GetBytes(fresh.ToString().ToLowerInvariant()));
            return fresh;
        }
    }
}
