using Whisper.net;
using PelvaLia.Core.Vision.Speech;

namespace PelvaLia.Media.Speech;

/// <summary>
/// Whisper.net as an <see cref="ISpeechRecognizerBackend"/>.
///
/// Each recognition reports the text of all decoded segments and the lowest no-speech probability among them
/// (1 when no segment was decoded).
/// </summary>
public sealed class WhisperBackend : ISpeechRecognizerBackend, IDisposable
{
    private readonly WhisperFactory _factory;
    private readonly string _language;
    private readonly int? _threads;
    /// <summary>
    /// Not readonly: SetPrompt replaces it under _gate.
    /// </summary>
    private WhisperProcessor _processor;
    private readonly int _minimumSamples;

    private readonly object _gate = new();
    /// <summary>
    /// Filled by OnSegment while Process runs, and reset at the start of each Recognize.
    /// </summary>
    private readonly System.Text.StringBuilder _text = new();
    private float _noSpeech = 1f;
    private bool _any;

    public WhisperBackend(string modelPath, string language = "en", int sampleRate = 16000, double minimumSeconds = 1.0,
        int? threads = null)
    {
        // Shorter windows are zero-padded up to this many samples before decoding.
        _minimumSamples = (int)Math.Ceiling(minimumSeconds * sampleRate);
        _language = language;
        _threads = threads;
        _factory = WhisperFactory.FromPath(modelPath);
        _processor = Build(null);
    }

    private WhisperProcessor Build(string? prompt)
    {
        var builder = _factory.CreateBuilder()
            .WithLanguage(_language)
            // No text is carried from one decode into the next.
            .WithNoContext()
            .WithTemperature(0f)
            .WithSegmentEventHandler(OnSegment);
        if (!string.IsNullOrWhiteSpace(prompt))
            builder = builder.WithPrompt(prompt);

        // Whisper's decoder is CPU-bound; give it some cores, but leave the rest to program playback and encoding
        // running on the same machine.
        return builder.WithThreads(_threads ?? Math.Clamp(Environment.ProcessorCount / 2, 1, 8)).Build();
    }

    /// <summary>
    /// Biases the next decode towards names the broadcast is known to use, by rebuilding the processor with the
    /// given prompt.
    /// </summary>
    public void SetPrompt(string? prompt)
    {
        lock (_gate)
        {
            // Swapped under the same lock a decode holds, so a running decode never sees its processor disposed.
            var previous = _processor;
            _processor = Build(prompt);
            previous.Dispose();
        }
    }

    public Recognition Recognize(ReadOnlySpan<float> pcm16k)
    {
        // Pad short *copies* rather than the caller's buffer: the streaming window is reused every step.
        var work = pcm16k.Length >= _minimumSamples ? pcm16k.ToArray() : new float[_minimumSamples];
        if (work.Length > pcm16k.Length)
            pcm16k.CopyTo(work);

        _text.Clear();
        _noSpeech = 1f;
        _any = false;

        lock (_gate)
            _processor.Process(work);

        // With no segment decoded, the result counts as certain no-speech (1).
        return new Recognition(_text.ToString().Trim(), _any ? _noSpeech : 1f);
    }

    private void OnSegment(SegmentData segment)
    {
        _text.Append(segment.Text);
        // The first segment sets the value; later ones can only lower it.
        _noSpeech = _any ? Math.Min(_noSpeech, segment.NoSpeechProbability) : segment.NoSpeechProbability;
        _any = true;
    }

    public void Dispose()
    {
        lock (_gate)
            _processor.Dispose();
        // The processor goes first, then the factory that built it.
        _factory.Dispose();
    }
}
