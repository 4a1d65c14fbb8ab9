/*
 * Sends a unified PTZ control call to a studio operation chosen by its "action" parameter. The
 * "zone" action is handled first because it can run without a camera target. Every other action
 * first resolves its target cameras and fails when none match. It then clamps pan, tilt and speed
 * values to [-1, 1] and bounds durations before calling the studio. Unrecognised actions get a
 * bad_action failure.
 */
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Control;

/// The handler for the unified PTZ tool.
internal static class PtzRouter
{
    /// <summary>
    /// Limits a value to [-1, 1]: 1.7 becomes 1.0, -3 becomes -1.0, and 0.4 is unchanged.
    /// </summary>
    private static double Clamp1(double v) => Math.Min(Math.Max(v, -1.0), 1.0);

    public static async Task<ControlResult> RouteAsync(ControlCall call, JsonObject p, ControlContext ctx)
    {
        var studio = ctx.Studio;
        var options = ctx.Options;
        // A missing action becomes an empty string, which matches no case and ends at the
        // bad_action default.
        var action = ControlParams.Str(p, "action") ?? "";

        switch (action)
        {
            case "zone":
            {
                var zone = ControlParams.Str(p, "zone") ?? ControlParams.Str(p, "name") ?? "";
                // The scope stays null when no camera key is present.
                var scope = ControlParams.Has(p, "camera")
                    ? ControlCameraResolver.PtzTargets(studio, ControlParams.Str(p, "camera"))
                    : null;
                return await studio.PtzZone(call, zone, scope);
            }
        }

        // Cameras are resolved before the action is checked, so an unknown action with an
        // unmatched camera reports unknown_camera rather than bad_action.
        var cams = ControlCameraResolver.PtzTargets(studio, ControlParams.Str(p, "camera"));
        if (cams.Count == 0)
            return ControlResult.Fail("unknown_camera", "No camera matches " +
                ctx.Raw(p, "camera") + ". Use a label, a preview position, or \"all\".");

        switch (action)
        {
            case "move":
                // A missing pan or tilt counts as 0, so that axis does not move.
                return await studio.PtzMove(call, cams, Clamp1(ControlParams.Dbl(p, "pan") ?? 0),
                    Clamp1(ControlParams.Dbl(p, "tilt") ?? 0), Secs(options.DefaultMoveSeconds, options.MinMoveSeconds, options.MaxMoveSeconds));
            case "zoom":
                return await studio.PtzZoom(call, cams, Clamp1(ControlParams.Dbl(p, "speed") ?? 0),
                    Secs(options.DefaultMoveSeconds, options.MinMoveSeconds, options.MaxMoveSeconds));
            case "slow_pan":
            case "slowPan":
            {
                // Without a direction, the sign of pan decides it: a negative value gives "right",
                // and zero or a positive value gives "left". With neither value the direction is
                // "left".
                var direction = ControlParams.Str(p, "direction")
                    ?? (ControlParams.Dbl(p, "pan") is { } pan ? pan < 0 ? "right" : "left" : null);
                return await studio.PtzSlowPan(call, cams, (direction ?? "left").ToLowerInvariant(),
                    Secs(ctx.Settings.SlowMoveSeconds, options.MinCrawlSeconds, options.MaxCrawlSeconds));
            }
            case "slowZoom":
            case "slow_zoom":
            {
                // A negative speed gives "out", and zero or a positive value gives "in".
                var direction = ControlParams.Str(p, "direction")
                    ?? (ControlParams.Dbl(p, "speed") is { } spd ? spd < 0 ? "out" : "in" : null);
                return await studio.PtzSlowZoom(call, cams, (direction ?? "in").ToLowerInvariant(),
                    Secs(ctx.Settings.SlowMoveSeconds, options.MinCrawlSeconds, options.MaxCrawlSeconds));
            }
            case "preset":
                // A preset that does not read as an integer fails with bad_params.
                return ControlParams.Int(p, "preset") is { } pr
                    ? await studio.PtzPreset(call, cams, pr)
                    : ControlResult.Fail("bad_params", "preset must be a number.");
            case "save_preset":
            case "savePreset":
                return ControlParams.Int(p, "preset") is { } sr
                    ? await studio.PtzSavePreset(call, cams, sr)
                    : ControlResult.Fail("bad_params", "preset must be a number.");
            case "white_balance_lock":
            case "whiteBalanceLock":
                return await studio.PtzWhiteBalanceLock(call, cams);
            case "autoFocus":
            case "auto_focus":
                return await studio.PtzAutoFocus(call, cams);
            case "sequence":
                return await studio.PtzSequence(call, cams,
                    (ControlParams.Str(p, "state", "sequence") ?? "start").ToLowerInvariant());
            case "stop":
                return await studio.PtzStop(call, cams);
            default:
                return ControlResult.Fail("bad_action", "action must be move, zoom, slow_pan, slow_zoom, preset, save_preset, zone, sequence, white_balance_lock, auto_focus or stop.");
        }

        // Reads "seconds" from the captured parameters, uses the fallback when it is missing, and
        // clamps the result into [min, max]. With min 0.5 and max 10, 20 becomes 10 and 0.1
        // becomes 0.5.
        double Secs(double fallback, double min, double max)
            => Math.Min(Math.Max(min, ControlParams.Dbl(p, "seconds") ?? fallback), max);
    }
}
