/*
 * Drives each job end to end through the Core as the app wires it. Most tests start an AppFixture
 * with StartedAsync when the control server must be listening. They send control methods with
 * Call, read the reply envelope through Ok, Result and Error, and then check the Studio state or a
 * file on disk that the call should have changed. Tests that need no running server build a bare
 * AppFixture and work with view models or services directly. Each test owns its fixture and
 * disposes it, so the only state shared between tests is the static L10n locale, which Job05 puts
 * back.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Control;
using PelvaLia.Core.Licensing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using static PelvaLia.Core.Tests.AppFixture;

namespace PelvaLia.Core.Tests.Jobs;

/// <summary>One short test for each job of JOBS.md, through the Core as AppHost.Create joins it.</summary>
public class JobTests
{
    /// <summary>
    /// Builds a control parameter object from key/value pairs in the order given. A repeated key
    /// keeps its last value, because the indexer overwrites it.
    /// </summary>
    static JsonObject P(params (string Key, JsonNode? Value)[] fields)
    {
        var o = new JsonObject();
        foreach (var (k, v) in fields) o[k] = v;
        return o;
    }

    [Fact]
    public async Task Job01_studio_starts_from_an_empty_folder_serves_and_shuts_down_cleanly()
    {
        // This uses a plain var rather than await using, because the host must be disposed on its
        // own first so the test can see the listener stop.
        var app = await StartedAsync();
        Assert.True(app.Studio.IsStarted);
        Assert.NotNull(app.Studio.ActiveProfile);
        Assert.Same(app.Studio, app.Shell.Studio);
        Assert.True(app.Host.Control!.IsListening);
        Assert.True(Ok(await app.Route(new JsonObject { ["method"] = "ping" })));

        // Disposing only the host must close the control listener. The fixture is disposed
        // afterwards to clean up everything else.
        await app.Host.DisposeAsync();
        Assert.False(app.Host.Control.IsListening);
        await app.DisposeAsync();
    }

    [Fact]
    public async Task Job02_fresh_install_runs_the_trial_owns_no_pack_and_refuses_a_bad_key()
    {
        // The fixture is not started, so this reads the licence exactly as it stands right after
        // construction.
        await using var app = new AppFixture();
        Assert.Equal(LicenseState.Trial, app.License.State);
        Assert.True(app.License.IsUsable);
        Assert.False(app.Unlocked("sports"));

        // A key with the wrong shape must fail with a message and leave the trial state untouched.
        var result = app.License.Activate("not-a-key");
        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Message));
        Assert.Equal(LicenseState.Trial, app.License.State);
        // With no key activated, a refresh has nothing to ask for and returns null.
        Assert.Null(await app.License.RefreshNowAsync());
    }

    [Fact]
    public async Task Job03_a_setting_changed_on_the_control_api_is_saved_to_the_settings_file()
    {
        await using var app = await StartedAsync();
        // performance_mode changes only the live settings. settings_save is what writes them out.
        Assert.True(Ok(await app.Call("performance_mode", P(("enabled", true)))));
        Assert.True(Ok(await app.Call("settings_save")));

        Assert.True((bool)Result(await app.Call("settings_get"), "performanceMode")!);
        // A fresh SettingsStore reads from disk, so this proves the value reached the file and not
        // just memory.
        var reread = new SettingsStore(app.Paths).Load();
        Assert.True(reread.PerformanceMode);
    }

    [Fact]
    public async Task Job04_a_saved_profile_brings_its_scenes_back()
    {
        await using var app = await StartedAsync();
        var scene = app.Studio.AddScene("Interview");
        Assert.True(Ok(await app.Call("profile_save")));
        // The scene is removed from the live studio after saving, so only the profile file can
        // bring it back.
        app.Studio.RemoveScene(scene.Id);

        // A new ProfileStore over the same paths reloads from disk instead of reusing the studio's
        // in-memory profile.
        var store = new PelvaLia.Core.Profiles.ProfileStore(app.Paths, app.Preferences);
        store.LoadProfiles();
        app.Studio.LoadProfile(store.ResolveInitialProfile());
        Assert.Contains(app.Studio.Scenes, s => s.Name == "Interview");
    }

    [Fact]
    public async Task Job05_a_chosen_language_is_kept_sets_the_lookup_chain_and_rebuilds_the_views()
    {
        await using var app = new AppFixture();
        // L10n is static and shared by every test, so the previous locale is captured here and
        // restored in finally.
        var before = L10n.Locale;
        var rebuilt = 0;
        // Counting Router.Changed proves that Invalidate rebuilds the views exactly once.
        app.Shell.Router.Changed += () => rebuilt++;
        try
        {
            // What AppHost.SetLanguage does: store the choice, switch the locale, rebuild the views.
            app.Preferences.SetString("appLanguage", "fr-CA");
            L10n.SetLocale(app.Preferences.GetString("appLanguage"));
            app.Shell.Router.Invalidate();

            Assert.Equal("fr-CA", L10n.Locale);
            // The lookup chain for fr-CA tries the regional form first and then the bare language.
            Assert.Equal(new[] { "fr-CA", "fr" }, L10n.Chain(L10n.Locale));
            Assert.Equal(1, rebuilt);
            // The expected value for Cancel is the key text itself.
            Assert.Equal("Cancel", L10n.Get("Cancel"));
            // A separate JsonFilePreferences over preferences.json proves the choice was written
            // to the file.
            Assert.Equal("fr-CA", new PelvaLia.Core.Platform.JsonFilePreferences(Path.Combine(app.Dir, "preferences.json")).GetString("appLanguage"));
        }
        finally { L10n.SetLocale(before); }
    }

    [Fact]
    public async Task Job06_a_remembered_camera_joins_the_camera_list_and_discovery_runs()
    {
        await using var app = await StartedAsync();
        var id = Guid.NewGuid();
        // The camera is written straight into settings as if it had been remembered from an
        // earlier run. RebuildCameras then merges it into the camera list.
        app.Studio.Settings.SourceGroups[id] = CameraGroup.GroupA;
        app.Studio.Settings.SavedSourceNames[id] = "Desk cam";
        app.Studio.RebuildCameras();

        Assert.Contains(app.Studio.Cameras, c => c.Id == id && c.Group == CameraGroup.GroupA);
        Assert.True((bool)Result(await app.Call("camera_discovery"), "discovering")!);
        Assert.True((bool)Result(await app.Call("camera_refresh"), "refreshed")!);
    }

    [Fact]
    public async Task Job07_cut_to_a_group_and_go_to_the_fallback_screen()
    {
        await using var app = await StartedAsync();
        var camera = Guid.NewGuid();
        // The camera is put in group B and marked always available, so the cut has a target. The
        // lower-case "b" in the request is answered as "B".
        app.Studio.AssignCamera(camera, CameraGroup.GroupB);
        app.Studio.Settings.AlwaysAvailableSources[camera] = true;
        Assert.Equal("B", (string?)Result(await app.Call("cut_to_group", P(("group", "b"))), "group"));

        // The immediate flag leaves the fallback machine in DefaultScreen as soon as the call
        // returns.
        Assert.True(Ok(await app.Call("fallback_now", P(("immediate", true)))));
        Assert.Equal(FallbackPhase.DefaultScreen, app.Studio.Fallback.Phase);
    }

    [Fact]
    public async Task Job08_a_scene_is_renamed_activated_and_deleted()
    {
        await using var app = await StartedAsync();
        app.Studio.AddScene("Interview");

        // Scenes are addressed by name in every call: first the old name, then the new one.
        Assert.True(Ok(await app.Call("scene_rename", P(("scene", "Interview"), ("name", "Panel")))));
        Assert.True(Ok(await app.Call("scene_activate", P(("scene", "Panel")))));
        Assert.Equal("Panel", app.Studio.ActiveScene!.Name);
        Assert.True(Ok(await app.Call("scene_delete", P(("scene", "Panel")))));
        Assert.DoesNotContain(app.Studio.Scenes, s => s.Name == "Panel");
    }

    [Fact]
    public async Task Job09_a_lower_third_gets_its_text_and_is_shown()
    {
        await using var app = await StartedAsync();
        var lower = app.Studio.AddOverlay(OverlayFactory.LowerThird("Speaker"));

        // The overlay is found by its name, and the primary text lands on the same model object
        // that AddOverlay returned.
        Assert.True(Ok(await app.Call("overlay_text", P(("overlay", "Speaker"), ("primary", "Ada Lovelace")))));
        Assert.Equal("Ada Lovelace", lower.PrimaryText);
        var shown = await app.Call("overlay_toggle", P(("overlay", "Speaker")));
        Assert.True(Ok(shown));
        // The reply is compared with the model's IsVisible rather than with a constant, so the
        // reply must mirror the overlay's real state.
        Assert.Equal(lower.IsVisible, (bool)Result(shown, "isVisible")!);
    }

    [Fact]
    public async Task Job10_effects_are_refused_without_their_pack()
    {
        await using var app = await StartedAsync();
        // A fixture owns no pack, so every effect method answers with the error code locked.
        Assert.Equal("locked", Error(await app.Call("punch_in")));
        Assert.Equal("locked", Error(await app.Call("impact_flash")));
        Assert.Equal("locked", Error(await app.Call("cinematic_crash_zoom")));
    }

    [Fact]
    public async Task Job11_ptz_commands_need_a_known_camera_and_the_ptz_engine()
    {
        await using var app = await StartedAsync();
        // No camera is named "Nowhere", so the call fails with unknown_camera. The second call,
        // which needs the PTZ engine, is unavailable here.
        var reply = await app.Call("ptz", P(("action", "move"), ("camera", "Nowhere"), ("pan", 0.5)));
        Assert.Equal("unknown_camera", Error(reply));
        Assert.Equal("unavailable", Error(await app.Call("ptz_capability_pending")));
    }

    [Fact]
    public async Task Job12_the_built_in_camera_movements_are_listed()
    {
        await using var app = await StartedAsync();
        var list = (JsonArray)Result(await app.Call("movements"), "movements")!;
        Assert.NotEmpty(list);
        // Every listed movement must carry a non-empty name.
        Assert.All(list, m => Assert.False(string.IsNullOrEmpty((string?)m!["name"])));
    }

    [Fact]
    public async Task Job13_follow_the_play_needs_a_camera_with_ptz()
    {
        await using var app = await StartedAsync();
        // With no camera parameter, the control call fails as unknown_camera. Calling the engine
        // directly with a random id returns its refusal text.
        Assert.Equal("unknown_camera", Error(await app.Call("court_tracking", P(("action", "start")))));
        Assert.Equal("This camera has no PTZ control.", app.Studio.CourtTracking.Start(Guid.NewGuid()));
    }

    [Fact]
    public async Task Job14_the_auto_switcher_of_the_auto_scene_pauses_and_resumes()
    {
        await using var app = await StartedAsync();
        // The reply's paused flag follows each action: true after pause, false after resume.
        Assert.True((bool)Result(await app.Call("autoswitcher", P(("action", "pause"))), "paused")!);
        Assert.False((bool)Result(await app.Call("autoswitcher", P(("action", "resume"))), "paused")!);
    }

    [Fact]
    public async Task Job15_master_volume_and_broadcast_mute_reach_the_mixer()
    {
        await using var app = await StartedAsync();
        Assert.True(Ok(await app.Call("audio_master_volume", P(("level", 0.5)))));
        // The level set over the API is read back both from audio_status and from
        // Settings.MasterVolume, a float, compared to three decimals.
        Assert.Equal(0.5, (double)Result(await app.Call("audio_status"), "masterVolume")!, 3);
        Assert.Equal(0.5f, app.Studio.Settings.MasterVolume, 3);

        // Muting the broadcast sets BroadcastMuted but leaves the stored master volume at 0.5.
        Assert.True((bool)Result(await app.Call("audio_mute", P(("muted", true))), "broadcastMuted")!);
        Assert.True(app.Studio.BroadcastMuted);
        Assert.Equal(0.5f, app.Studio.Settings.MasterVolume, 3);
    }

    [Fact]
    public async Task Job16_walkie_talkie_without_audio_is_unavailable_and_stop_is_harmless()
    {
        await using var app = await StartedAsync();
        Assert.NotNull(app.Studio.Companion);
        // The companion link exists, but starting walkie-talkie needs audio, so the call is
        // unavailable. Stopping still answers with transmitting false.
        Assert.Equal("unavailable", Error(await app.Call("walkie_start", P(("camera", "Phone")))));
        Assert.False((bool)Result(await app.Call("walkie_stop"), "transmitting")!);
    }

    [Fact]
    public async Task Job17_the_recording_resolution_reaches_the_config_handed_to_the_recorder()
    {
        await using var app = await StartedAsync();
        // Choosing 2160p is answered with the hevc codec. Starting a recording is unavailable in
        // tests, so the config the recorder would receive is built directly below.
        Assert.Equal("hevc", (string?)Result(await app.Call("recording_resolution", P(("resolution", "2160p"))), "codec"));
        Assert.Equal("unavailable", Error(await app.Call("record", P(("action", "start")))));
        app.Studio.Settings.RecordingDirectory = Path.Combine(app.Dir, "Takes");

        // proResUnlocked follows the isoRecording pack. The other flags are off and the name maps
        // are empty, so only settings shape the config.
        var config = PelvaLia.Core.Recording.RecordingConfigFactory.From(app.Studio.Settings,
            PelvaLia.Core.Recording.RecordingConfigFactory.ResolveDirectory(app.Studio.Settings),
            proResUnlocked: app.Unlocked("isoRecording"), dualProgramActive: false, cleanFeedEnabled: false,
            new Dictionary<string, string>(), Array.Empty<string>(), new Dictionary<string, string>());
        Assert.Equal(ProgramRecordingResolution.Uhd2160, config.Resolution);
        Assert.Equal(Path.Combine(app.Dir, "Takes"), config.OutputDirectory);
        // With these inputs, SyncManifest comes out false.
        Assert.False(config.SyncManifest);
    }

    [Fact]
    public async Task Job18_stream_settings_reach_the_config_handed_to_the_encoder()
    {
        await using var app = await StartedAsync();
        Assert.True(Ok(await app.Call("stream_size", P(("size", "High")))));
        // The frame rate is sent as display text, "25 fps", and must reach the encoder config as
        // the number 25.
        Assert.True(Ok(await app.Call("stream_frame_rate", P(("frameRate", "25 fps")))));
        Assert.Equal("High", (string?)Result(await app.Call("stream_settings"), "size"));
        Assert.Equal("unavailable", Error(await app.Call("broadcast", P(("action", "start")))));

        // Starting a broadcast is unavailable in tests, so the encoder config is built straight
        // from the settings that the stream calls changed.
        var config = PelvaLia.Core.Recording.BroadcastConfigFactory.From(app.Studio.Settings);
        Assert.Equal(StreamSize.High, config.Size);
        Assert.Equal(25, config.Fps);
    }

    [Fact]
    public async Task Job19_ndi_output_resolution_is_stored_and_virtual_camera_starts_off()
    {
        await using var app = await StartedAsync();
        Assert.True(Ok(await app.Call("ndi_output_resolution", P(("resolution", "720p")))));
        // The NDI resolution is kept as its text value, "720p", in the settings reply.
        Assert.Equal("720p", (string?)Result(await app.Call("settings_get"), "ndiOutputResolution"));
        Assert.False((bool)Result(await app.Call("virtual_camera_state"), "enabled")!);
    }

    [Fact]
    public void Job20_a_recognized_sentence_is_committed_as_a_caption_line_masked_when_asked()
    {
        // The captions engine runs without an app: a session is begun and then fed recognizer
        // results.
        var captions = new PelvaLia.Core.Captions.CaptionsEngineCore();
        captions.Settings.FiltersProfanity = true;
        var session = captions.BeginSession();

        // A final result with profanity filtering on is committed as one line. The now value, 1,
        // is its timestamp.
        var result = captions.OnRecognition(session, "well shit that was loud", null, isFinal: true, now: 1);
        Assert.True(result.Accepted);
        var line = Assert.Single(captions.CommittedLines);
        // The masked line keeps the words around the profanity, "well " at the start, but the word
        // itself is gone.
        Assert.StartsWith("well ", line);
        Assert.DoesNotContain("shit", line);
    }

    [Fact]
    public async Task Job21_a_guest_invite_is_made_through_the_guest_server()
    {
        await using var app = new AppFixture();
        // The local server answers every request with this JSON and records each request's path
        // and authorization header.
        using var broker = new LocalHttpServer(_ => "{\"url\":\"https://guests.test/join/abc\"}");
        var guests = new PelvaLia.Core.ViewModels.Guests.GuestsPanelViewModel(app.Studio);
        // The broker URL and studio key point the guests client at the local server.
        app.Studio.Guests.BrokerBaseUrl = broker.Url;
        app.Studio.Guests.StudioKey = "studio-key";

        Assert.Equal("https://guests.test/join/abc", await guests.InviteAsync());
        Assert.False(guests.MessageIsError);
        Assert.Contains("/invite", broker.Paths);
        // The studio key is sent as a bearer token on the invite request.
        Assert.Equal("Bearer studio-key", broker.Authorizations.Single());
    }

    [Fact]
    public async Task Job22_a_remote_producer_is_held_to_its_grants()
    {
        await using var app = await StartedAsync();
        Assert.NotNull(app.Host.RemoteProducers);
        // The producer is granted only fallback_now. next_camera is outside the grants and is
        // refused, and request_control with null grants is refused as well.
        var grants = new HashSet<string> { "fallback_now" };
        Assert.True(Ok(await app.Host.Control!.ExecuteRemoteProducerAsync("fallback_now", new JsonObject(), "Kim", grants)));
        Assert.Equal("not_permitted", Error(await app.Host.Control.ExecuteRemoteProducerAsync("next_camera", new JsonObject(), "Kim", grants)));
        Assert.Equal("not_permitted", Error(await app.Host.Control.ExecuteRemoteProducerAsync("request_control", new JsonObject(), "Kim", null)));
    }

    [Fact]
    public async Task Job23_companion_link_starts_and_lists_no_phone_yet()
    {
        await using var app = await StartedAsync();
        var reply = await app.Call("companion_cameras");
        // No phone has connected yet, so the list is empty. A policy call that names no known
        // phone fails with unknown_companion.
        Assert.Empty((JsonArray)Result(reply, "companions")!);
        Assert.Equal("unknown_companion", Error(await app.Call("companion_policy_set", P(("storage", "phone")))));
    }

    [Fact]
    public async Task Job24_control_api_answers_over_loopback_and_wants_a_session()
    {
        await using var app = await StartedAsync();
        // This is a real HTTP client on loopback at the port the control server bound, so the
        // whole HTTP path is exercised.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{app.Host.Control!.BoundPort}/") };
        async Task<JsonObject> Post(string method)
        {
            // The body is the same method envelope that Route takes, posted as application/json.
            var content = new StringContent(new JsonObject { ["method"] = method }.ToJsonString());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var response = await http.PostAsync("", content);
            return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
        }
        Assert.True(Ok(await Post("ping")));
        // ping answers without a session, but fallback_now over plain HTTP wants an approved
        // session and fails with needs_approval.
        Assert.Equal("needs_approval", Error(await Post("fallback_now")));
    }

    [Fact]
    public async Task Job25_the_scoreboard_is_refused_without_the_sports_pack()
    {
        await using var app = await StartedAsync();
        // Without the sports pack, both changing the score and reading its status are locked.
        Assert.Equal("locked", Error(await app.Call("sports_score", P(("side", "first"), ("add", 3)))));
        Assert.Equal("locked", Error(await app.Call("sports_scoreboard_status")));
    }

    [Fact]
    public async Task Job26_a_scripture_reference_is_shown_from_the_bible_text_on_this_pc()
    {
        await using var app = await StartedAsync();
        Directory.CreateDirectory(Path.Combine(app.Dir, "Bibles"));
        // Each line of a Bible text is "abbreviation chapter:verse|text". The file name, KJV,
        // becomes the version name.
        File.WriteAllText(Path.Combine(app.Dir, "Bibles", "KJV.txt"),
            "Joh 3:16|For God so loved the world\nJoh 3:17|For God sent not his Son into the world to condemn the world\n");

        // The lower-case "john 3:16-17" is normalised to "John 3:16-17", and the version comes
        // from the only file present.
        var shown = await app.Call("scripture_reference", P(("reference", "john 3:16-17")));
        Assert.Equal(("John 3:16-17", "KJV"), ((string?)Result(shown, "reference"), (string?)Result(shown, "version")));
        // A known book whose verse is not in the file fails as no_text. A book that cannot be read
        // fails as unknown_reference.
        Assert.Equal("no_text", Error(await app.Call("scripture_reference", P(("reference", "John 3:18")))));
        Assert.Equal("unknown_reference", Error(await app.Call("scripture_reference", P(("reference", "Nothing 99")))));
    }

    [Fact]
    public async Task Job27_the_ministry_pane_is_locked_in_the_trial_and_says_when_there_is_no_transcript()
    {
        await using var app = new AppFixture();
        // The pane takes app.Unlocked as its gate, and in the trial the ministry pack is not
        // owned.
        var ministry = new PelvaLia.Core.ViewModels.Ministry.MinistryPaneViewModel(app.Studio, app.Unlocked);
        Assert.False(ministry.Unlocked);

        // With no transcript on disk, LoadLatest returns false, sets the message, and builds no
        // sheet.
        Assert.False(ministry.LoadLatest());
        Assert.Equal("No transcript found.", ministry.LastError);
        Assert.False(ministry.HasSheet);
    }

    [Fact]
    public async Task Job28_the_clapper_slate_is_refused_without_the_pack()
    {
        await using var app = await StartedAsync();
        Assert.Equal("locked", Error(await app.Call("cinematic_slate", P(("scene", "12A")))));
        // The teleprompter pack is not owned in a fresh fixture either.
        Assert.False(app.Unlocked("teleprompter"));
    }

    [Fact]
    public async Task Job29_the_coach_suggests_a_first_lesson_and_remembers_not_now()
    {
        await using var app = new AppFixture();
        // The session reads and writes the same preferences as the app. Facts come from a factory,
        // and packs are checked through app.Unlocked.
        var coach = new PelvaLia.Core.Coach.CoachSession(app.Preferences, () => new PelvaLia.Core.Coach.CoachFacts(), app.Unlocked);
        Assert.NotNull(coach.Suggestion());
        coach.Begin();
        Assert.NotNull(coach.Stage);

        Assert.Null(coach.StepText("no-such-lesson"));
        // NotNow ends the lesson and is kept in preferences, so a second session over the same
        // preferences starts disabled.
        coach.NotNow();
        Assert.Null(coach.Stage);
        Assert.False(new PelvaLia.Core.Coach.CoachSession(app.Preferences, () => new PelvaLia.Core.Coach.CoachFacts()).Enabled);
    }

    [Fact]
    public async Task Job30_a_fresh_studio_checklist_needs_attention_and_a_skip_is_kept()
    {
        await using var app = await StartedAsync();
        // A started studio has no audio source or stream set up, so the checklist is not all
        // ready. The scripture auto-display step is not listed for this fixture.
        var checklist = new PelvaLia.Core.ViewModels.GetReady.GetReadyChecklistViewModel(app.Studio, app.Unlocked);
        Assert.False(checklist.AllReady);
        Assert.DoesNotContain(checklist.Steps, s => s.Id == PelvaLia.Core.ViewModels.GetReady.GetReadyStepId.ScriptureAutoDisplay);

        // Toggling skip on AudioSource leaves Skipped empty, so that step cannot be skipped.
        // StreamingSetup can be.
        checklist.ToggleSkip(PelvaLia.Core.ViewModels.GetReady.GetReadyStepId.AudioSource);
        Assert.Empty(checklist.Skipped);
        checklist.ToggleSkip(PelvaLia.Core.ViewModels.GetReady.GetReadyStepId.StreamingSetup);
        Assert.Equal(PelvaLia.Core.ViewModels.GetReady.GetReadyStepStatus.ManuallySkipped,
            checklist.Steps.Single(s => s.Id == PelvaLia.Core.ViewModels.GetReady.GetReadyStepId.StreamingSetup).Status);
        // A second view model over the same studio sees the skip, so the skip is stored rather
        // than held in the first view model.
        Assert.Contains(new PelvaLia.Core.ViewModels.GetReady.GetReadyChecklistViewModel(app.Studio).Skipped,
            id => id == PelvaLia.Core.ViewModels.GetReady.GetReadyStepId.StreamingSetup);
        Assert.Equal("unavailable", Error(await app.Call("checklist_evaluate")));
    }

    [Fact]
    public async Task Job31_help_search_finds_topics_and_about_shows_the_version()
    {
        await using var app = new AppFixture();
        // Setting Query runs the search at once, and "camera" must match at least one topic.
        var help = new PelvaLia.Core.ViewModels.Help.HelpViewModel { Query = "camera" };
        Assert.NotEmpty(help.Results);
        Assert.Contains(BuildInfo.Version, app.Shell.VersionText);
    }

    [Fact]
    public async Task Job32_a_still_is_imported_archived_deleted_and_restored()
    {
        await using var app = new AppFixture();
        // Stills go to a folder inside the fixture's directory, so the import copies stay in the
        // test's temp area.
        app.Studio.Settings.StillsDirectory = Path.Combine(app.Dir, "Stills");
        var png = Path.Combine(app.Dir, "Logo.png");
        // A small file with a .png name gives the import something real to copy.
        File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var media = new PelvaLia.Core.ViewModels.Media.MediaPaneViewModel(app.Studio);

        // The path that does not exist is skipped, so only one still is imported and it becomes
        // the selection.
        Assert.Equal(1, media.Import(new[] { png, Path.Combine(app.Dir, "missing.png") }));
        var id = media.SelectedId!.Value;
        // The random id matches no still and is ignored, so one item is archived.
        Assert.Equal(1, media.Archive(new[] { id, Guid.NewGuid() }, Path.Combine(app.Dir, "Archive")));
        // Deleting leaves the list empty but keeps one restore available, which brings the still
        // back.
        media.Delete(id);
        Assert.Empty(media.Items);
        Assert.True(media.CanRestore);
        media.Restore();
        Assert.Single(media.Items);
    }

    [Fact]
    public async Task Job33_two_health_readings_draw_the_charts()
    {
        await using var app = new AppFixture();
        var charts = new PelvaLia.Core.ViewModels.Diagnostics.MetricsChartsViewModel(app.Studio.Metrics, app.Preferences);
        // The charts wait until the metrics history holds two readings, which the two Ticks
        // provide.
        Assert.True(charts.IsWaiting);
        app.Studio.Metrics.Tick();
        app.Studio.Metrics.Tick();

        Assert.False(charts.IsWaiting);
        Assert.NotEmpty(charts.Charts());
    }

    [Fact]
    public void Job34_pushed_text_from_the_suite_arrives_once()
    {
        // The receiver runs with default options and the system temp folder.
        var receiver = new PelvaLia.Core.Suite.PushedContentReceiver(new PelvaLia.Core.Suite.SuiteOptions(), Path.GetTempPath());
        var items = new List<PelvaLia.Core.Suite.PushedItem>();
        receiver.ItemReady += items.Add;
        var push = new Dictionary<string, string> { ["text"] = "Amazing grace", ["pushId"] = "p1" };

        // The same pushId is handled twice, and ItemReady fires only once.
        receiver.HandleText(push);
        receiver.HandleText(push);
        Assert.Equal("Amazing grace", Assert.Single(items).Text);
    }

    [Fact]
    public async Task Job35_a_newer_release_on_the_update_feed_is_offered()
    {
        await using var app = new AppFixture();
        // The handler answers every request with this feed. Version 99.0 is newer than the current
        // 1.0, so an update is offered.
        var feed = new MemoryHandler("{\"version\":\"99.0\",\"build\":\"1\",\"downloadURL\":\"https://example.test/PelvaLia.msi\"}");
        var updates = new PelvaLia.Core.Updates.DirectUpdateService(app.Preferences, feed, currentVersion: "1.0", currentBuild: "1",
            defaultFeedUrl: "https://updates.test/latest.json");

        await updates.CheckNowAsync();
        Assert.Equal(PelvaLia.Core.Updates.DirectUpdateStateKind.Available, updates.State.Kind);
        // The one request went to the default feed URL passed in.
        Assert.Equal("https://updates.test/latest.json", feed.Requested.Single());
    }

    [Fact]
    public async Task Job36_a_launch_verb_runs_through_the_control_api()
    {
        await using var app = await StartedAsync();
        app.Studio.AddScene("Panel");
        // The first argument is the program path. "--activate-scene Panel" becomes a single verb
        // carrying a control method and its parameters.
        var verbs = ShortcutVerbs.FromArguments(new[] { "PelvaLia.exe", "--activate-scene", "Panel" });
        var verb = Assert.Single(verbs);

        // The verb is sent through Call exactly like any control request, so launch verbs and the
        // API share one path.
        var reply = await app.Call(verb.Method!, verb.Params);
        Assert.Equal("Panel", (string?)Result(reply, "activated"));
        Assert.Equal("Panel", app.Studio.ActiveScene!.Name);
    }

    [Fact]
    public async Task Job37_a_stream_key_is_kept_in_the_secret_store_not_in_the_destinations_file()
    {
        await using var app = new AppFixture();
        // The stream key has spaces around it. It comes back trimmed and must never be written
        // into the destinations file.
        var youtube = new PelvaLia.Core.Streaming.StreamingDestination
        {
            Name = "Church", RtmpUrl = "rtmp://a.rtmp.youtube.com/live2", StreamKey = " abcd-1234 ",
        };
        app.Studio.SaveDestinations(new[] { youtube });

        // The file on disk must not contain the key, yet LoadDestinations returns it for the same
        // destination id.
        var file = File.ReadAllText(Path.Combine(app.Dir, "broadcast-destinations.json"));
        Assert.DoesNotContain("abcd-1234", file);
        Assert.Contains(app.Studio.LoadDestinations(), d => d.Id == youtube.Id && d.StreamKey == "abcd-1234");
    }
}
