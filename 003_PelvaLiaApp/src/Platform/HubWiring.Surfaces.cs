using System.Runtime.CompilerServices;
using PelvaLia.App.Panels.CameraActions;
using PelvaLia.App.Panels.GetReady;
using PelvaLia.App.Shell;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Platform;

public static partial class HubWiring
{
    /// <summary>
    /// The tray surfaces whose panes no panel folder registers: the Get Ready checklist and a
    /// camera's Camera Actions (its surface id is "cameraActions.&lt;camera&gt;").
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterSurfaces()
    {
        TrayPanelRegistry.Register(TraySurfaceKind.GetReadyChecklist, shell => new GetReadyPane(shell));
        TrayPanelRegistry.Register(TraySurfaceKind.CameraActions, shell =>
        {
            var id = shell.Tray.Current?.Id ?? "";
            return Guid.TryParse(id[(id.IndexOf('.') + 1)..], out var camera)
                ? new CameraActionsPane(shell, camera)
                : new PlaceholderPane(id);
        });
        // The Action Schedule section of the shell.
        ShellSlots.WhenReady(shell =>
        {
            if (ShellSlots.ActionSchedule is { } slot) slot.Content = new ActionScheduleBar(shell);
        });
    }

    /// <summary>The control API's checklist verbs and the stills-folder re-check, on the UI thread.</summary>
    private static void WireChecklist(Studio studio, StudioCommands commands)
    {
        Action evaluate = () => studio.Dispatcher.Post(() =>
        {
            if (ShellSlots.Shell is not { } shell) return;
            var checklist = GetReadyHub.ViewModel(shell);
            checklist.Recompute();
            shell.GetReadyNeedsAttention = checklist.NeedsAttention;
        });
        commands.EvaluateChecklist = evaluate;
        studio.EvaluateChecklistHook = evaluate;
        commands.OpenChecklist = () => studio.Dispatcher.Post(() =>
            ShellSlots.Shell?.Tray.Present(TraySurface.GetReadyChecklist()));
    }
}
