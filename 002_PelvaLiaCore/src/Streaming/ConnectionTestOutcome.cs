namespace PelvaLia.Core.Streaming;

/// <summary>The result of the last connection test for a destination.</summary>
public sealed record ConnectionTestOutcome(bool Success, string Message, DateTime TestedAt);
