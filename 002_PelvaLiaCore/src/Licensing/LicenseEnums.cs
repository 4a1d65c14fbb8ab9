namespace PelvaLia.Core.Licensing;

/// <summary>Where the user stands: a valid key, the trial, an expired key, or nothing.</summary>
public enum LicenseState
{
    Unlicensed,
    Trial,
    Licensed,
    Expired,
}

/// <summary>A one-off (lifetime) key, or a subscription plan key that expires and is refreshed.</summary>
public enum LicenseKind
{
    Lifetime,
    Plan,
}

/// <summary>Why a key did not verify.</summary>
public enum LicenseVerifyFailure
{
    Malformed,
    VerificationUnavailable,
    Invalid,
    WrongApp,
    WrongMajor,
    NotEntitled,
    IssuedInFuture,
}

/// <summary>What the store said about a plan key.</summary>
public enum LicenseRefreshStatus
{
    Active,
    Ended,
    Invalid,
    Busy,
    /// <summary>No usable answer came back.</summary>
    Failed,
}
