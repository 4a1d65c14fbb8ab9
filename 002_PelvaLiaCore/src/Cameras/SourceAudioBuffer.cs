namespace PelvaLia.Core.Cameras;

/// <summary>Deinterleaved Float32 audio from one source. Channels[ch][i].</summary>
public sealed record SourceAudioBuffer(float[][] Channels, int SampleRate, double TimestampSeconds);
