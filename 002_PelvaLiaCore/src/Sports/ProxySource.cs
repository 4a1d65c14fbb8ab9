namespace PelvaLia.Core.Sports;

/// <summary>Geometry of the clip being presented.</summary>
public readonly record struct ProxySource(int Width, int Height, double Duration, double FrameRate);
