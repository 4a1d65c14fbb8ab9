/*
 * Turns the separate-audio format setting into a writer with a single separate-audio role and
 * wraps that writer as an audio sink. Open parses the format name and builds a WriterSpec whose
 * audio part carries the format, bitrate, sample rate and channel count. It returns a Sink that
 * interleaves left and right input and feeds the writer, tagging each buffer with a running sample
 * position.
 */
using PelvaLia.Core.Audio;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Media.Recording;

namespace PelvaLia.Media.Encode;

/// <summary>
/// Encodes the system-audio mix to a standalone AAC / ALAC / Linear PCM file (the
/// "Separate Audio Format" setting).
/// </summary>
public sealed class FfmpegAudioFileSinkFactory : IAudioFileSinkFactory
{
    /// <summary>
    /// Matching ignores case, and any name other than ALAC or WAV, including an empty one, selects
    /// AAC.
    /// </summary>
    private static SeparateAudioFormat Parse(string f) => f.ToUpperInvariant() switch
    {
        "ALAC" => SeparateAudioFormat.AppleLossless,
        "WAV" => SeparateAudioFormat.Wav,
        _ => SeparateAudioFormat.Aac,
    };

    public bool Supports(string format) => FfmpegAudioEncoder.Supports(Parse(format));

    public IAudioFileSink? Open(string path, string format, int sampleRate, int channels, int bitrateKbps)
    {
        try
        {
            var fmt = Parse(format);
            var spec = new WriterSpec(
                WriterRole.SeparateAudio, path,
                RecordingCodec.H264, RecordingContainer.Mp4,
                0, 0, 30, null, false,
                new AudioFileSpec(fmt, bitrateKbps * 1000, sampleRate, channels),
                5.0, null);
            var writer = new FfmpegFileWriter(spec, 6);
            return new Sink(writer, channels, sampleRate);
        }
        catch (Exception)
        {
            // Any failure while parsing, building the spec or opening the writer is reported as
            // null rather than thrown.
            return null;
        }
    }

    private sealed class Sink(FfmpegFileWriter writer, int channels, int sampleRate) : IAudioFileSink
    {
        /// <summary>
        /// Count of sample frames written so far, passed as the start position of each buffer;
        /// three calls of 512 samples start at 0, 512 and 1024.
        /// </summary>
        private long _samples;

        public void Write(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
        {
            var frame = new float[left.Length * channels];
            for (int i = 0; i < left.Length; i++)
            {
                frame[i * channels] = left[i];
                // With a single channel only the left samples are written.
                if (channels > 1) frame[i * channels + 1] = right[i];
            }
            writer.AppendAudio(new AudioBuffer(frame, sampleRate, channels, 0.0), _samples);
            _samples += left.Length;
            // Fail loudly instead of silently dropping audio into a dead writer.
            if (writer.Status == WriterStatus.Failed)
                throw new IOException(writer.Error ?? "audio writer failed");
        }

        public void Dispose() => writer.Finish(TimeSpan.FromSeconds(10));
    }
}
