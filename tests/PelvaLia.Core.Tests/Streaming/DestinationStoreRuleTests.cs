/*
 * Checks DestinationStore, which keeps streaming destinations as JSON in a file and their stream
 * keys in a separate secret store. A key found in the file is moved out on load, a cleared key
 * round-trips as empty, and a file that is not a list yields the default destinations. Each test
 * uses its own temp file and deletes it.
 */
using PelvaLia.Core.Platform;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.Tests.Streaming;

/// <summary>Saved destinations: secrets move out of the file, and a cleared key is deleted.</summary>
public class DestinationStoreRuleTests
{
    [Fact]
    public void A_key_left_in_an_old_file_moves_to_the_secret_store_and_a_cleared_key_is_deleted()
    {
        var path = Path.Combine(Path.GetTempPath(), "pelvalia-dest-" + Guid.NewGuid().ToString("N") + ".json");
        var id = Guid.NewGuid();
        // The raw file holds the key in plain text in the streamKey field. The first Load must
        // move it into the secret store and strip it from the file.
        File.WriteAllText(path, $$"""[{"id":"{{id}}","name":"Old","platform":"Custom RTMP","rtmpURL":"rtmp://x.test/live","streamKey":"plain-key"}]""");
        var secrets = new InMemorySecretStore();
        var store = new DestinationStore(path, secrets);

        var loaded = Assert.Single(store.Load());
        Assert.Equal("plain-key", loaded.StreamKey);
        Assert.DoesNotContain("plain-key", File.ReadAllText(path));

        // Saving an empty key and loading again must give an empty key, so the old secret is not
        // brought back from the secret store.
        loaded.StreamKey = "";
        store.Save(new[] { loaded });
        Assert.Equal("", Assert.Single(store.Load()).StreamKey);
        File.Delete(path);
    }

    [Fact]
    public void An_unreadable_file_loads_the_default_destinations()
    {
        var path = Path.Combine(Path.GetTempPath(), "pelvalia-dest-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{ not a list");
        // The count is compared with DestinationRules.Defaults, so the fallback follows whatever
        // defaults the rules give.
        Assert.Equal(DestinationRules.Defaults().Count, new DestinationStore(path, new InMemorySecretStore()).Load().Count);
        File.Delete(path);
    }
}
