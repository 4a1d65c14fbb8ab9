namespace PelvaLia.Core.Licensing;

/// <summary>
/// Fixed licensing identity: app slug, supported major version, public key, store endpoints and preference keys.
/// </summary>
public static class LicenseConstants
{
    // Store identity.
    public const string AppSlug = "pelvalia-windows";
    /// <summary>
    /// The major version this build accepts licenses for.
    /// </summary>
    public const int RunningMajor = 1;
    public const string PublicKeyBase64 = "n7zyIhGY+nfx7NUaqyt5WgsxUyiB9gaCTMCV9ljT080=";

    public static readonly Uri RefreshEndpoint = new("https://talsafen.com/store/refresh/");
    public static readonly Uri StoreUrl = new("https://talsafen.com/store/pelvalia-windows/");

    /// <summary>
    /// Escaping keeps the pack name a single query value. StoreUrl's trailing slash makes
    /// PackUrl(Movie) end in "/?pack=movie".
    /// </summary>
    public static Uri PackUrl(string pack) => new($"{StoreUrl}?pack={Uri.EscapeDataString(pack)}");

    public const string KeyPreference = "com.talsafen.license.key";
    public const string TrialStartPreference = "com.talsafen.pelvalia-windows.trialStart";
    public const string LastRefreshAttemptPreference = "com.talsafen.license.lastRefreshAttempt";
}

public static class LicensePacks
{
    public const string Ministry = "ministry";
    public const string Creators = "creators";
    public const string Sports = "sports";
    public const string Movie = "movie";

    /// <summary>
    /// Lists every pack constant above, so a new pack must be added here too.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Ministry, Creators, Sports, Movie];

    /// <summary>The set of pack ids a licence lists, compared ordinally.</summary>
    public static IReadOnlySet<string> Expand(IEnumerable<string> packs) => new HashSet<string>(packs, StringComparer.Ordinal);
}
