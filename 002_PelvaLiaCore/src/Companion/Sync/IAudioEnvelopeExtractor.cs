/*
 * Extracts an audio envelope from a file, by default at most 600 seconds.
 */
namespace PelvaLia.Core.Companion.Sync;

public interface IAudioEnvelopeExtractor
{
    Task<AudioEnvelope> ExtractAsync(string path, double startSeconds = 0,
        double maxSeconds = 600, CancellationToken ct = default);
}
