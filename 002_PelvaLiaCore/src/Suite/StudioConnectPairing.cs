using System.Text;
using System.Text.Json;

namespace PelvaLia.Core.Suite;

/// <summary>
/// The PelvaLia ⇄ mobile pairing ceremony in suite-core wire terms: the
/// install id, the peer id, and the answers to the phone's bootstrap and
/// reconnect challenges.
/// </summary>
public static class StudioConnectPairing
{
    /// <summary>AppSettings key for PelvaLia's opaque install id.</summary>
    private const string InstallIdKey = "studioConnect.installID";

    /// <summary>Peer-id namespace for phones — Studio's pairing peers use
    /// app-flavoured prefixes, so a shared install id never collides.</summary>
    public static string PeerIdentifier(string installId) => "PelvaLia." + installId;

    /// <summary>The stable opaque install id; minting it once (upper-cased UUID)
    /// on first use.</summary>
    public static string InstallId(ISuitePreferences prefs)
    {
        // Empty counts as unset, so a blank stored value is replaced by a newly minted id.
        var existing = prefs.GetString(InstallIdKey);
        if (!string.IsNullOrEmpty(existing)) return existing;
        // Upper-cased once, before storing, so every later call returns exactly the same string as
        // the first.
        var fresh = Guid.NewGuid().ToString().ToUpperInvariant();
        prefs.SetString(InstallIdKey, fresh);
        return fresh;
    }

    /// <summary>Derives the pairing secret from the displayed code, answers the
    /// phone's bootstrap challenge (binding this install's capability mask and
    /// the peer id) and returns (authenticated frame, secret).</summary>
    public static (byte[] Bytes, byte[] Secret) BootstrapAnswer(string code, byte[] salt,
        byte[] nonce, SuiteCapability capabilities, string peerIdentifier)
    {
        // The peer identifier is part of the derivation, so the same code and salt give a
        // different secret for a different peer.
        var secret = SuitePairing.DeriveSecret(code, salt, peerIdentifier);
        var pairing = new SuitePairing(peerIdentifier, capabilities, secret);
        // The challenge is rebuilt from the phone's nonce and this side's own capability mask;
        // that pairing is what the answer binds.
        var answer = SuiteHandshake.Answer(new SuiteHandshake.Challenge(nonce, capabilities), pairing);
        // The secret is returned so the caller can store it for later reconnect answers.
        return (answer, secret);
    }

    /// <summary>Answers a reconnect challenge with the long-lived secret, binding
    /// this side's capability bits.</summary>
    public static byte[] ReconnectAnswer(byte[] nonce, SuiteCapability capabilities,
        string peerIdentifier, byte[] secret)
    {
        // Built the same way as the bootstrap answer, but with the stored long-lived secret
        // instead of one derived from a code.
        var pairing = new SuitePairing(peerIdentifier, capabilities, secret);
        return SuiteHandshake.Answer(new SuiteHandshake.Challenge(nonce, capabilities), pairing);
    }
}

/// <summary>What the Studio Connect page shows.</summary>
public abstract record StudioConnectPairingState
{
    public sealed record Idle : StudioConnectPairingState;
    /// <summary>Listening for the PHONE to start connecting.</summary>
    public sealed record WaitingForHost : StudioConnectPairingState;
    public sealed record Paired : StudioConnectPairingState;
    public sealed record Rejected(string Message) : StudioConnectPairingState;
    public sealed record Failed(string Message) : StudioConnectPairingState;
}

/// <summary>One remembered mobile pairing.</summary>
public sealed record StudioConnectPairingRecord(string Id, string PeerName, string DisplayName,
    int CapabilitiesRawValue, DateTimeOffset EstablishedAt)
{
    /// <summary>
    /// The raw int is what gets serialized, so every flag bit round-trips through the stored JSON
    /// unchanged.
    /// </summary>
    public SuiteCapability Capabilities => (SuiteCapability)CapabilitiesRawValue;
}

/// <summary>
/// Stores completed mobile pairings: ordinary (non-secret) bookkeeping in
/// preferences and the common secret in the secret store under the Studio
/// Connect pairing service, never in app settings. Forgetting here lets the
/// next connection require a fresh code.
/// </summary>
public sealed class StudioConnectPairingStore
{
    private const string DefaultsKey = "studioConnect.pairings";
    /// <summary>Secret-store service id under which the phone common secrets are
    /// kept (the account is the peer name).</summary>
    private const string Service = "com.talsafen.pelvalia.studioconnect-pairing";

    private ISuitePreferences prefs;
    private ISuiteSecretStore secrets;

    public StudioConnectPairingStore(ISuitePreferences prefs, ISuiteSecretStore secrets)
    {
        this.prefs = prefs;
        this.secrets = secrets;
    }

    public IReadOnlyList<StudioConnectPairingRecord> AllRecords()
    {
        var json = prefs.GetString(DefaultsKey);
        // No stored list means no pairings.
        if (string.IsNullOrEmpty(json)) return Array.Empty<StudioConnectPairingRecord>();
        try
        {
            // A stored JSON null deserializes to null and is treated as an empty list.
            return JsonSerializer.Deserialize<List<StudioConnectPairingRecord>>(json, SuiteJson.Options)
                ?? new List<StudioConnectPairingRecord>();
        }
        catch (JsonException)
        {
            // Unreadable stored JSON reads as no pairings instead of throwing; the next Save or
            // Forget overwrites it.
            return Array.Empty<StudioConnectPairingRecord>();
        }
    }

    public StudioConnectPairingRecord? RecordForPeer(string peerName) =>
        AllRecords().FirstOrDefault(r => r.PeerName == peerName);

    /// <summary>The pairing record with the given id, if one is stored.</summary>
    public StudioConnectPairingRecord? RecordWithId(string id) =>
        AllRecords().FirstOrDefault(r => r.Id == id);

    public byte[]? SecretForPeer(string peerName)
    {
        // A secret in the secret store with no matching record is never returned.
        if (RecordForPeer(peerName) is null) return null;
        return SuiteJson.FromBase64(secrets.Get(Service, peerName));
    }

    /// <returns>The stored record, or null when the secret could not be saved
    /// to the secret store — no metadata is kept without a working secret.</returns>
    public StudioConnectPairingRecord? Save(string peerName, string displayName,
        byte[] secret, SuiteCapability capabilities)
    {
        // The secret is written first; if that fails the list is left as it was, so a record is
        // only added once its secret was written.
        if (!secrets.Set(Convert.ToBase64String(secret), Service, peerName)) return null;
        // The id comes from the secret, so re-pairing the same peer with a new secret gives a new
        // id.
        var record = new StudioConnectPairingRecord(StudioConnectTls.PairingId(secret),
            peerName, displayName, (int)capabilities, DateTimeOffset.UtcNow);
        // Dropping any earlier record for this peer keeps at most one record per peer name.
        var list = AllRecords().Where(r => r.PeerName != peerName).ToList();
        list.Add(record);
        Persist(list);
        return record;
    }

    public void Forget(string peerName)
    {
        // The record is removed whatever the delete does; with no record, SecretForPeer returns
        // null for this peer.
        secrets.Delete(Service, peerName);
        Persist(AllRecords().Where(r => r.PeerName != peerName).ToList());
    }

    private void Persist(List<StudioConnectPairingRecord> records) =>
        prefs.SetString(DefaultsKey, JsonSerializer.Serialize(records, SuiteJson.Options));
}

/// <summary>
/// PelvaLia's seam over every pairing for the mesh listener: mobile
/// pairings are recorded as `StudioConnect*` pairings and Studio peer
/// pairings as `SuiteMesh*` pairings (separate stores). This exposes
/// both to the listener.
/// </summary>
public sealed class PelvaLiaMeshPairings
{
    private StudioConnectPairingStore studioConnect;
    private SuiteMeshPairingStore suiteMesh;

    public PelvaLiaMeshPairings(StudioConnectPairingStore studioConnect, SuiteMeshPairingStore suiteMesh)
    {
        this.studioConnect = studioConnect;
        this.suiteMesh = suiteMesh;
    }

    /// <summary>The common secret a connection is upgraded with: a phone's or a
    /// desktop's, keyed by name, or null if neither is paired.</summary>
    public byte[]? SecretForPeer(string appName) =>
        studioConnect.SecretForPeer(appName) ?? suiteMesh.PairingFor(appName)?.Secret;

    /// <summary>The (appName, secret) set the TLS acceptor admits — BOTH desktop
    /// pairs and phone pairings.</summary>
    public IReadOnlyList<(string AppName, byte[] Secret)> ListenerPairings()
    {
        var results = new List<(string AppName, byte[] Secret)>();
        foreach (var record in studioConnect.AllRecords())
        {
            // Records whose secret can't be read are skipped, so the listener only gets usable
            // pairs.
            var secret = studioConnect.SecretForPeer(record.PeerName);
            if (secret is not null) results.Add((record.PeerName, secret));
        }
        // Phone pairings come first; a name known to both stores contributes both secrets here,
        // though SecretForPeer prefers the phone's.
        foreach (var peer in suiteMesh.PairedPeerNames)
        {
            var pairing = suiteMesh.PairingFor(peer);
            if (pairing is not null) results.Add((peer, pairing.Secret));
        }
        return results;
    }
}
