/*
 * Holds one movement update as an immutable record: the movement name is required, and every other
 * setting stays null unless given.
 */
namespace PelvaLia.Core.Control;

public sealed record MovementUpdateRequest(
    string Movement,
    string? Name = null,
    double? Speed = null,
    double? Seconds = null,
    int? TargetPreset = null,
    int? FromPreset = null,
    int? ToPreset = null,
    string? Axis = null,
    bool? PositiveDirection = null,
    double? PreRollSeconds = null,
    double? DwellSeconds = null,
    bool? ReturnsToStart = null);
