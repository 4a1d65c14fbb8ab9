using PelvaLia.Core.Audio;
using PelvaLia.Core.Recording;

namespace PelvaLia.Media.Audio;

/// <summary>
/// The GUI's isochronous sink: forwards to the recorder only when a recording asked for this source's audio.
/// Source keys may arrive with an "input:" prefix, which is stripped.
/// </summary>
public sealed class SourceAudioRecorderFeed(Func<RecordingService?> recording) : IIsoAudioSink
{
    public void Submit(string key, ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
    {
        // Strips the six-character prefix, so "input:cam1" becomes "cam1".
        string sourceKey = key.StartsWith("input:", StringComparison.Ordinal) ? key[6..] : key;
        RecordingService? r = recording();
        // Checks the gate before allocating, so sources nobody records cost nothing.
        if (r is null || !r.WantsSourceAudio(sourceKey) || left.IsEmpty) return;
        // An empty right channel means mono, and left is duplicated. Otherwise the shorter channel
        // sets the frame count.
        int frames = Math.Min(left.Length, right.IsEmpty ? left.Length : right.Length);
        var interleaved = new float[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            interleaved[i * 2] = left[i];
            interleaved[i * 2 + 1] = right.IsEmpty ? left[i] : right[i];
        }
        r.SubmitSourceAudio(sourceKey, new AudioBuffer(interleaved, sampleRate, 2, 0));
    }

    /// <summary>A camera's planar audio, keyed by the camera's uppercase GUID and gated by WantsSourceAudio.</summary>
    public void SubmitCamera(Guid camera, float[][] planar, int frames, int sampleRate)
    {
        // The "D" form with hyphens, uppercased. Keys are compared in exactly this form.
        string key = camera.ToString("D").ToUpperInvariant();
        RecordingService? r = recording();
        if (r is null || !r.WantsSourceAudio(key) || frames <= 0 || planar.Length == 0) return;
        // Only the first two planes are used. A single plane gives a one-channel buffer, not a
        // duplicated one. Each plane used must hold at least frames samples.
        int ch = Math.Min(2, planar.Length);
        var interleaved = new float[frames * ch];
        for (int i = 0; i < frames; i++) for (int c = 0; c < ch; c++) interleaved[i * ch + c] = planar[c][i];
        r.SubmitSourceAudio(key, new AudioBuffer(interleaved, sampleRate, ch, 0));
    }
}
