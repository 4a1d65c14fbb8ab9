using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz;

/// <summary>What a camera’s pan/tilt needs over the wire, derived from the calibration.</summary>
public sealed record MovementRequirements
{
    /// <summary>The lowest command magnitude that reliably produces motion.</summary>
    public required double MinSpeed { get; init; }

    /// <summary>The largest command magnitude the camera takes.</summary>
    public double MaxSpeed { get; init; } = 1.0;

    /// <summary>True where a camera needs its motion commands ramped.</summary>
    public required bool NeedsRamp { get; init; }

    /// <summary>True where pan and tilt must go as one combined PTZ command.</summary>
    public required bool NeedsSimultaneousPanTilt { get; init; }

    /// <summary>True where zoom must go in that same simultaneous command as a nonzero pan/tilt.</summary>
    public required bool NeedsSimultaneousZoomWithPanTilt { get; init; }

    /// <summary>True where presets are needed for positioning.</summary>
    public required bool NeedsPresets { get; init; }

    /// <summary>How often a continuous command should be re-sent.</summary>
    public double CommandHz { get; init; } = 1.0;

    /// <summary>True where a move must be quiet.</summary>
    public required bool MustBeQuiet { get; init; }

    /// <summary>True where the lens is involved in the movement.</summary>
    public required bool UsesLens { get; init; }

    /// <summary>Which axis these requirements describe.</summary>
    public required PtzAxis Axis { get; init; }
}

/// <summary>
/// One stage in the Calibration Wizard's sequence, persisted as it is confirmed or skipped.
/// </summary>
public sealed record CalibrationStep
{
    /// <summary>
    /// The JSON names are fixed here, so renaming a property or changing the serializer's naming
    /// policy leaves the stored field names unchanged.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonRequired]
    public required int Id { get; init; }

    /// <summary>
    /// JsonRequired makes deserialization throw a JsonException when this field is missing. It
    /// checks only that the field is present, not that its value is non-null.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonRequired]
    public required string Name { get; init; } = "";

    [JsonPropertyName("outcome")]
    [JsonRequired]
    public required CalibrationOutcome Outcome { get; init; }

    /// <summary>
    /// Because the property is required, every initializer must still set it, so this default never
    /// survives construction.
    /// </summary>
    [JsonPropertyName("detail")]
    [JsonRequired]
    public required string Detail { get; init; } = "";
}
