namespace PelvaLia.Core.Recording;

/// <summary>One transcribed line and the programme time, in seconds, it starts at.</summary>
public sealed record TranscriptRow(double Start, string Text);
