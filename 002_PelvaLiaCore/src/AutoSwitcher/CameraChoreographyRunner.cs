using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PelvaLia.Core.AutoSwitcher;

// The executor seam for CameraChoreography: a candidate names what could
// happen next, and this carries it out as a live command.

public static class CameraChoreographyRunner
{
    /// <summary>The candidate list for what <paramref name="rig"/> can do.</summary>
    public static List<CameraChoreography.Candidate>? Candidates(IChoreographyRig rig)
        => CameraChoreography.Candidates(rig.Cameras(), rig.Movements());

    /// <summary>
    /// Runs <paramref name="c"/> as an executor command with JSON arguments
    /// through <paramref name="control"/>; true when the executor returned a result.
    /// </summary>
    public static async Task<bool> PerformAsync(CameraChoreography.Candidate c, IDirectorControl control, string token)
    {
        // Every choreography action maps onto an existing executor command,
        // so this catalogue can never drift from what a person could already
        // do by hand - it is the same call, made for them.
        var camera = c.Action.SourceId.ToString("D").ToUpperInvariant();
        // The default arm takes RunMovement, the only kind not matched above, so any kind added
        // later is also sent as movement_run.
        var (command, args) = c.Action.Kind switch
        {
            CameraChoreography.ActionKind.Cut =>
                ("switch_camera", new JsonObject { ["camera"] = camera }),
            CameraChoreography.ActionKind.RecallPreset =>
                ("ptz", new JsonObject { ["camera"] = camera, ["action"] = "preset", ["preset"] = c.Action.Preset }),
            CameraChoreography.ActionKind.SlowZoom =>
                ("ptz", new JsonObject { ["camera"] = camera, ["action"] = "slow_zoom", ["direction"] = c.Action.Positive ? "in" : "out" }),
            CameraChoreography.ActionKind.SlowPan =>
                ("ptz", new JsonObject { ["camera"] = camera, ["action"] = "slow_pan", ["direction"] = c.Action.Positive ? "right" : "left" }),
            _ => ("movement_run", new JsonObject { ["camera"] = camera, ["movement"] = c.Action.MovementId })
        };

        var result = await control.ExecuteLocalAsync(command, args, token).ConfigureAwait(false);
        // Only a non-null "result" counts as gone through. Any other reply is treated as a
        // failure, which stops RunAsync.
        return result["result"] != null;
    }

    /// <summary>
    /// <see cref="PerformAsync"/> run over every element of
    /// <paramref name="chosen"/> in order, stopping at the first that did not
    /// go through. Returns how many went through.
    /// </summary>
    public static async Task<int> RunAsync(
        IReadOnlyList<CameraChoreography.Candidate> chosen,
        IDirectorControl control,
        string token)
    {
        // Commands already sent are not undone when a later one fails. done is then the index of
        // the one that failed. An empty list returns 0, and an exception from PerformAsync ends
        // the run without returning a count.
        var done = 0;
        foreach (var c in chosen)
        {
            if (!await PerformAsync(c, control, token).ConfigureAwait(false))
                break;
            done++;
        }

        return done;
    }
}
