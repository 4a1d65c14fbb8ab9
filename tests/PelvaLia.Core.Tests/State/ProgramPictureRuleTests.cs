/*
 * Checks rules of the program picture through the studio and the AppFixture control helpers (Call,
 * Result, Error and Ok, imported statically). In the trial, overlay layers are built and searched
 * by overlay id, so a scripture overlay can be shown to draw nothing beside a visible lower third.
 * A score ticker gets no line while the scoreboard's pack is locked. An overlay toggle's answer is
 * compared with the overlay list, scene shortcuts are followed through reserved keys and a save
 * and reload of the profile, and a scene's activation is refused with the same reason by the
 * control API and the scenes panel.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Sports;
using static PelvaLia.Core.Tests.AppFixture;

namespace PelvaLia.Core.Tests.State;

/// <summary>The program picture's rules under jobs 8 and 9: what the overlays draw in the trial, what the
/// overlay list reports, the keys scenes are given, and the picture check before a scene goes live.</summary>
public class ProgramPictureRuleTests
{
    [Fact]
    public async Task In_the_trial_a_scripture_overlay_is_not_drawn_while_a_lower_third_beside_it_is()
    {
        await using var app = await StartedAsync();
        var scene = app.Studio.AddScene("Service");
        // The new scene is made active, so the overlays added next sit on the program scene.
        app.Studio.ActivateScene(scene.Id);
        var lower = app.Studio.AddOverlayToScene(scene, app.Studio.AddOverlay(OverlayFactory.LowerThird("Speaker", "Ada Lovelace")));
        var verse = app.Studio.AddOverlayToScene(scene, app.Studio.AddOverlay(OverlayFactory.Scripture("John 3:16")));

        // All layers of all zones are flattened into content keys; an overlay is found by its id
        // in "N" form, 32 hex digits without hyphens, inside a key.
        var keys = app.Studio.BuildOverlayLayers(scene, 1920, 1080, 1).Scene.SelectMany(z => z.Layers).Select(l => l.ContentKey).ToList();
        Assert.Contains(keys, k => k.Contains(lower.Id.ToString("N")));
        // The scripture overlay contributes no layer at all, while the lower third built in the
        // same pass does.
        Assert.DoesNotContain(keys, k => k.Contains(verse.Id.ToString("N")));
    }

    [Fact]
    public async Task In_the_trial_a_score_ticker_carries_no_line_of_the_studios_scoreboard()
    {
        // The fixture is not started; only the view models, the layer build and OverlayEnv are
        // used.
        await using var app = new AppFixture();
        var ticker = new SportsTickerViewModel(app.Studio).Create();
        // Adds 3 to the first side, so the board holds a score that a ticker could show.
        new SportsScoreboardViewModel(app.Studio).Add(ScoreSide.First, 3);
        app.Studio.BuildOverlayLayers(app.Studio.ActiveScene, 1920, 1080, 1);

        // What the engine reads for a ticker: the scoreboard's pack is locked in the trial, so no score line.
        var env = app.Studio.OverlayEnv;
        Assert.Null(env.ScoreLine());
        // With no score line and no sponsor lines, the ticker engine produces no text at all.
        Assert.Empty(TickerEngine.Texts(ticker.TickerSettings!, env.ScoreLine(), env.SponsorLines()));
    }

    [Fact]
    public async Task The_overlay_list_reports_the_visibility_a_toggle_answered()
    {
        await using var app = await StartedAsync();
        // The overlay starts hidden, so a single toggle must turn it visible.
        app.Studio.AddOverlayToScene(app.Studio.ActiveScene!, app.Studio.AddOverlay(OverlayFactory.LowerThird("Speaker")), visible: false);

        var toggled = await app.Call("overlay_toggle", new JsonObject { ["overlay"] = "Speaker" });
        var listed = (JsonArray)Result(await app.Call("overlays"), "overlays")!;
        Assert.True((bool)Result(toggled, "isVisible")!);
        // The list is read after the toggle, and both must agree that the overlay is visible.
        Assert.True((bool)listed.Single(o => (string?)o!["name"] == "Speaker")!["isVisible"]!);
    }

    [Fact]
    public async Task Scene_keys_avoid_the_keys_a_profile_load_clears_and_outlast_a_reload()
    {
        await using var app = await StartedAsync();
        var rail = new SceneSlotsViewModel(app.Studio);
        var first = rail.CreateScene();
        var second = rail.CreateScene();
        // The first two new scenes get E and F; the assertion shows earlier letters are passed
        // over.
        Assert.Equal(("E", "F"), (first.KeyboardShortcut, second.KeyboardShortcut));
        // The control API's next suggestion continues the same sequence with G.
        Assert.Equal("G", (string?)Result(await app.Call("scene_next_shortcut"), "shortcut"));

        // A reserved key is refused where a key is set, and the scene keeps its own.
        Assert.Equal("shortcut_taken", Error(await app.Call("scene_shortcut", new JsonObject { ["scene"] = first.Name, ["shortcut"] = "b" })));
        Assert.False(new SceneSettingsViewModel(app.Studio, second).SetShortcut("3"));
        // "q" is accepted and is read back as "Q" after the reload.
        Assert.True(Ok(await app.Call("scene_shortcut", new JsonObject { ["scene"] = first.Name, ["shortcut"] = "q" })));

        Assert.True(Ok(await app.Call("profile_save")));
        // A fresh store reads the saved profiles from disk, so the keys checked below come from
        // the file and not from memory.
        var store = new ProfileStore(app.Paths, app.Preferences);
        store.LoadProfiles();
        app.Studio.LoadProfile(store.ResolveInitialProfile());
        Assert.Equal("Q", app.Studio.Scenes.Single(s => s.Name == first.Name).KeyboardShortcut);
        // The scene that was never changed keeps its F through the save and the load.
        Assert.Equal("F", app.Studio.Scenes.Single(s => s.Name == second.Name).KeyboardShortcut);
    }

    [Fact]
    public async Task The_scenes_panel_refuses_a_scene_without_a_picture_with_the_control_apis_reason()
    {
        await using var app = await StartedAsync();
        // A new id that nothing supplies, so Stage holds a source but has no picture.
        var camera = Guid.NewGuid();
        var stage = app.Studio.AddScene("Stage");
        app.Studio.ActivateScene(stage.Id);
        Assert.True(Ok(await app.Call("scene_add_source", new JsonObject { ["camera"] = camera.ToString() })));
        var auto = app.Studio.Scenes.Single(s => s.IsAutoScene);
        // Switching to the auto scene leaves Stage off air, so the check below is about activating
        // it.
        app.Studio.ActivateScene(auto.Id);

        var reason = (string?)Result(await app.Call("scene_can_activate", new JsonObject { ["scene"] = "Stage" }), "reason");
        var panel = new ScenesPaneViewModel(app.Studio);
        Assert.False(string.IsNullOrEmpty(reason));
        // The panel returns the control API's reason word for word and does not switch scenes.
        Assert.Equal(reason, panel.Activate(stage.Id));
        Assert.Equal(auto.Id, app.Studio.ActiveScene!.Id);
    }
}
