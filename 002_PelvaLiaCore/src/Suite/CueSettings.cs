/*
 * Immutable records naming a camera, with its label, and a zone, by identifier.
 */
namespace PelvaLia.Core.Suite;

public sealed record CueCamera(Guid Id, string Name, string Label);

public sealed record CueZone(Guid Id, string Name);
