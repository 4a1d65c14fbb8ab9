namespace PelvaLia.Core.Suite;

/// <summary>The small key/value preferences the suite pairings keep (install ids, paired names,
/// address maps). A null value removes the key.</summary>
public interface ISuitePreferences
{
    string? GetString(string key);
    void SetString(string key, string? value);
}

/// <summary>Where pairing secrets live, addressed as service and account; the host's keychain.</summary>
public interface ISuiteSecretStore
{
    /// <summary>Null when absent or unreadable.</summary>
    string? Get(string service, string account);
    /// <summary>False when the secret could not be stored.</summary>
    bool Set(string value, string service, string account);
    void Delete(string service, string account);
}
