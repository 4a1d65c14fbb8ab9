namespace PelvaLia.Core.Recording;

/// <summary>
/// One source's entry in a <c>.multi.json</c> sidecar: its identity, its
/// display name, the file it records into, and whether its recording happens
/// on the device.
/// </summary>
public sealed record SidecarSource(
    string SourceId,
    string DisplayName,
    string? FileName = null,
    bool RecordedOnDevice = false);
