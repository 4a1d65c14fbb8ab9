/*
 * Exercises Studio and its stores through AppFixture, some tests after a full start and some
 * without one. The tests cover a repeated start, removing scenes, saving, switching and loading
 * profiles, recovering the settings file, keeping unknown sports JSON keys, and a factory reset.
 * Each test owns its fixture through await using, so the fixture is disposed at the end of the
 * test.
 */
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.Tests.State;

/// <summary>The studio's own rules under the jobs: start, scenes, profiles, the settings file, the factory reset.</summary>
public class StudioRuleTests
{
    [Fact]
    public async Task Starting_twice_changes_nothing()
    {
        await using var app = await AppFixture.StartedAsync();
        var profile = app.Studio.ActiveProfile;
        // The control port is read before the second start; an equal port afterwards shows the
        // listener was not rebound.
        var port = app.Host.Control!.BoundPort;
        app.Studio.Start();
        await app.Host.StartAsync();
        Assert.Same(profile, app.Studio.ActiveProfile);
        Assert.Equal(port, app.Host.Control.BoundPort);
    }

    [Fact]
    public async Task Removing_the_active_scene_hands_over_to_the_auto_scene_and_drops_links_to_it()
    {
        await using var app = new AppFixture();
        var gone = app.Studio.AddScene("Gone");
        var other = app.Studio.AddScene("Other");
        other.NextSceneId = gone.Id;
        other.FallbackSceneId = gone.Id;
        app.Studio.ActivateScene(gone.Id);

        // Removing the active scene makes the auto scene active and clears every NextSceneId and
        // FallbackSceneId that pointed at it. The auto scene itself cannot be removed.
        Assert.True(app.Studio.RemoveScene(gone.Id));
        Assert.True(app.Studio.ActiveScene!.IsAutoScene);
        Assert.Null(other.NextSceneId);
        Assert.Null(other.FallbackSceneId);
        Assert.False(app.Studio.RemoveScene(app.Studio.ActiveScene.Id));
    }

    [Fact]
    public async Task Saving_the_loaded_profile_forks_a_modified_copy_once()
    {
        await using var app = new AppFixture();
        var loaded = app.Studio.ActiveProfile!;
        // The first save forks the loaded profile into a copy named "<name> - Modified" and makes
        // it active. The second save writes to that copy, with the same Id, instead of forking
        // again.
        var first = app.Studio.SaveProfile()!;
        var second = app.Studio.SaveProfile()!;

        Assert.Equal(loaded.Name + " - Modified", first.Name);
        Assert.Equal(first.Id, second.Id);
        Assert.Equal(first.Id, app.Studio.ActiveProfile!.Id);
    }

    [Fact]
    public async Task Each_loaded_profile_brings_its_own_action_schedule()
    {
        await using var app = await AppFixture.StartedAsync();
        var s = app.Studio;
        var first = s.ActiveProfile!.Id;
        s.Schedule.ScheduleCut(Guid.NewGuid(), DateTime.UtcNow.AddHours(1));
        s.Schedule.ScheduleCut(Guid.NewGuid(), DateTime.UtcNow.AddHours(2));

        // A new blank profile starts with an empty schedule. ActionSchedule follows the active
        // profile's schedule, and switching back restores the first profile's two cuts.
        s.CreateBlankProfile();
        Assert.Empty(s.Schedule.Items);
        s.Schedule.ScheduleCut(Guid.NewGuid(), DateTime.UtcNow.AddHours(1));
        Assert.Single(s.ActionSchedule);
        Assert.True(s.SwitchToProfile(first));
        Assert.Equal(2, s.Schedule.Items.Count);
    }

    [Fact]
    public async Task A_profile_without_an_auto_scene_is_given_one_on_load()
    {
        await using var app = new AppFixture();
        var bare = new PelvaLia.Core.Profiles.Profile { Name = "Bare" };
        bare.Scenes.Add(PelvaLia.Core.Models.StudioScene.Create("Only"));

        // Loading adds an auto scene, keeps the profile's own scene, and sets an active scene.
        app.Studio.LoadProfile(bare);
        Assert.Contains(app.Studio.Scenes, s => s.IsAutoScene);
        Assert.Contains(app.Studio.Scenes, s => s.Name == "Only");
        Assert.NotNull(app.Studio.ActiveScene);
    }

    [Fact]
    public async Task A_corrupt_settings_file_is_set_aside_and_the_last_good_one_restored()
    {
        await using var app = new AppFixture();
        app.Studio.Settings.PerformanceMode = true;
        app.Studio.SettingsStore.Save();
        // A fresh store loads the good file before it is corrupted. The next load returns the
        // earlier value, and a further load reads it too, so the restore is kept on disk.
        new SettingsStore(app.Paths).Load();
        File.WriteAllText(app.Paths.SettingsFile, "{ not json");

        var restored = new SettingsStore(app.Paths).Load();
        Assert.True(restored.PerformanceMode);
        Assert.True(new SettingsStore(app.Paths).Load().PerformanceMode);
    }

    [Fact]
    public async Task Sports_event_settings_keep_the_keys_they_do_not_know_through_a_read_and_a_save()
    {
        await using var app = new AppFixture();
        // "later" is a key the sports settings don't model; it must survive both the typed read
        // and FlushSportsSettings.
        app.Studio.Settings.SportsEvent = System.Text.Json.JsonDocument.Parse("""{"tickerCount":5,"later":{"on":true}}""").RootElement;

        Assert.Equal(5, app.Studio.SportsEventSettings.TickerCount);
        app.Studio.FlushSportsSettings();
        Assert.True(app.Studio.Settings.SportsEvent!.Value.GetProperty("later").GetProperty("on").GetBoolean());
    }

    [Fact]
    public async Task Factory_reset_backs_up_then_clears_settings_and_opens_a_fresh_profile()
    {
        await using var app = new AppFixture();
        app.Studio.SettingsStore.Save();
        // The reset returns a backup folder holding settings.json and removes the live settings
        // file. A fresh ProfileStore then resolves the reset profile, and backing up an empty data
        // folder returns null.
        var backup = FactoryResetModel.Run(app.Paths, app.Preferences, new DateTime(2026, 1, 2, 3, 4, 5));

        Assert.NotNull(backup);
        Assert.True(File.Exists(Path.Combine(backup!, "settings.json")));
        Assert.False(File.Exists(app.Paths.SettingsFile));
        var store = new PelvaLia.Core.Profiles.ProfileStore(app.Paths, app.Preferences);
        store.LoadProfiles();
        Assert.Equal(FactoryResetModel.ProfileName, store.ResolveInitialProfile().Name);
        Assert.Null(FactoryResetModel.Backup(new AppPaths(Path.Combine(app.Dir, "empty")), DateTime.Now));
    }
}
