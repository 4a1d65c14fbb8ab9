namespace PelvaLia.Core.Streaming;

using PelvaLia.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// The decisions Go Live makes before anything touches OBS, extracted so they can be tested without a
/// running studio. Each one exists because the obvious implementation had the wrong answer: a live
/// destination that no program could fill, an error that hid which output had failed, a camera being
/// promoted only because it was first in the list.
/// </summary>
public static class BroadcastFlow
{
    /// <summary>
    /// A destination pinned to the vertical program is still live; if the live scene has no vertical
    /// counterpart to aim it at, that is a misconfiguration to stop on, not an idle output for an hour.
    /// Null when every set-up destination can be fed.
    /// </summary>
    public static string? DualProgramGuard(
        IEnumerable<StreamingDestination> all, bool verticalSceneLive)
    {
        // With the vertical scene live every Portrait destination has a feed, so there is nothing
        // to check.
        if (verticalSceneLive) return null;
        // Disabled destinations are ignored even when pinned to Portrait, since they will not go
        // live.
        var pinned = all.Where(d => d.IsEnabled && d.Programme == ProgrammeTarget.Portrait)
            .Select(d => d.Name).ToList();
        if (pinned.Count == 0) return null;
        var names = string.Join(", ", pinned);
        // Several names get the plural wording. Exactly one is quoted and addressed as "that
        // destination".
        return pinned.Count != 1
            ? "These destinations are set to send the vertical program, but the live scene has no "
                + "vertical counterpart: " + names
                + ". Pair the scene, or set them back to Landscape in Settings ▸ Streaming."
            : "“" + names + "” is set to send the vertical program, but the live scene has no "
                + "vertical counterpart. Pair the scene, or set that destination back to Landscape in Settings ▸ Streaming.";
    }

    /// <summary>
    /// Why a "no" came back, fault by fault instead of one sentence about one arbitrary output. A studio
    /// can run several at once, and a message that named the wrong one left the operator fixing a
    /// destination that was already online.
    /// </summary>
    public static string NotConnectedReason(
        IReadOnlyList<StreamingDestination> all, IReadOnlyDictionary<Guid, string> errors)
    {
        var enabled = all.Where(d => d.IsEnabled).ToList();
        if (enabled.Count == 0)
            return "No streaming destination is enabled. Open Settings ▸ Streaming, enable a "
                + "destination, and add its stream key.";

        // Checks run in a fixed order: a misplaced server address, then a blank key (SRT and WHIP
        // need none), then a blank URL. A server address pasted into the key field is not blank, so it must be caught
        // first. Only the first enabled destination matching each check is named.
        var keyWhereTheUrlBelongs = enabled.FirstOrDefault(d => d.StreamKeyIsAServerAddress);
        if (keyWhereTheUrlBelongs is not null)
            return $"“{keyWhereTheUrlBelongs.Name}” has the server address in its Stream Key field. "
                + $"Paste the stream key from {StreamingPlatforms.Raw(keyWhereTheUrlBelongs.Platform)} there instead, in Settings ▸ Streaming.";

        var missingKey = enabled.FirstOrDefault(d => d.Platform.RequiresStreamKey() && string.IsNullOrWhiteSpace(d.StreamKey));
        if (missingKey is not null)
            return $"“{missingKey.Name}” has no stream key. Add it in Settings ▸ Streaming ({StreamingPlatforms.Raw(missingKey.Platform)}).";

        var missingServer = enabled.FirstOrDefault(d => string.IsNullOrWhiteSpace(d.RtmpUrl));
        if (missingServer is not null)
            return $"“{missingServer.Name}” has no server URL. Add it in Settings ▸ Streaming.";

        // This is reached only when every enabled destination is fully filled in. Each one gets
        // its own line, with its recorded error looked up by Id or a generic line if none was
        // recorded.
        var byName = string.Join("\n", enabled.Select(d =>
        {
            // YouTube names the key's source (OAuth or Studio), so the operator knows where to
            // look.
            var platform = d.Platform == StreamingPlatform.YouTube
                ? (d.UsesYouTubeOAuth ? "Google OAuth" : "YouTube Studio")
                : StreamingPlatforms.Raw(d.Platform);
            var fault = errors.TryGetValue(d.Id, out var e) ? e : "No RTMP connection was accepted.";
            return $"“{d.Name}” ({platform}, {d.RtmpUrl}): {fault}";
        }));
        return "Could not connect to any enabled destination:\n" + byName;
    }

    /// <summary>
    /// The camera a resumed program comes back to. Returning to the camera you paused from only when it
    /// is still worth showing, and otherwise the first that is: writing "first in the list" inline left
    /// the intent of the guard invisible the next time someone reads it.
    /// </summary>
    public static Guid? ResumeProgramTarget(Guid? pausedCamera, IReadOnlyList<CameraHealth> cameras)
    {
        if (pausedCamera is { } id)
        {
            var back = cameras.FirstOrDefault(c => c.Id == id);
            // A camera exactly at its minimum counts as healthy. A paused camera missing from the
            // list falls through like an unhealthy one.
            if (back is not null && back.Fps >= back.MinimumFps) return id;
        }
        // Null when the list is empty or no camera meets its minimum.
        return cameras.FirstOrDefault(x => x.Fps >= x.MinimumFps)?.Id;
    }

    public sealed record CameraHealth(Guid Id, double Fps, double MinimumFps);

    /// <summary>
    /// Ending the stream the way a presenter expects, in the order that sounds intentional rather than
    /// broken: go quiet, fade to black while still sending, and only then close the pipeline. Stopping
    /// first and fading into a frozen backbuffer would show the last frame the receiver ever got.
    /// </summary>
    public static async Task StopWithFadeAsync(
        double fadeSeconds,
        int fps,
        Action muteAudio,
        Action<double> startFade,
        Func<TimeSpan, Task> wait,
        Func<Task> stopAndComplete,
        Action resetFade,
        Action unmute)
    {
        muteAudio();
        startFade(fadeSeconds);
        // One extra frame interval lets the fully black frame be sent. At 2 s and 30 fps the wait
        // is about 2.033 s. An fps of zero or less is treated as 1, adding a whole second.
        await wait(TimeSpan.FromSeconds(fadeSeconds + 1.0 / Math.Max(1, fps)));
        await stopAndComplete();
        // The fade is restored and audio unmuted only after the stop completes, so neither reaches
        // the receiver.
        resetFade();
        unmute();
    }
}
