namespace PelvaLia.Core.Ptz;

/// <summary>Metadata for a PTZ preset.</summary>
public sealed record PtzPresetInfo(
    Guid Id,
    string Name,
    int PresetIndex,
    float RecallSpeed = 0.5f,
    byte[]? ThumbnailData = null);
