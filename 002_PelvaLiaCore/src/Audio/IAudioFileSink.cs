/*
 * A disposable sink that takes left and right float spans on each Write.
 */
namespace PelvaLia.Core.Audio;

public interface IAudioFileSink : IDisposable
{
    void Write(System.ReadOnlySpan<float> left, System.ReadOnlySpan<float> right);
}
