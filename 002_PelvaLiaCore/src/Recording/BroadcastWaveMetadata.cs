namespace PelvaLia.Core.Recording;

/// BWF (RF64) meta alanları.
public sealed record BroadcastWaveMetadata(
    string Description,
    string OriginatorReference,
    DateTime OriginationDate,
    ulong TimeReference,
    string Ixml,
    string Originator = "PelvaLia");
