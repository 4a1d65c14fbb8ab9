using System.Text.Json;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// The shot a talker-followed input points at: a whole camera, or a saved zone on it.
/// Stored in the input's extra data under <c>shot</c>.
/// </summary>
public sealed record TalkerShot(Guid CameraId, Guid? ZoneId = null)
{
    /// <summary>The shot stored on <paramref name="input"/>, or null when none (or an unreadable one) is.</summary>
    public static TalkerShot? Of(NamedInput input)
    {
        // No extra data, no shot key, or a shot that is not a JSON object all read as no shot
        // instead of throwing.
        if (input.Extra is null || !input.Extra.TryGetValue("shot", out var shot) || shot.ValueKind != JsonValueKind.Object)
            return null;
        // Whole-camera form, {"camera":{"_0":id}}. It is tried first, so a shot holding both keys
        // resolves to the camera alone.
        if (shot.TryGetProperty("camera", out var camera) && camera.ValueKind == JsonValueKind.Object
            && camera.TryGetProperty("_0", out var cameraValue) && cameraValue.TryGetGuid(out var cameraId))
            return new TalkerShot(cameraId);
        // Zone form, {"zone":{"cameraID":id,"zoneID":id}}; both ids must parse or the shot is
        // unreadable.
        if (shot.TryGetProperty("zone", out var zone) && zone.ValueKind == JsonValueKind.Object
            && zone.TryGetProperty("cameraID", out var zoneCamera) && zoneCamera.TryGetGuid(out var zoneCameraId)
            && zone.TryGetProperty("zoneID", out var zoneValue) && zoneValue.TryGetGuid(out var zoneId))
            return new TalkerShot(zoneCameraId, zoneId);
        return null;
    }

    /// <summary>
    /// Writes exactly the two shapes Of reads, so a shot survives Set followed by Of.
    /// </summary>
    public JsonElement ToJson()
    {
        if (ZoneId is not { } zone)
            return JsonSerializer.SerializeToElement(new Dictionary<string, object>
            {
                ["camera"] = new Dictionary<string, string> { ["_0"] = Upper(CameraId) },
            });
        return JsonSerializer.SerializeToElement(new Dictionary<string, object>
        {
            ["zone"] = new Dictionary<string, string> { ["cameraID"] = Upper(CameraId), ["zoneID"] = Upper(zone) },
        });
    }

    private static string Upper(Guid g) => g.ToString().ToUpperInvariant();

    /// <summary>Stores <paramref name="shot"/> on <paramref name="input"/>; null clears it.</summary>
    public static void Set(NamedInput input, TalkerShot? shot)
    {
        // Created even when clearing, so after Set the input always has extra data.
        input.Extra ??= new Dictionary<string, JsonElement>();
        if (shot is null)
        {
            input.Extra.Remove("shot");
            return;
        }
        input.Extra["shot"] = shot.ToJson();
    }

    /// <summary>The input's talker priority; <see cref="TalkerPriority.Follow"/> when unset or unknown.</summary>
    public static TalkerPriority PriorityOf(NamedInput input)
    {
        // Matching is case-sensitive: a non-string value or any other text, "Prefer" included,
        // reads as Follow.
        if (input.Extra is { } extra && extra.TryGetValue("talkerPriority", out var value) && value.ValueKind == JsonValueKind.String)
            return value.GetString() switch
            {
                "prefer" => TalkerPriority.Prefer,
                "off" => TalkerPriority.Off,
                _ => TalkerPriority.Follow,
            };
        return TalkerPriority.Follow;
    }

    public static void SetPriority(NamedInput input, TalkerPriority priority)
    {
        input.Extra ??= new Dictionary<string, JsonElement>();
        // Stores the lower-cased enum name, e.g. Prefer as "prefer"; only "prefer" and "off" read
        // back as anything but Follow.
        input.Extra["talkerPriority"] = JsonSerializer.SerializeToElement(priority.ToString().ToLowerInvariant());
    }
}

/// <summary>One microphone's measured levels.</summary>
public readonly record struct TalkerReading(Guid Id, double BandDb, double VoiceRatio, bool IsMuted);

/// <summary>
/// The composition root's hooks for following a talker. The required fields must be wired;
/// the optional ones default to non-capturing no-ops.
/// </summary>
public sealed class TalkerFollowHost
{
    /// <summary>
    /// These four are required, so an initializer that omits one does not compile.
    /// </summary>
    public required Func<AppSettings> Settings { get; init; }
    public required Func<IReadOnlyList<NamedInput>> NamedInputs { get; init; }
    public required Func<Guid, (float DbMax, float DbmTruePeak)?> Voice { get; init; }
    public required Func<AutoSwitcherEngine> Engine { get; init; }
    /// <summary>The zone a source is known to be on, or null when none is.</summary>
    public Func<Guid, Guid?> ActiveZone { get; init; } = _ => null;
    /// <summary>Whether the source is the feed that is currently on PROGRAM.</summary>
    public Func<Guid, bool> IsOnProgram { get; init; } = _ => false;
    /// <summary>Recalls a saved zone (camera, zone).</summary>
    public Action<Guid, Guid> RecallZone { get; init; } = (_, _) => { };
    /// <summary>Moves a camera to a zone (camera, zone, when ready, when failed).</summary>
    public Action<Guid, Guid, Action, Action> FollowToZone { get; init; } = (_, _, ready, _) => ready();
}
