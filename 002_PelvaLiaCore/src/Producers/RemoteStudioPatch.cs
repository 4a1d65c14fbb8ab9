using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Producers;

/// <summary>
/// Decides which settings the phone may change (<c>setSettings</c>) and which stay with this app.
/// </summary>
public static class RemoteStudioPatch
{
    /// <summary>
    /// Settings remote control never changes and never sends.
    /// </summary>
    public static readonly IReadOnlySet<string> LocalSettingKeys = new HashSet<string>
    {
        "uiStyle",
        "themeAppearance",
        "layoutOption",
        "scenesViewMode",
        "trayWidth",
        "trayWidthByPane",
        "v3OnboardingPhase",
        "controlLevel",
        "previewWidthScale",
        "cameraPreviewsUseTwoRows",
        "scriptureStripCollapsed",
        "cameraTileActionUsage",
        "pinnedCameraTileActionIds",
    };

    /// <summary>
    /// Whether a setting key may be shared with a remote peer: it is neither local nor a secret.
    /// </summary>
    public static bool IsShared(string key) => !LocalSettingKeys.Contains(key) && !SetupWire.SecretMarkers.Any(m => key.Contains(m, StringComparison.OrdinalIgnoreCase));
}
