using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.CourtTracking;

namespace PelvaLia.Core.Settings;

/// <summary>
/// Everything one install remembers between runs.
/// </summary>
public sealed partial class AppSettings
{
    /// <summary>
    /// This turns the stored blob map back into one JSON text so the typed decoders can read it.
    /// </summary>
    private static string RawJson<T>(Dictionary<string, T> map) => JsonSerializer.Serialize(map, Plain);
    private static Dictionary<string, JsonElement> ToBlobMap(string json)
    {
        // The root must be a JSON object, or EnumerateObject throws. A repeated property name
        // makes ToDictionary throw.
        using var document = JsonDocument.Parse(json);
        // Clone is needed because the document is disposed on return. Without it the stored
        // elements would point into freed memory.
        return document.RootElement.EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.Clone());
    }

    public Dictionary<string, PtzCapabilityProfile> PtzCapabilities
    {
        // Each read decodes the stored blobs again. Changes persist only when the whole map is
        // assigned back through the setter.
        get => PtzCapability.DecodeAll(RawJson(PtzCapabilityProfiles));
        // The setter re-encodes and replaces every profile, not just the changed ones.
        set => PtzCapabilityProfiles = ToBlobMap(PtzCapability.EncodeAll(value));
    }

    /// <summary>
    /// The operator's hand-entered movements for existing presets.
    /// </summary>
    public Dictionary<string, CameraMovement> CameraMovementEdits
    {
        get => MovementStore.DecodeEdits(RawJson(CameraMovements));
        set => CameraMovements = ToBlobMap(JsonSerializer.Serialize(value, Plain));
    }

    /// <summary>
    /// From/to endpoints recorded against each saved movement.
    /// </summary>
    public Dictionary<string, CameraMovementEndpoints> CameraMovementEndpointMap
    {
        get
        {
            try
            {
                // A literal JSON null gives an empty map, and so does malformed JSON. Other
                // exception types still propagate.
                return JsonSerializer.Deserialize<Dictionary<string, CameraMovementEndpoints>>(RawJson(CameraMovementEndpoints), Plain)
                       ?? new Dictionary<string, CameraMovementEndpoints>();
            }
            catch (JsonException) { return new Dictionary<string, CameraMovementEndpoints>(); }
        }
        set => CameraMovementEndpoints = ToBlobMap(JsonSerializer.Serialize(value, Plain));
    }

    /// <summary>
    /// The court-tracking configuration, typed, stored as the raw JSON of
    /// <see cref="CourtTracking"/>.
    /// </summary>
    public CourtTrackingSettings CourtTrackingConfig
    {
        // When nothing is stored, this passes null to FromJson.
        get => CourtTrackingSettings.FromJson(CourtTracking?.GetRawText());
        // Clone detaches the element from the parsed document, which is never disposed here. A
        // null value throws before anything is stored.
        set => CourtTracking = System.Text.Json.JsonDocument.Parse(value.ToJson()).RootElement.Clone();
    }

    /// <summary>
    /// This never returns null. A device with nothing stored gets the shared Empty profile.
    /// </summary>
    public DeviceAudioProfile AudioProfileForDevice(string device)
        => DeviceAudioProfile.Get(this, device) ?? DeviceAudioProfile.Empty;


    /// <summary>
    /// How a device's inputs are bound. Null when nothing is stored for it.
    /// </summary>
    public InputChannelRouting? RoutingForDevice(string device)
        => InputChannelRoutings.TryGetValue(device, out var raw) ? InputChannelRouting.FromJson(raw) : null;

    /// <summary>
    /// The named inputs stored for a device. Null when nothing is stored for it.
    /// </summary>
    public NamedInputSet? NamedInputsForDevice(string device)
        => NamedInputsByDevice.TryGetValue(device, out var raw) ? NamedInputSet.FromJson(raw) : null;

    /// <summary>
    /// The voice-pipeline tuning, read from these settings.
    /// </summary>
    public Dictionary<string, VoiceAdjustment> Voices => VoiceAdjustment.ReadAll(this);

    public UIStyle UiStyle { get; set; }
    public LayoutOption LayoutOption { get; set; }
    public ScenesViewMode ScenesViewMode { get; set; }
    public bool PauseWhenInactive { get; set; }
    public int V3OnboardingPhase { get; set; }

    /// <summary>
    /// The app's two modes — Simple and Advanced — as one flag. Never written on save.
    /// </summary>
    public bool IsSimpleMode { get; set; }

    /// <summary>
    /// What kind of production this application runs.
    /// </summary>
    public ProductionKind ProductionKind { get; set; }

    /// <summary>What the administration control level is.</summary>
    public ControlLevel ControlLevel { get; set; }

    /// <summary>Whether the control level is locked (passcode required to change).</summary>
    public bool ControlLevelLocked { get; set; }

    /// <summary>The administration passcode's hash. Absent until one is set.</summary>
    public string? ControlLevelPasscodeHash { get; set; }

    /// <summary>How many control-level callouts have been used.</summary>
    public int ControlLevelCalloutUses { get; set; }

    private static void RegisterUi(List<SettingKey> k)
    {
        k.Add(Key.Of<UIStyle>("uiStyle", s => s.UiStyle, (s, v) => s.UiStyle = v, WriteMode.Always));
        k.Add(Key.Of<ThemeAppearance>("themeAppearance", s => s.ThemeAppearance,
            (s, v) => s.ThemeAppearance = v, WriteMode.Always));
        k.Add(Key.Of<LayoutOption>("layoutOption", s => s.LayoutOption, (s, v) => s.LayoutOption = v,
            WriteMode.Always));
        k.Add(Key.Of<ScenesViewMode>("scenesViewMode", s => s.ScenesViewMode, (s, v) => s.ScenesViewMode = v,
            WriteMode.Always));
        k.Add(Key.Of("pauseWhenInactive", s => s.PauseWhenInactive, (s, v) => s.PauseWhenInactive = v,
            WriteMode.Always));
        k.Add(Key.Of("attentionBounceDock", s => s.AttentionBounceDock,
            (s, v) => s.AttentionBounceDock = v, WriteMode.Always));
        k.Add(Key.Of("attentionNotifications", s => s.AttentionNotifications,
            (s, v) => s.AttentionNotifications = v, WriteMode.Always));
        k.Add(Key.Of("trayWidth", s => s.TrayWidth, (s, v) => s.TrayWidth = v, WriteMode.Always));
        k.Add(Key.Of("v3OnboardingPhase", s => s.V3OnboardingPhase,
            (s, v) => s.V3OnboardingPhase = v, WriteMode.Always));
        k.Add(Key.Of("isSimpleMode", s => s.IsSimpleMode, (s, v) => s.IsSimpleMode = v, WriteMode.Never));
        k.Add(Key.Of("productionKind", s => s.ProductionKind, (s, v) => s.ProductionKind = v,
            WriteMode.Always));
        k.Add(Key.Of("controlLevel", s => s.ControlLevel, (s, v) => s.ControlLevel = v,
            WriteMode.Always));
        k.Add(Key.Of("controlLevelLocked", s => s.ControlLevelLocked,
            (s, v) => s.ControlLevelLocked = v, WriteMode.Always));
        // May be absent: no passcode ever set, so there is no hash to hand.
        k.Add(Key.Of("controlLevelPasscodeHash", s => s.ControlLevelPasscodeHash,
            (s, v) => s.ControlLevelPasscodeHash = v, WriteMode.IfPresent));
        // A passcode hash is written only when one exists, while the limit and use count are
        // always written.
        k.Add(Key.Of("controlLevelCalloutLimit", s => s.ControlLevelCalloutLimit,
            (s, v) => s.ControlLevelCalloutLimit = v, WriteMode.Always));
        k.Add(Key.Of("controlLevelCalloutUses", s => s.ControlLevelCalloutUses,
            (s, v) => s.ControlLevelCalloutUses = v, WriteMode.Always));
    }

    private static void RegisterWindows(List<SettingKey> k)
    {
        // Negative values are stored as 0.
        k.Add(Key.Of("settingsSaveDebounceSeconds", s => s.SettingsSaveDebounceSeconds,
            (s, v) => s.SettingsSaveDebounceSeconds = v, WriteMode.Always, v => System.Math.Max(0, v)));
        // This property is also registered below under a second key with the same getter, so both
        // keys are saved with the same value.
        k.Add(Key.Of("profileAutosaveDelaySeconds", s => s.ProfileAutosaveDelaySeconds,
            (s, v) => s.ProfileAutosaveDelaySeconds = v, WriteMode.Always, v => System.Math.Max(0, v)));
        // Legacy alias, also written.
        k.Add(Key.Of("autoSaveDelaySeconds", s => s.ProfileAutosaveDelaySeconds,
            (s, v) => s.ProfileAutosaveDelaySeconds = v, WriteMode.Always, v => System.Math.Max(0, v)));
    }
}
