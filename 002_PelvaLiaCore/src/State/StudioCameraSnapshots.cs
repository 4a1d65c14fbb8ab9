using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.State;

/// <summary>
/// The two small snapshots the remembered-camera revival screen reads to decide, for each source the user
/// ever added, whether it is here now.
/// </summary>
public static class StudioCameraSnapshots
{
    /// <summary>Every source the user ever added, sorted by kind, with what is known about it now.</summary>
    public static StaleCameraSnapshot Stale(Studio s)
    {
        // A source has a picture once the program sources know its frame size.
        bool Picture(Guid id) => s.ProgramSources?.TryGetFrameSize(id, out _, out _) ?? false;

        var settings = s.Settings;
        var sources = s.Sources;
        var snapshot = new StaleCameraSnapshot();
        // Each remembered id lands in exactly one list, checked in the order phone, local camera,
        // display, NDI.
        foreach (var id in settings.RememberedCameraIds())
        {
            var name = settings.SavedSourceNames.GetValueOrDefault(id) ?? "";
            var companions = s.CompanionSourceIds?.Invoke();
            // With no companion link list at all, a companion id falls through to the later
            // checks.
            if (companions is not null && settings.CompanionDeviceNames.ContainsKey(id))
            {
                snapshot.Phones.Add(new StaleCameraSnapshot.Phone(id, id,
                    settings.CompanionDeviceNames[id], companions.Contains(id), Picture(id)));
                continue;
            }

            // A local camera or display only matches while it is discovered now; otherwise the id
            // is listed as NDI.
            var local = sources?.LocalCameras.FirstOrDefault(c => c.Id == id);
            if (local is not null)
            {
                snapshot.Locals.Add(new StaleCameraSnapshot.Local(id, local.Name, local.IsAvailable,
                    IsSavedActive: settings.ActiveLocalCameraIds.Contains(id),
                    IsHidden: settings.HiddenLocalCameraIds.Contains(id),
                    IsCapturing: s.Source(id) is not null, HasPicture: Picture(id)));
                continue;
            }
            var display = sources?.Displays.FirstOrDefault(d => d.Id == id);
            if (display is not null)
            {
                snapshot.Screens.Add(new StaleCameraSnapshot.Screen(id, display.Name,
                    IsHidden: settings.HiddenScreenCaptureIds.Contains(id),
                    IsCapturing: s.Source(id) is not null, HasPicture: Picture(id)));
                continue;
            }
            // NDI is the catch-all, so its name may be empty when none was saved.
            snapshot.NdiSources.Add(new StaleCameraSnapshot.Ndi(
                id,
                name,
                IsDiscovered: sources?.NdiSources.Any(n => n.Id == id) ?? false,
                HasPicture: Picture(id),
                IsGraphicContent: settings.SourceIsGraphicContent.GetValueOrDefault(id),
                IsRemoved: settings.RemovedNDISourceIds.Contains(id)));
        }
        return snapshot;
    }

    /// <summary>
    /// Sources that showed up on the network or as local cameras but were not removed and are not in a group — the input to the
    /// Review Other Sources arrival nudges (spec 4.8).
    /// </summary>
    public static IEnumerable<(Guid Id, string Name)> PendingNew(Studio s)
    {
        var settings = s.Settings;
        // No source provider gives an empty result. Local cameras the operator hid are not offered.
        return (s.Sources?.NdiSources ?? Array.Empty<DiscoveredNdiSource>()).Select(n => (n.Id, n.Name))
            .Concat((s.Sources?.LocalCameras ?? Array.Empty<DiscoveredLocalCamera>())
                .Where(c => !settings.HiddenLocalCameraIds.Contains(c.Id)).Select(c => (c.Id, c.Name)))
            .Where(n => !settings.SourceGroups.ContainsKey(n.Id) && !settings.RemovedNDISourceIds.Contains(n.Id))
            .ToList();
    }
}
