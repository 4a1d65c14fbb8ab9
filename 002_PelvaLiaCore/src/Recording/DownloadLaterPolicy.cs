using System;
using System.Linq;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.State;

namespace PelvaLia.Core.Recording;

/// <summary>
/// The companion's Settings → Recording "Download-Later" toggle — rewrites a companion camera's capture storage policy and pushes it straight to the connected phone via `CompanionCameraManager.UpdateCapturePolicy`.
/// </summary>
public static class DownloadLaterPolicy
{
    /// <summary>Pure — the "off" sibling is `HighResOnDemand`.</summary>
    public static CompanionCapturePolicy Rewrite(CompanionCapturePolicy policy, bool on) =>
        policy with { Storage = on ? CompanionCaptureStoragePolicy.LiveAndHighResLater : CompanionCaptureStoragePolicy.HighResOnDemand };

    /// <summary>Looks up the connected camera for `sourceId` (returns false when there is none), stores the rewritten policy through `AppSettingsPolicyStore` and pushes it with `CompanionCameraManager.UpdateCapturePolicy`.</summary>
    public static bool Apply(Studio studio, Guid sourceId, bool on)
    {
        var manager = studio.Companion?.Manager;
        // Without a companion manager, nothing is stored or pushed.
        if (manager is null) return false;
        var camera = manager.RegisteredCameras.FirstOrDefault(c => c.StableSourceId == sourceId);
        // An unknown source returns before any setting is written.
        if (camera is null) return false;
        // The store is given a settings getter rather than a snapshot.
        var store = new AppSettingsPolicyStore(() => studio.Settings, studio.SettingsChanged);
        var next = Rewrite(store.Get(sourceId), on);
        // Settings are keyed by source id, while the phone is addressed by its device id.
        store.Set(sourceId, next);
        manager.UpdateCapturePolicy(camera.DeviceId, next);
        return true;
    }
}
