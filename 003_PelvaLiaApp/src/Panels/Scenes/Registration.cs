/*
 * Registers the scenes feature when the module loads: a factory for the scenes list panel, a
 * factory for the scene editor surface, and, once the shell is ready, the scene slots view plus
 * router commands. Every callback first calls SceneHub.EnsureDefault on the studio.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.App.Shell;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Scenes
{
    internal static class Registration
    {
        [ModuleInitializer]
        internal static void Init()
        {
            TrayPanelRegistry.RegisterPanel(PanelType.Scenes, shell =>
            {
                SceneHub.EnsureDefault(shell.Studio);
                return new ScenesPane(shell);
            });

            TrayPanelRegistry.Register(TraySurfaceKind.SceneEditor, shell =>
            {
                SceneHub.EnsureDefault(shell.Studio);
                var dot = shell.Tray.Current?.Id ?? "";
                // The scene id is the text after the first dot of the current surface id. With no
                // dot, IndexOf returns -1, so the whole id is parsed.
                if (Guid.TryParse(dot.Substring(dot.IndexOf('.') + 1), out var sceneId)
                    && shell.Studio.SceneById(sceneId) is not null)
                    return new SceneBuilderPane(shell,
                        new SceneBuilderViewModel(shell.Studio, sceneId, SceneHub.Activation, CameraHub.Live));
                // Falls back to the scenes list when the id doesn't parse or no scene has that id.
                return new ScenesPane(shell);
            }, "Scenes");

            ShellSlots.WhenReady(shell =>
            {
                SceneHub.EnsureDefault(shell.Studio);
                ShellSlots.SceneSlots.Content = new SceneSlotsView(shell);

                // One view model is shared by all the commands below, so they all act on the same
                // selection.
                var pane = new ScenesPaneViewModel(shell.Studio, SceneHub.Activation, CameraHub.Live);
                var router = shell.Router;
                router.Register("live.scenes.new", () => { pane.AddScene(); shell.Tray.Present(TraySurface.Panel(PanelType.Scenes)); });
                router.Register("live.scenes.edit",
                    () => { if (shell.Studio.ActiveSceneId is { } id) shell.Tray.Present(TraySurface.SceneEditor(id)); },
                    () => shell.Studio.ActiveSceneId is not null);
                router.Register("live.scenes.duplicate", () => pane.DuplicateSelected(), () => pane.HasSelection);
                router.Register("live.scenes.delete", () => pane.DeleteSelected(), () => pane.CanDeleteSelected);
                router.Register("live.scenes.vertical", () => pane.TogglePairSelected(),
                    () => pane.HasSelection, () => pane.IsSelectedPaired);
            });
        }
    }
}
