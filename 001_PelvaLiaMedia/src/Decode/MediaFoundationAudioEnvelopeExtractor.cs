/*
 * Decodes a media file's audio through Media Foundation and feeds the samples to an
 * EnvelopeBinner, whose result becomes the returned AudioEnvelope. ExtractAsync runs the blocking
 * Extract on the thread pool. Reading starts at startSeconds and stops at end of stream or once
 * maxSeconds of interleaved samples has been consumed. Failures from opening, seeking or reading
 * come back as AudioEnvelopeException with a readable message.
 */
using NAudio.MediaFoundation;
using NAudio.Wave;
using PelvaLia.Core.Companion.Sync;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.Decode;

public sealed class MediaFoundationAudioEnvelopeExtractor : IAudioEnvelopeExtractor
{
    public Task<AudioEnvelope> ExtractAsync(string path, double startSeconds = 0, double maxSeconds = 600,
        CancellationToken ct = default) => Task.Run(() => Extract(path, startSeconds, maxSeconds, ct), ct);

    private static AudioEnvelope Extract(string path, double startSeconds, double maxSeconds, CancellationToken ct)
    {
        MediaFoundationApi.Startup();
        MediaFoundationReader reader;
        try
        {
            reader = new MediaFoundationReader(path, new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true });
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or FileNotFoundException or ArgumentException)
        {
            // A COMException on a file that exists is reported as a missing audio track; any other
            // caught failure reports the exception's own message.
            throw new AudioEnvelopeException(ex is System.Runtime.InteropServices.COMException && File.Exists(path)
                ? "That recording has no audio track to match on." : "Could not read the audio: " + ex.Message);
        }

        using (reader)
        {
            var format = reader.WaveFormat;
            var binner = new EnvelopeBinner(format.SampleRate, format.Channels, 8000, 100);
            // The reader is moved only for a positive start, and a failed move is wrapped like an
            // open failure.
            if (startSeconds > 0)
            {
                try { reader.CurrentTime = TimeSpan.FromSeconds(startSeconds); }
                catch (Exception ex) { throw new AudioEnvelopeException("Could not read the audio: " + ex.Message); }
            }
            // Bytes per sample, kept at least 1 so the divisions below never divide by zero.
            var source = Math.Max(1, format.BitsPerSample / 8);
            var floatSource = format.Encoding == WaveFormatEncoding.IeeeFloat;
            // Only 32-bit IEEE float and 16-bit PCM are handled.
            if (!floatSource && source != 2) throw new AudioEnvelopeException("Could not read the audio: the sample format is not supported.");
            // Half a second of interleaved audio: 48000 Hz stereo float gives 48000*2*4/2 = 192000
            // bytes, or 48000 float slots.
            var buffer = new byte[format.SampleRate * format.Channels * source / 2];
            var floats = new float[buffer.Length / source];
            // Counts interleaved samples, not frames. The cast to long before multiplying by
            // channels avoids int overflow: 600 s at 48000 Hz stereo is 57,600,000.
            var budget = (long)(maxSeconds * format.SampleRate) * format.Channels;
            long consumed = 0;
            try
            {
                while (consumed < budget)
                {
                    ct.ThrowIfCancellationRequested();
                    int samples = reader.Read(buffer, 0, buffer.Length) / source;
                    if (samples <= 0) break;
                    // Trims the last block so the total never passes the budget.
                    samples = (int)Math.Min(samples, budget - consumed);
                    if (floatSource) Buffer.BlockCopy(buffer, 0, floats, 0, samples * 4);
                    else for (int i = 0; i < samples; i++) floats[i] = BitConverter.ToInt16(buffer, i * 2) / 32768f;
                    binner.Add(floats.AsSpan(0, samples));
                    consumed += samples;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex) { throw new AudioEnvelopeException("Could not read the audio: " + ex.Message); }
            return new AudioEnvelope(binner.Finish(), 100);
        }
    }
}
