/*
 * Tests the licence gate against throwaway preference files. Each Prefs call makes a new file in a
 * temp folder created for this test instance, so tests never share stored state, and Dispose
 * deletes the folder.
 */
using PelvaLia.Core.Licensing;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Tests.Licensing;

/// <summary>The licence gate: what a key must look like, and a trial that cannot be restarted or lengthened.</summary>
public class LicenseRuleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("pelvalia-licence-").FullName;
    JsonFilePreferences Prefs() => new(Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json"));
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Keys_that_are_not_signed_keys_are_refused_with_their_reason()
    {
        var license = new LicenseService(Prefs());
        // An empty key and a three-part key both fail as Malformed. A two-part key with a line
        // break has the right shape but fails as Invalid, and no licence is kept.
        Assert.Equal(license.FailureMessage(LicenseVerifyFailure.Malformed), license.Activate("").Message);
        Assert.Equal(license.FailureMessage(LicenseVerifyFailure.Malformed), license.Activate("one.two.three").Message);
        Assert.Equal(license.FailureMessage(LicenseVerifyFailure.Invalid), license.Activate("AAAA.\nAAAA").Message);
        Assert.Null(license.License);
    }

    [Fact]
    public void An_ended_trial_kept_in_the_secret_store_is_not_restarted_by_clearing_preferences()
    {
        var secrets = new InMemorySecretStore();
        // The trial start is stored only in the secret store, 60 days back in milliseconds. It
        // ends the trial and is copied back into the preferences.
        var longAgo = DateTimeOffset.UtcNow.AddDays(-60).ToUnixTimeMilliseconds().ToString();
        secrets.Set(LicenseConstants.TrialStartPreference, longAgo);
        var prefs = Prefs();

        var license = new LicenseService(prefs, secrets: secrets);
        Assert.Equal(LicenseState.Unlicensed, license.State);
        Assert.False(license.IsUsable);
        Assert.Equal(0, license.TrialDaysLeft);
        Assert.Empty(license.OwnedPacks);
        Assert.Equal(longAgo, prefs.GetString(LicenseConstants.TrialStartPreference));
    }

    [Fact]
    public void The_site_may_shorten_the_trial_but_not_lengthen_it()
    {
        var prefs = Prefs();
        // A site trial length of 30 is ignored in favour of the default, and 7 is accepted.
        TrialLength.StoreSiteDays(prefs, 30);
        Assert.Equal(TrialLength.DefaultDays, new LicenseService(prefs).TrialDaysLeft);
        TrialLength.StoreSiteDays(prefs, 7);
        Assert.Equal(7, new LicenseService(prefs).TrialDaysLeft);
    }

    [Fact]
    public async Task Refresh_and_trial_length_ask_nothing_without_a_plan_key_or_site()
    {
        var license = new LicenseService(Prefs());
        // With no key and no site configured, neither a refresh nor the trial-length client makes
        // any request.
        Assert.False(license.RefreshDue());
        Assert.Null(await license.RefreshIfDueAsync());
        Assert.Null(await new TrialLengthClient().FetchDaysAsync());
    }
}
