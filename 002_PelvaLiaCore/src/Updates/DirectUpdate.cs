using System.Globalization;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Updates;

/// <summary>
/// What the published update manifest says is the current release, and where to get it.
/// </summary>
/// <param name="Version">The shown version, read as an <see cref="AppVersion"/>.</param>
/// <param name="Build">The build number behind the shown version. Null when absent.</param>
/// <param name="DownloadUrl">An absolute URL.</param>
/// <param name="ReleaseNotes">Null when the manifest carries none.</param>
/// <param name="MinimumSystemVersion">The lowest system version the release runs on, or null when it names none.</param>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] string? Build,
    [property: JsonPropertyName("downloadURL")] string DownloadUrl,
    [property: JsonPropertyName("releaseNotes")] string? ReleaseNotes = null,
    [property: JsonPropertyName("minimumSystemVersion")] string? MinimumSystemVersion = null)
{
    /// <summary>
    /// Null when the text is not a manifest.
    ///
    /// Malformed input is ONE case here rather than an exception for every caller to remember: a fetch that
    /// returns an HTML error page (a captive portal, a CDN error, the address in the file being a page rather
    /// than the file) must read as "no update is being offered".
    /// </summary>
    public static UpdateManifest? Parse(string json)
    {
        try
        {
            // Under the default options property names match case-sensitively, so the manifest's
            // keys must be spelled exactly as in the attributes.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(json);
            // A JSON null yields no object, and a missing key leaves a non-nullable property null
            // at run time. Both count as no manifest.
            return parsed is { Version: not null, DownloadUrl: not null } ? parsed : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}

/// <summary>Whether offering an update is the right thing, and why not when it is not.</summary>
public enum UpdateDecisionKind
{
    /// <summary>No manifest, the same version, or an older one. The common case, and the default.</summary>
    UpToDate,

    /// <summary>Newer, and this system qualifies for it.</summary>
    Available,

    /// <summary>Newer, but the file is not for this system — shown rather than swallowed, so the person knows why nothing is happening.</summary>
    NeedsNewerSystem,
}

/// <param name="Required">Set with <see cref="UpdateDecisionKind.NeedsNewerSystem"/>: the system version the file requires.</param>
public sealed record UpdateDecision(
    UpdateDecisionKind Kind,
    UpdateManifest? Manifest = null,
    string? Required = null)
{
    public static readonly UpdateDecision UpToDate = new(UpdateDecisionKind.UpToDate);
}

public static class DirectUpdatePolicy
{
    /// <summary>
    /// What, if anything, should be offered for <paramref name="manifest"/> when <paramref name="currentVersion"/>
    /// (build <paramref name="currentBuild"/>) is running on <paramref name="systemVersion"/>, given the version
    /// the user last said "skip this one" to, if any.
    ///
    /// Newer means a HIGHER NUMBER, by the version and then, at the same version, by the build. A build that
    /// is not a number is never read as newer.
    /// </summary>
    public static UpdateDecision Decide(string currentVersion, string currentBuild, UpdateManifest manifest,
        string? systemVersion, string? skippedVersion)
    {
        AppVersion offered = new(manifest.Version);
        if (offered.IsEmpty) return UpdateDecision.UpToDate;         // nothing to offer beats offering garbage

        AppVersion running = new(currentVersion);
        // Versions are settled first, and the build only breaks a tie.
        if (offered < running) return UpdateDecision.UpToDate;
        // For example, running 2.1 build 40 with 2.1 build 41 offered passes on. An offered build
        // "41a", or a missing one, stops here.
        if (offered == running)
        {
            // Same version: offered only when the manifest's build is a higher number than the running one.
            if (!int.TryParse(manifest.Build, NumberStyles.Integer, CultureInfo.InvariantCulture, out int a)
                || !int.TryParse(currentBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out int b)
                || a <= b)
                return UpdateDecision.UpToDate;
        }

        // Declining one version is not declining every later one.
        if (skippedVersion is not null)
        {
            // This comes after the build check, so skipping 2.1 also hides a rebuild of 2.1. An
            // unreadable skipped value is ignored.
            AppVersion skipped = new(skippedVersion);
            if (!skipped.IsEmpty && offered <= skipped) return UpdateDecision.UpToDate;
        }

        // A file aimed at a newer system is not offered to this one.
        if (manifest.MinimumSystemVersion is { } required)
        {
            // A missing system version reads as empty, which compares as 0 and is therefore below
            // any non-zero requirement.
            AppVersion requires = new(required);
            // For example, requiring 14.2 on 14.1.3 gives NeedsNewerSystem with Required "14.2". A
            // skipped version never reaches this check.
            if (!requires.IsEmpty && new AppVersion(systemVersion ?? "") < requires)
                return new(UpdateDecisionKind.NeedsNewerSystem, Required: requires.ToString());
        }

        // Only here is the manifest attached; NeedsNewerSystem carries just the required version.
        return new(UpdateDecisionKind.Available, Manifest: manifest);
    }

    /// <summary>Hours between checks. A missing or negative stored value falls back to 24, so it cannot turn the check off.</summary>
    public static double IntervalHours(double? stored) => stored is >= 0 and var h ? h : 24;

    /// <summary>
    /// True when a check is overdue.
    ///
    /// A clock that has gone BACKWARD reads as due: the previous check was from a time this launch does not
    /// believe in, so waiting out its interval would be waiting on a fiction.
    /// </summary>
    public static bool IsDue(DateTimeOffset? lastChecked, DateTimeOffset now, double intervalHours)
    {
        if (lastChecked is not { } last) return true;                       // never checked
        if (last > now) return true;                                        // the clock moved back
        // IntervalHours lets 0 through, which makes every check due, and turns a NaN stored value
        // into 24. Max covers a negative interval passed straight in. At 24 hours, a check from
        // 10:00 is not yet due at 09:59 the next day (86,340 s < 86,400 s).
        return (now - last).TotalSeconds >= Math.Max(0, intervalHours) * 3600;
    }
}
