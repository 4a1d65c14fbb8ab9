using System.Text;
using System.Text.Json;

namespace PelvaLia.Core.Suite;

/// <summary>
/// The peers this Mac has paired with over the suite mesh, and the shared secret kept against each one.
///
/// A secret derived from a short code is the weakest credential the suite has, so the credential belongs where the
/// OS keeps secrets, not in the plaintext settings file the rest of this app uses. The roster of peer names lives in
/// preferences; the secret itself never does.
///
/// One entry per peer *name*, held under a single service, so the account is keyed by which device we are talking to.
/// </summary>
public sealed class SuiteMeshPairingStore
{
    private ISuitePreferences prefs;
    private ISuiteSecretStore secrets;

    /// <summary>
    /// Renaming either key orphans every existing entry: secrets and roster written under the old
    /// names are no longer found.
    /// </summary>
    private const string Service = "com.talsafen.pelvalia.suite-mesh-pairing";
    private const string PairedNamesKey = "PelvaLia.suiteMesh.pairedPeerNames";

    public SuiteMeshPairingStore(ISuitePreferences prefs, ISuiteSecretStore secrets)
    {
        this.prefs = prefs;
        this.secrets = secrets;
    }

    /// <summary>The names of every device this Mac has a secret for — may be empty, sorted.</summary>
    public IReadOnlyList<string> PairedPeerNames
    {
        get
        {
            // A missing or empty roster reads as no peers.
            var json = prefs.GetString(PairedNamesKey);
            if (string.IsNullOrEmpty(json))
                return Array.Empty<string>();
            try
            {
                // A stored JSON null also reads as empty. The result is sorted on every read,
                // whatever order was stored.
                return (JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>())
                    .OrderBy(static n => n, StringComparer.Ordinal)
                    .ToList();
            }
            catch (JsonException)
            {
                // An unreadable roster reads as empty instead of throwing. The next Save then
                // rewrites it holding only the newly saved name.
                return Array.Empty<string>();
            }
        }
    }

    /// <summary>
    /// The pairing held for this device name, or null if there is none. A revoked peer must stop reconnecting,
    /// so the caller drops the session the moment this comes back null.
    /// </summary>
    public SuitePairing? PairingFor(string name)
    {
        // Secrets are keyed by service plus peer name, one entry per device.
        var stored = secrets.Get(Service, name);
        if (stored is null)
            return null;
        try
        {
            var record = JsonSerializer.Deserialize<Record>(stored, SuiteJson.Options);
            var secret = SuiteJson.FromBase64(record?.Secret);
            // A missing record or a secret that decodes to null counts as no pairing, the same as
            // an absent entry.
            return record is null || secret is null
                ? null
                : new SuitePairing(name, (SuiteCapability)record.Capabilities, secret, record.EstablishedAt);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Record a successful pairing and the secret the two sides will hold from now on.</summary>
    public bool Save(string name, SuitePairing pairing)
    {
        var record = new Record((int)pairing.Capabilities, Convert.ToBase64String(pairing.Secret), pairing.EstablishedAt);
        var json = JsonSerializer.Serialize(record, SuiteJson.Options);
        // The secret is written before the roster. If the store refuses it, the roster is left
        // alone, so a refused save never adds the name.
        if (!secrets.Set(json, Service, name))
            return false;
        // The set removes duplicates. Saving an existing name replaces its secret and keeps a
        // single roster entry.
        var names = new SortedSet<string>(PairedPeerNames, StringComparer.Ordinal) { name };
        prefs.SetString(PairedNamesKey, JsonSerializer.Serialize(names));
        return true;
    }

    /// <summary>Forget a peer entirely — its secret and its place in the roster.</summary>
    public void Remove(string name)
    {
        secrets.Delete(Service, name);
        // Removing a name that is not in the roster still rewrites the roster, now sorted.
        var names = new SortedSet<string>(PairedPeerNames, StringComparer.Ordinal);
        names.Remove(name);
        prefs.SetString(PairedNamesKey, JsonSerializer.Serialize(names));
    }

    /// <summary>The secret is stored as base64 text.</summary>
    private sealed record Record(int Capabilities, string Secret, DateTimeOffset EstablishedAt);
}
