using PelvaLia.Core.Recording;

namespace PelvaLia.Media.Encode;

/// <summary>
/// A video frame an encoder may keep past the call that hands it in: <see cref="Retain"/> takes a
/// reference (or a copy) that stays readable until it is disposed.
/// </summary>
public interface IMediaFrame : IVideoFrameHandle
{
    IRetainedFrame Retain();
}

/// <summary>A retained frame: tightly packed BGRA pixels, readable until disposed.</summary>
public interface IRetainedFrame : IDisposable
{
    int Width { get; }
    int Height { get; }
    ReadOnlyMemory<byte> ReadBgra();
}
