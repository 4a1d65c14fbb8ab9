/*
 * Checks the direct update check. DirectUpdateService runs over a MemoryHandler feed with a fixed
 * current version, build and system version, and DirectUpdatePolicy decides whether a manifest is
 * an update. AppVersion is checked to compare by number. Each service gets its own preferences
 * file in a temp folder that Dispose deletes.
 */
using System.Net;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Updates;

namespace PelvaLia.Core.Tests.Updates;

/// <summary>What the direct update check asks, and what it offers.</summary>
public class DirectUpdateRuleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("pelvalia-updates-").FullName;
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Service builds a service over a fresh preferences file, so no state such as LastChecked
    /// carries over between services.
    /// </summary>
    DirectUpdateService Service(MemoryHandler feed, string feedUrl = "https://updates.test/latest.json") =>
        new(new JsonFilePreferences(Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json")),
            feed, currentVersion: "2.1", currentBuild: "40", systemVersion: "10.0.19045", defaultFeedUrl: feedUrl);

    [Fact]
    public async Task Only_an_https_feed_is_asked()
    {
        var feed = new MemoryHandler("{}");
        // With an http feed URL the check fails before any request, so the handler records
        // nothing.
        var updates = Service(feed, "http://updates.test/latest.json");
        await updates.CheckNowAsync();
        Assert.Equal(DirectUpdateStateKind.Failed, updates.State.Kind);
        Assert.Empty(feed.Requested);
    }

    [Fact]
    public async Task A_page_that_is_not_a_manifest_or_a_bad_status_fails_and_keeps_last_checked()
    {
        var html = Service(new MemoryHandler("<html>captive portal</html>"));
        await html.CheckNowAsync();
        Assert.Equal(DirectUpdateStateKind.Failed, html.State.Kind);
        // A failed check leaves LastChecked null.
        Assert.Null(html.LastChecked);

        // An empty 404 response fails too.
        var missing = Service(new MemoryHandler("", HttpStatusCode.NotFound));
        await missing.CheckNowAsync();
        Assert.Equal(DirectUpdateStateKind.Failed, missing.State.Kind);
    }

    [Fact]
    public void An_update_is_offered_only_when_newer_not_skipped_and_for_this_system()
    {
        UpdateManifest M(string v, string? build = null, string? system = null) => new(v, build, "https://x.test/a.msi", null, system);
        // The same version and build is up to date, while the same version with build 41 over 40
        // is available, so the build decides between equal versions.
        Assert.Equal(UpdateDecisionKind.UpToDate, DirectUpdatePolicy.Decide("2.1", "40", M("2.1", "40"), "10.0", null).Kind);
        Assert.Equal(UpdateDecisionKind.Available, DirectUpdatePolicy.Decide("2.1", "40", M("2.1", "41"), "10.0", null).Kind);
        // Version 2.2 is newer but matches the value passed last, which here marks it skipped, so
        // it is reported as up to date.
        Assert.Equal(UpdateDecisionKind.UpToDate, DirectUpdatePolicy.Decide("2.1", "40", M("2.2"), "10.0", "2.2").Kind);
        // A newer version whose manifest needs system 11.0, on a 10.0.19045 system, gives
        // NeedsNewerSystem and reports the required system.
        var needs = DirectUpdatePolicy.Decide("2.1", "40", M("3.0", system: "11.0"), "10.0.19045", null);
        Assert.Equal(UpdateDecisionKind.NeedsNewerSystem, needs.Kind);
        Assert.Equal("11.0", needs.Required);
    }

    [Fact]
    public void Versions_compare_by_number_not_text()
    {
        // 1.10 beats 1.9 by number, 2 equals 2.0, and unparsable text gives an empty version.
        Assert.True(new AppVersion("1.10") > new AppVersion("1.9"));
        Assert.Equal(new AppVersion("2.0"), new AppVersion("2"));
        Assert.True(new AppVersion("garbage").IsEmpty);
    }
}
