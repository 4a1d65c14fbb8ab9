namespace PelvaLia.Core.Licensing;

/// <summary>
/// A license whose key checked out: the app and major version it is for, the purchaser and order,
/// when it was issued, the packs it unlocks, and — for a subscription plan — the plan, the
/// subscription and when the minted key expires.
/// </summary>
public sealed record VerifiedLicense(
    string App,
    int Major,
    string Email,
    string Order,
    DateTimeOffset IssuedAt,
    IReadOnlyList<string> Packs,
    LicenseKind Kind,
    string? Plan,
    string? SubscriptionId,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// Decided by Kind alone; Plan, SubscriptionId and ExpiresAt are not consulted.
    /// </summary>
    public bool IsPlan => Kind == LicenseKind.Plan;

    /// <summary>True when the license has an expiry and <paramref name="now"/> has reached it.</summary>
    public bool IsExpired(DateTimeOffset now) => ExpiresAt is { } exp && now >= exp;
}

/// <summary>
/// The outcome of verifying a license — either a fully verified license, or a failure reason
/// telling the user *why* (expiry, wrong app, signature failure…). <see cref="License"/> is
/// non-null exactly when the key checked out. <see cref="LicensedMajor"/> carries the product's
/// licensed major version when the backend supplied (signed) one — used to explain a
/// <see cref="LicenseVerifyFailure.NotEntitled"/> rejection ("your license is for v6") and to
/// drive the upgrade path; 0 when unknown or not applicable.
/// </summary>
public sealed record LicenseVerifyResult(VerifiedLicense? License, LicenseVerifyFailure? Failure,
    int LicensedMajor = 0)
{
    /// <summary>
    /// Depends only on License; Failure is not looked at here.
    /// </summary>
    public bool Success => License is not null;
    /// <summary>
    /// Always leaves Failure null and LicensedMajor 0.
    /// </summary>
    public static LicenseVerifyResult Ok(VerifiedLicense l) => new(l, null, 0);
    /// <summary>
    /// Always leaves License null, so Success is false.
    /// </summary>
    public static LicenseVerifyResult Fail(LicenseVerifyFailure f, int licensedMajor = 0) => new(null, f, licensedMajor);
}
