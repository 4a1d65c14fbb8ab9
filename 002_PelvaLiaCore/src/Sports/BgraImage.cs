namespace PelvaLia.Core.Sports;

/// <summary>
/// A frame as top-down, tightly packed BGRA bytes.
/// </summary>
public sealed record BgraImage(byte[] Bgra, int Width, int Height);
