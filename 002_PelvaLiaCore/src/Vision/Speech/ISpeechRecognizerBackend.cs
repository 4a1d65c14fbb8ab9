namespace PelvaLia.Core.Vision.Speech;

/// <summary>
/// Speech recognition backend seam.
/// </summary>
public interface ISpeechRecognizerBackend
{
    /// <summary>Recognizes the given 16kHz mono PCM.</summary>
    Recognition Recognize(ReadOnlySpan<float> pcm16k);
}
