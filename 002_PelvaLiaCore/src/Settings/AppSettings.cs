using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Settings;

/// <summary>
/// Persistent application settings. Serialization is schema-driven:
/// <see cref="AppSettingsJsonConverter"/> walks the <see cref="SettingKey"/> tables.
/// </summary>
[JsonConverter(typeof(AppSettingsJsonConverter))]
public sealed partial class AppSettings
{
    /// <summary>Sentinel for "hold forever".</summary>
    public const double StaleCameraMemoryAlways = -1;

    // Schema-driven key table and the JSON key listing order derived from it.
    private static readonly List<SettingKey> Keys = BuildKeys();
    private static readonly Dictionary<string, SettingKey> KeyByName = BuildKeyByName();
    /// <summary>
    /// Static fields initialize top to bottom within this file, so this line must stay below Keys.
    /// Moved above it, Keys would still be null and OrderBy would throw. OrderBy is stable, so keys
    /// that share an OrderIndex keep their order from Keys.
    /// </summary>
    public static readonly string[] CodingKeyOrder = [.. Keys.OrderBy(k => k.OrderIndex).Select(k => k.JsonName)];

    private static readonly JsonSerializerOptions Plain = new();

    public uint SelectedAudioDeviceId { get; set; }
    public bool MainInputMuted { get; set; }

    /// <summary>User palette override; null = reset.</summary>
    public string? AudioRoutingPaletteOverride { get; set; }

    /// <summary>User texture override.</summary>
    public string? AudioRoutingTextureOverride { get; set; }

    /// <summary>Hot-swap fallback: device name.</summary>
    public string? AudioFallbackDeviceName { get; set; }

    /// <summary>Hot-swap fallback: camera identity.</summary>
    public Guid? AudioFallbackCameraId { get; set; }

    /// <summary>Standby fallback output level.</summary>
    public float AudioBackupStandbyLevel { get; set; } = 0.7f;

    public string? SelectedAudioDeviceName { get; set; }
    public string? SelectedOutputDeviceName { get; set; }

    /// <summary>Master recording switch for object-based audio.</summary>
    public bool SpatialAudioRecordingEnabled { get; set; }

    /// <summary>Main master-mix profile.</summary>
    public JsonElement? MainMixProfile { get; set; }

    // Broadcast sound + audio cues.
    public bool CuesAcceptAudioProfiles { get; set; }
    public bool CuesAcceptAudioProcessors { get; set; }
    public bool AutoBroadcastSoundEnabled { get; set; }
    public AudioContentType BroadcastContentType { get; set; }

    // Snap-presenter audio ("follow speaker").
    public bool FollowSnapPresenterAudio { get; set; }

    // Voice processing toggles.
    public bool LowCutEnabled { get; set; }
    public bool NoiseGateEnabled { get; set; }
    public bool CompressorEnabled { get; set; }
    public bool DeEsserEnabled { get; set; }
    public bool PresenceEnabled { get; set; }
    public bool LimiterEnabled { get; set; }
    public float LimiterPreGain { get; set; } = 1f;
    public bool ReverbEnabled { get; set; }
}
