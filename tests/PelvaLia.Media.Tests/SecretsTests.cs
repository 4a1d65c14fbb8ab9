/*
 * Checks the file rules of the secret vault and of the companion-ready store using temp files,
 * without wrapping any value. A vault file that is missing reads as Absent, while one that cannot
 * be parsed reads as Unreadable, and reads or removals leave the unparsable bytes as they were.
 * The ready store reads unparsable JSON as an empty set and round-trips a set of Guids through a
 * JsonStringFile.
 */
using PelvaLia.Core.Companion.Security;
using PelvaLia.Media.Secrets;

namespace PelvaLia.Media.Tests;

/// <summary>Saved secrets (job 37) and the companion's kept state (job 23). Only the file rules are
/// run here; wrapping a value calls the Windows data protection API.</summary>
public class SecretsTests
{
    /// <summary>
    /// Each call names a new GUID folder but does not create it, so tests that write create the
    /// folder first.
    /// </summary>
    private static string TempFile() =>
        Path.Combine(Path.GetTempPath(), "pelvalia-" + Guid.NewGuid().ToString("N"), "secrets.json");

    [Fact]
    public void An_unreadable_vault_reads_as_unreadable_not_absent_and_is_left_as_it_is()
    {
        var missing = new DpapiCompanionSecretStore(new DpapiVault(TempFile()));
        // The file was never created, so the lookup is Absent rather than Unreadable.
        Assert.Equal(SecretLookup.Absent, missing.TryGet("youtube", "token", out _));

        var path = TempFile();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");
        var vault = new DpapiVault(path);
        Assert.Equal(SecretLookup.Unreadable, new DpapiCompanionSecretStore(vault).TryGet("youtube", "token", out _));
        Assert.Null(new DpapiSecretStore(vault).Get("stream-key"));
        // Remove on an unreadable vault must not rewrite the file, which the next assertion checks
        // byte for byte.
        new DpapiSecretStore(vault).Remove("stream-key");
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public void Companion_ready_cameras_survive_a_restart_and_bad_text_reads_as_none()
    {
        var path = TempFile();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "garbage");
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var store = new JsonCompanionReadyStore(new JsonStringFile(path));
        Assert.Empty(store.Load());
        store.Save(new HashSet<Guid> { b, a });

        // Set equality makes the save order (b, a) irrelevant, and a new store instance proves the
        // value was read from disk.
        Assert.Equal(new HashSet<Guid> { a, b }, new JsonCompanionReadyStore(new JsonStringFile(path)).Load());
        var file = new JsonStringFile(path);
        // The file itself parses, but the value under the key is a broken array, which must still
        // read as none.
        file.Set(JsonCompanionReadyStore.Key, "[\"nope\", 3");
        Assert.Empty(new JsonCompanionReadyStore(file).Load());
    }
}
