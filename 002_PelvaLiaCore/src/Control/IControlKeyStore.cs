/*
 * String keys by service and account; Set takes the value first.
 */
namespace PelvaLia.Core.Control;

public interface IControlKeyStore
{
    string Get(string service, string account);
    void Set(string value, string service, string account);
    void Delete(string service, string account);
}
