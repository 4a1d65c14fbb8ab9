namespace PelvaLia.Core.Recording;

/// <summary>
/// A chunk of interleaved PCM samples from a device.
/// </summary>
/// <param name="Samples">Interleaved float samples.</param>
/// <param name="SampleRate">Frames per second per channel.</param>
/// <param name="Channels">Channel count.</param>
/// <param name="HostTime">Session-clock time at which the source filled this buffer.</param>
public readonly record struct AudioBuffer(
    ReadOnlyMemory<float> Samples,
    int SampleRate,
    int Channels,
    double HostTime)
{
    /// <summary>
    /// A trailing partial frame is dropped. For example, 7 samples over 2 channels give 3 frames.
    /// No channels give 0 frames.
    /// </summary>
    public int FrameCount => Channels > 0 ? Samples.Length / Channels : 0;
}
