/*
 * Exposes one shared DpapiVault through three store interfaces, each building the entry name with
 * DpapiVault.Name and handing bytes through. The two string stores encode values as UTF-8. Their
 * Get methods return null for both Absent and Unreadable. DpapiCompanionSecretStore keeps raw
 * bytes and keeps the three lookup outcomes apart. DpapiSecretStore uses the fixed service
 * "secret" for every key.
 */
using PelvaLia.Core.Companion.Security;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Suite;
using System.Security.Cryptography;
using System.Text;

namespace PelvaLia.Media.Secrets
{
    public sealed class DpapiSuiteSecretStore : ISuiteSecretStore
    {
        private DpapiVault vault;

        public DpapiSuiteSecretStore(DpapiVault vault) { this.vault = vault; }

        public string? Get(string service, string account) =>
            vault.TryGet(DpapiVault.Name(service, account), out var value) == VaultLookup.Found
                ? Encoding.UTF8.GetString(value) : null;

        /// <summary>
        /// Returns the vault's result, which is false when nothing was written.
        /// </summary>
        public bool Set(string value, string service, string account) =>
            vault.Set(DpapiVault.Name(service, account), Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// Removing a missing name leaves the file unchanged.
        /// </summary>
        public void Delete(string service, string account) => vault.Remove(DpapiVault.Name(service, account));
    }

    public sealed class DpapiSecretStore : ISecretStore
    {
        private DpapiVault vault;

        public DpapiSecretStore(DpapiVault vault) { this.vault = vault; }

        public string? Get(string key) =>
            vault.TryGet(DpapiVault.Name("secret", key), out var value) == VaultLookup.Found
                ? Encoding.UTF8.GetString(value) : null;

        /// <summary>
        /// The vault's success flag is not passed back.
        /// </summary>
        public void Set(string key, string value) =>
            vault.Set(DpapiVault.Name("secret", key), Encoding.UTF8.GetBytes(value));

        public void Remove(string key) => vault.Remove(DpapiVault.Name("secret", key));
    }

    public sealed class DpapiCompanionSecretStore : ICompanionSecretStore
    {
        private DpapiVault vault;

        public DpapiCompanionSecretStore(DpapiVault vault) { this.vault = vault; }

        /// <summary>
        /// Unlike the string stores, this keeps the three outcomes apart. An unreadable vault maps
        /// to Unreadable, so a caller can avoid treating it as "no secret".
        /// </summary>
        public SecretLookup TryGet(string service, string account, out byte[]? value) =>
            vault.TryGet(DpapiVault.Name(service, account), out value) switch
            {
                VaultLookup.Found => SecretLookup.Found,
                VaultLookup.Absent => SecretLookup.Absent,
                _ => SecretLookup.Unreadable
            };

        /// <summary>
        /// The bytes are stored as given, with no text encoding.
        /// </summary>
        public bool Set(string service, string account, byte[] value) =>
            vault.Set(DpapiVault.Name(service, account), value);

        public void Delete(string service, string account) => vault.Remove(DpapiVault.Name(service, account));
    }
}
