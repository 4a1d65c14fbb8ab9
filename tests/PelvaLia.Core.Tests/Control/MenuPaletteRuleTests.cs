/*
 * Builds scenes, a camera and an overlay in a studio and checks that palette rows, the mute chord,
 * the Fix-It card and the help menu each reach the command they name. The last test checks that no
 * two menu entries share a Windows shortcut.
 */
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.Tests.Control;

/// <summary>The menus, keys, Fix-It cards and palette reaching the commands they name.</summary>
public class MenuPaletteRuleTests
{
    [Fact]
    public async Task Palette_rows_activate_the_scene_put_the_camera_on_and_toggle_the_overlay()
    {
        await using var app = new AppFixture();
        var s = app.Studio;
        var interview = s.AddScene("Interview");
        var wide = s.AddScene("Wide");
        s.ActivateScene(wide.Id);
        // The camera exists only through its group and saved name in settings; RebuildCameras
        // turns those into a camera the palette can find by "Pulpit".
        var camera = Guid.NewGuid();
        s.Settings.SourceGroups[camera] = CameraGroup.GroupA;
        s.Settings.SavedSourceNames[camera] = "Pulpit cam";
        s.RebuildCameras();
        var lower = s.AddOverlay(OverlayFactory.LowerThird("Speaker"));
        // The placement starts hidden, so activating the overlay row must show it.
        var placement = s.AddOverlayToScene(interview, lower, visible: false);
        PaletteResult Row(string query, PaletteResultKind kind) =>
            app.Shell.SearchPalette(query).First(r => r.Kind == kind);

        app.Shell.Activate(Row("Interview", PaletteResultKind.Scene));
        Assert.Equal(interview.Id, s.ActiveSceneId);
        app.Shell.Activate(Row("Pulpit", PaletteResultKind.Camera));
        Assert.Equal(camera, s.CommandOverrideSourceId);
        // Activating the same camera row again clears the override, so the row toggles.
        app.Shell.Activate(Row("Pulpit", PaletteResultKind.Camera));
        Assert.Null(s.CommandOverrideSourceId);
        app.Shell.Activate(Row("Speaker", PaletteResultKind.Overlay));
        Assert.True(placement.IsVisible);

        // A row whose target is no longer an id changes nothing; settings hits open their pane.
        app.Shell.Activate(new PaletteResult(PaletteResultKind.Scene, "Wide", "Scene", "gone"));
        Assert.Equal(interview.Id, s.ActiveSceneId);
        // The setting row's Target is the pane id that TraySurface.Settings opens.
        var setting = Row("stream key", PaletteResultKind.Setting);
        app.Shell.Activate(setting);
        Assert.Equal(TraySurface.Settings(setting.Target), app.Shell.Tray.Current);
    }

    [Fact]
    public async Task The_mute_chord_and_the_fix_it_card_mute_and_bring_the_program_back()
    {
        await using var app = new AppFixture();
        var s = app.Studio;
        // As the audio mixer registers the menu's Mute (AudioMixerPanels).
        app.Shell.Router.Register("live.audio.mute", () => s.ToggleMenuMute(), null, () => s.MasterVolume <= 0f);
        // Starting at 0.8 lets the test see the mute drop it to 0 and the fix restore 0.8.
        s.SetMasterVolume(0.8f);

        // Ctrl+Shift+M: the first entry on the chord wins, as the window's accelerators take it.
        var chord = MenuModel.Shortcuts().First(e => e.Shortcut == new WinShortcut(true, false, true, 'M')).Id;
        Assert.True(app.Shell.Router.Execute(chord));
        Assert.True(s.BroadcastMuted);
        Assert.Equal(0f, s.MasterVolume);
        Assert.True(app.Shell.Router.IsChecked("live.audio.mute"));

        // The Fix-It card while recording: its fix runs the same mute.
        using var card = new BasicFixItViewModel(app.Shell, () => BasicProblems.Read(s) with { OutputRunning = true });
        card.Refresh();
        card.Fix();
        Assert.False(s.BroadcastMuted);
        Assert.Equal(0.8f, s.MasterVolume);
    }

    [Fact]
    public async Task Every_help_menu_topic_opens_the_topic_of_its_title()
    {
        await using var app = new AppFixture();
        var topics = MenuModel.Flatten().Where(e => e.Id.StartsWith("help.topic.", StringComparison.Ordinal)).ToList();
        Assert.NotEmpty(topics);
        foreach (var entry in topics)
        {
            Assert.True(app.Shell.Router.Execute(entry.Id));
            var help = new PelvaLia.Core.ViewModels.Help.HelpViewModel(
                PelvaLia.Core.ViewModels.Help.HelpViewModel.TopicFromSurfaceId(app.Shell.Tray.Current!.Id));
            Assert.Equal(entry.Title, help.Selected!.Title);
        }
    }

    [Fact]
    public void No_two_menu_entries_share_a_windows_chord()
    {
        // Groups entries by shortcut and reports each clash as its display text and the ids
        // sharing it, so a failure names them.
        var shared = MenuModel.Shortcuts().GroupBy(e => e.Shortcut)
            .Where(g => g.Count() > 1).Select(g => g.Key.Display + ": " + string.Join(", ", g.Select(e => e.Id)));
        Assert.Empty(shared);
    }
}
