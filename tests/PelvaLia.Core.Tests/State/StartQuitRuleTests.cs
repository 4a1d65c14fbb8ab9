/*
 * Checks how the studio host starts, quits and resets through AppFixture. A companion control port
 * already held by another listener must not block StartAsync, and the companion server is
 * advertised once that port frees. A quit before the pending autosave still writes the renamed
 * scene, which a fresh ProfileStore then reads back. A factory reset clears saved destinations and
 * also completes when no data folder exists, and the Confirmations setting decides how long a
 * transient notice stays. Each test builds its own fixture and disposes it with await using.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;
using static PelvaLia.Core.Tests.AppFixture;

namespace PelvaLia.Core.Tests.State;

/// <summary>The start with its companion port taken, the quit and factory reset that must keep or clear what the user set, and a saved setting that must act.</summary>
public class StartQuitRuleTests
{
    [Fact]
    public async Task A_taken_companion_port_does_not_hold_up_the_start_and_the_companion_server_is_advertised_once_the_port_frees()
    {
        // Port 0 lets the OS pick a free loopback port, and keeping this listener started is what
        // makes the companion port taken for the first half of the test.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            await using var app = new AppFixture();
            // Port 0 gives the host's own control server an OS-chosen port, so only the companion
            // port is contended. The 0.05-second step makes address-in-use retries fast enough for
            // the polling loop below.
            app.Studio.Settings.ControlServerPort = 0;
            app.Studio.Settings.CompanionControlRetryAddressInUseStepSeconds = 0.05;
            var port = ((IPEndPoint)taken.LocalEndpoint).Port;
            var advertised = new List<int>();
            // The advertiser factory records the port it is asked to advertise and returns null,
            // so the advertisement is observed without any real announcer.
            await using var host = new StudioHost(app.Studio, new StudioPlatform
            {
                Companion = new CompanionPlatform { ControlOptions = () => new CompanionControlServerOptions
                {
                    ControlPort = port, TlsPort = 0,
                    AdvertiserFactory = (_, _, advertisedPort, _) => { advertised.Add(advertisedPort); return null!; },
                } },
            });

            // The 30-second cap turns a start that waits on the taken port into a failure instead
            // of a hang.
            await host.StartAsync().WaitAsync(TimeSpan.FromSeconds(30));
            // The control server listens while the companion server is not running and nothing was
            // advertised, which shows the start went ahead without the port.
            Assert.False(app.Studio.Companion.Server.IsRunning);
            Assert.True(host.Control!.IsListening);
            Assert.Empty(advertised);

            // Releasing the port lets the retry succeed. The loop polls up to 200 times at 25 ms,
            // about 5 seconds, and stops at the first advertisement.
            taken.Stop();
            for (var i = 0; i < 200 && advertised.Count == 0; i++) await Task.Delay(25);
            Assert.True(app.Studio.Companion.Server.IsRunning);
            // Exactly one advertisement, for the port that was taken, shows the retry bound that
            // same port.
            Assert.Equal([port], advertised);
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public async Task A_quit_before_the_autosave_fires_keeps_the_edit_and_a_factory_reset_clears_the_destinations()
    {
        // ManualClock and ManualTimers keep the autosave timer from firing on its own, so the edit
        // is still pending when the host is disposed.
        await using var app = new AppFixture(new ManualClock(), new ManualTimers());
        await app.StartAsync();
        app.Studio.AddScene("Interview");
        app.Studio.AddScene("Wide");
        // A rename of a scene that does not exist is rejected with bad_params before the valid
        // rename runs.
        Assert.Equal("bad_params", Error(await app.Call("scene_rename", new JsonObject { ["scene"] = "Nowhere", ["name"] = "Panel" })));
        Assert.True(Ok(await app.Call("scene_rename", new JsonObject { ["scene"] = "Interview", ["name"] = "Panel" })));
        Assert.True(app.Studio.Profiles.AutosavePending);

        // Disposing the host is the quit. A new ProfileStore over the same paths sees "Panel" only
        // if the quit flushed the pending autosave.
        await app.Host.DisposeAsync();
        var saved = new ProfileStore(app.Paths, app.Preferences);
        saved.LoadProfiles();
        Assert.Contains(saved.ResolveInitialProfile().Scenes, s => s.Name == "Panel");

        // The destination is saved right before the reset, so its absence afterwards can only come
        // from the reset.
        app.Studio.SaveDestinations([new PelvaLia.Core.Streaming.StreamingDestination { Name = "Church", RtmpUrl = "rtmp://localhost/live" }]);
        FactoryResetModel.Run(app.Paths, app.Preferences, DateTime.Now);
        Assert.DoesNotContain(app.Studio.LoadDestinations(), d => d.Name == "Church");
    }

    [Fact]
    public async Task A_factory_reset_at_a_first_launch_with_no_data_folder_yet_completes()
    {
        await using var app = new AppFixture();
        // This subfolder is never created, so the paths and preferences point at directories that
        // do not exist yet, as at a first launch.
        var paths = new PelvaLia.Core.Platform.AppPaths(Path.Combine(app.Dir, "first"));
        var prefs = new PelvaLia.Core.Platform.JsonFilePreferences(Path.Combine(paths.AppDataDirectory, "preferences.json"));

        // Run returns null here because there is nothing to back up, and the reset must still
        // finish and leave a loadable profile.
        Assert.Null(FactoryResetModel.Run(paths, prefs, DateTime.Now));
        var store = new ProfileStore(paths, prefs);
        store.LoadProfiles();
        Assert.Equal(FactoryResetModel.ProfileName, store.ResolveInitialProfile().Name);
    }

    [Fact]
    public async Task A_notice_stays_on_screen_for_the_Confirmations_setting()
    {
        await using var app = await StartedAsync();
        // The value is set through the settings view model, and the shell must honour it: 0.5 s
        // against a 1.2 s wait leaves margin for timer delay.
        new GeneralSettingsViewModel(app.Studio, app.Shell.Level).ConfirmationSeconds = 0.5;
        app.Shell.ShowTransient("Saved");
        Assert.Equal("Saved", app.Shell.TransientMessage);

        await Task.Delay(TimeSpan.FromSeconds(1.2));
        // An empty string, not null, marks the cleared notice.
        Assert.Equal("", app.Shell.TransientMessage);
    }
}
