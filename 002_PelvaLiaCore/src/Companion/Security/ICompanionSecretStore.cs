/*
 * Byte secrets keyed by service and account; TryGet returns a three-way SecretLookup.
 */
namespace PelvaLia.Core.Companion.Security;

public interface ICompanionSecretStore
{
    SecretLookup TryGet(string service, string account, out byte[] value);
    bool Set(string service, string account, byte[] value);
    void Delete(string service, string account);
}
