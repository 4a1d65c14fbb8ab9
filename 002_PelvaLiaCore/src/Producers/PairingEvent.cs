namespace PelvaLia.Core.Producers;

// Raised on the studio when a producer device pairs.
public sealed record PairingEvent(string ProducerId, DateTime At);
