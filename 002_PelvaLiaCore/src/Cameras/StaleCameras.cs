using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Cameras;

/// <summary>
/// "Stale" cameras — video sources the app found that are currently useless: an NDI
/// source with no picture, a phone that's offline or connected but showing no stream,
/// a webcam that's plugged in but capturing nothing, or a saved camera that has been
/// unplugged.
///
/// This is the pure classifier — no UI, no timers. Each refresh the app assembles a
/// <see cref="StaleCameraSnapshot"/> from its CURRENT state and calls <see cref="Compute"/>.
/// </summary>
public static class StaleCameras
{
    // The stale reasons shown for each unavailable camera.
    public const string NdiNoPicture = "NDI · no picture";
    public const string NdiNotOnNetwork = "NDI · not on the network";
    public const string PhoneOffline = "Phone · offline";
    public const string PhoneNoPicture = "Phone · connected, no picture";
    public const string WebcamNoPicture = "Webcam · no picture";
    public const string WebcamNotPluggedIn = "Webcam · not plugged in";
    public const string ScreenNoPicture = "Screen · no picture";
    public const string ScreenNotCapturing = "Screen · not capturing";
    public const string PoolNotConnected = "AutoSwitcher · not connected";

    /// <summary>
    /// The stale cameras in <paramref name="s"/> — every NDI source, phone, local device,
    /// screen share and pool candidate whose picture is stale, except those the snapshot
    /// lists in KeptThisSession.
    /// </summary>
    public static List<StaleCameraSource> Compute(StaleCameraSnapshot s)
    {
        // The NDI, phone and webcam filters below split their lists into disjoint cases, so each
        // source gets at most one reason. An Id that appears in two lists can still produce two
        // rows.
        var rows = new List<StaleCameraSource>();

        // A discovered NDI source (not graphic content, not removed) with no picture.
        rows.AddRange(s.NdiSources.Where(n => n.IsDiscovered && !n.IsGraphicContent && !n.IsRemoved && !n.HasPicture)
            .Select(n => new StaleCameraSource(n.Id, n.Name, StaleSourceKind.Ndi, NdiNoPicture)));

        // An NDI seen earlier but no longer on the network.
        rows.AddRange(s.NdiSources.Where(n => !n.IsDiscovered && !n.IsRemoved)
            .Select(n => new StaleCameraSource(n.Id, n.Name, StaleSourceKind.Ndi, NdiNotOnNetwork)));

        // A disconnected phone.
        rows.AddRange(s.Phones.Where(p => !p.IsConnected)
            .Select(p => new StaleCameraSource(p.Id, p.Name, StaleSourceKind.Phone, PhoneOffline, p.DeviceId)));

        // A connected phone that hasn't delivered a single frame.
        rows.AddRange(s.Phones.Where(p => p.IsConnected && !p.HasPicture)
            .Select(p => new StaleCameraSource(p.Id, p.Name, StaleSourceKind.Phone, PhoneNoPicture, p.DeviceId)));

        // A webcam still plugged in (and not hidden) that is capturing but shows
        // nothing.
        rows.AddRange(s.Locals.Where(l => l.IsPluggedIn && !l.IsHidden && l.IsCapturing && !l.HasPicture)
            .Select(l => new StaleCameraSource(l.Id, l.Name, StaleSourceKind.Local, WebcamNoPicture)));

        // A previously enabled webcam that is no longer attached.
        rows.AddRange(s.Locals.Where(l => !l.IsPluggedIn && l.IsSavedActive && !l.IsHidden)
            .Select(l => new StaleCameraSource(
                l.Id,
                l.Name,
                StaleSourceKind.Local,
                WebcamNotPluggedIn)));

        // A visible screen share that carries no picture.
        rows.AddRange(s.Screens.Where(c => !c.IsHidden && !c.HasPicture)
            .Select(c => new StaleCameraSource(c.Id, c.Name, StaleSourceKind.Screen,
                c.IsCapturing ? ScreenNoPicture : ScreenNotCapturing)));

        // A pool candidate is added only if it isn't already listed above and isn't a
        // screen share that has a picture.
        var pickable = rows.Select(r => r.Id).ToHashSet();
        // Screens with a picture never become rows. They join the set only so that a pool
        // candidate with the same Id is skipped.
        pickable.UnionWith(s.ScreensWithPicture);
        // Kept Ids are removed only after this loop. A kept camera that is stale above still keeps
        // its matching pool candidate out of the list.
        foreach (var pc in s.PoolCandidates)
        {
            // Add returns false for an Id already in the set. A stale camera keeps its earlier,
            // more specific reason, and a pool candidate listed twice appears once.
            if (pickable.Add(pc.Id))
                rows.Add(new StaleCameraSource(pc.Id, pc.Name, StaleSourceKind.Pool, PoolNotConnected));
        }

        // Never report a camera the user kept this session.
        return rows.Where(r => !s.KeptThisSession.Contains(r.Id)).ToList();
    }
}
