using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.ViewModels;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Coach;

/// <summary>
/// Applies a <see cref="PelvaLia.Core.Coach.CoachStep"/>'s workbench-open action through
/// the SAME router the shell uses, so opening a panel the coach points at lands exactly
/// where the app itself opens it.
///
/// The coach may open the student's own tools for them and never anything else. There is no
/// string command, no quick action id, no arbitrary route here by design — every state
/// change this action can cause is a panel, tray surface, settings page or registered route
/// the shell already offers.
/// </summary>
internal static class CoachActions
{
    /// <summary>
    /// Only known panel names, tray keys and mapped routes pass, and a route must also be
    /// registered. Any "settings:" page passes. "cinematic" needs a non-graphic camera.
    /// </summary>
    public static bool CanRun(ShellViewModel shell, string action)
    {
        var (verb, arg) = Split(action);
        return verb switch
        {
            "panel" => System.Enum.GetValues<PanelType>().Any(p => PanelTypes.Raw(p) == arg),
            "tray" => Tray.ContainsKey(arg),
            "settings" => true,
            "cinematic" => FirstCamera(shell) is not null,
            _ => Routes.TryGetValue(action, out var route) && shell.Router.IsRegistered(route),
        };
    }

    public static void Run(ShellViewModel shell, string action)
    {
        var (verb, arg) = Split(action);
        switch (verb)
        {
            case "panel":
            {
                // Casting to nullable makes FirstOrDefault return null when no raw name matches,
                // instead of the enum's zero value, which would open the wrong panel.
                var panel = System.Enum.GetValues<PanelType>().Cast<PanelType?>().FirstOrDefault(p => PanelTypes.Raw(p!.Value) is var raw && raw == arg);
                // An unknown panel name is a silent no-op, as is an unknown tray key below.
                if (panel is null) break;
                shell.Tray.Present(TraySurface.Panel(panel.Value));
                break;
            }
            case "tray":
            {
                if (!Tray.TryGetValue(arg, out var make)) break;
                shell.Tray.Present(make());
                break;
            }
            case "settings":
                shell.Tray.Present(TraySurface.Settings(arg));
                break;
            case "cinematic":
            {
                var id = FirstCamera(shell);
                // With no non-graphic camera nothing opens, matching CanRun reporting false.
                if (id is not null) shell.Tray.Present(TraySurface.Cinematic(id.Value));
                break;
            }
            default:
                // The whole action is the lookup key, not the verb, so "palette" matches but
                // "palette:x" does not.
                if (Routes.TryGetValue(action, out var route)) shell.Router.Execute(route);
                break;
        }
    }

    /// <summary>Cinematic Mode keys off a camera id; with no non-graphic camera in the
    /// workbench there is nothing for it to do, which is the honest state to report.</summary>
    private static System.Guid? FirstCamera(ShellViewModel shell)
        => shell.Studio.Cameras.FirstOrDefault(c => !c.IsGraphicContent)?.Id;

    /// <summary>
    /// Splits at the first colon only: "settings:audio" gives ("settings", "audio"), "a:b:c" gives
    /// ("a", "b:c"), and "palette" gives ("palette", "").
    /// </summary>
    private static (string verb, string arg) Split(string action)
    {
        var colon = action.IndexOf(':');
        return colon < 0 ? (action, "") : (action[..colon], action[(colon + 1)..]);
    }

    /// <summary>
    /// Values are factories, called on every Run, so each presentation gets a new surface.
    /// </summary>
    private static readonly Dictionary<string, System.Func<TraySurface>> Tray = new()
    {
        ["getReadyChecklist"] = TraySurface.GetReadyChecklist,
        ["audioMixer"] = TraySurface.AudioMixer,
        ["metricsCharts"] = TraySurface.MetricsCharts,
        ["createOverlay"] = TraySurface.CreateOverlay,
        ["takeComparison"] = TraySurface.TakeComparison,
        ["creators"] = TraySurface.Creators,
        ["sports"] = TraySurface.Sports,
        ["ministry"] = TraySurface.Ministry,
        ["profiles"] = TraySurface.Profiles,
        ["recordingArchive"] = TraySurface.RecordingArchive,
        ["quickScripture"] = TraySurface.QuickScripture,
        ["walkieMessages"] = TraySurface.WalkieMessages,
    };

    /// <summary>
    /// Opens an addressable analysis/insights surface directly through its shell route
    /// (<see cref="PelvaLia.Core.Coach.CoachStep"/>'s route pin field). A route only runs
    /// when the shell's router has it registered.
    /// </summary>
    private static readonly Dictionary<string, string> Routes = new()
    {
        ["palette"] = "suite.commandPalette",
        ["cameraPlacement"] = "pack.creators.placementMap",
        ["aiDirector"] = "setup.aiDirector",
        ["sponsors"] = "pack.sports.sponsors",
        ["controlRoom"] = "window.controlRoom",
    };
}
