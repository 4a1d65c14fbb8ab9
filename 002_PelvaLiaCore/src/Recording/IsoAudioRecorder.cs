using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>The clock every isolated take shares, fixed once at the start of the capture.</summary>
/// <param name="StartTimecode">The timecode at which the take began.</param>
/// <param name="RecordingName">The take's name, written into each file's metadata.</param>
public sealed record IsoAudioSession(
    double SessionStart,
    DateTime StartedAt,
    Timecode StartTimecode,
    string RecordingName);

/// <summary>
/// One broadcast wave file for one isolated feed, carrying the take's start time and channel names
/// in its metadata.
/// </summary>
public sealed class IsoAudioRecorder
{
    public const int SampleRate = 48000;

    private readonly BroadcastWaveWriter _wave;

    /// <summary>Held packets, by the id the arrival went in under, until the alignment releases them.</summary>
    private readonly Dictionary<int, float[][]> _held = new Dictionary<int, float[][]>();
    private readonly IsoAudioAlignment _alignment;
    private readonly Channel<(float[][] Planar, double Arrival)> _queue =
        Channel.CreateUnbounded<(float[][] Planar, double Arrival)>(new UnboundedChannelOptions { SingleReader = true });
    private readonly LinearResampler _resampler = new LinearResampler();
    private readonly Task _worker;
    private readonly ILog? _log;

    private int _nextId;

    /// <summary>Once set, nothing more is written.</summary>
    private volatile bool _closed;

    public string Path { get; }
    public int Channels { get; }

    private IsoAudioRecorder(string path, int channels, BroadcastWaveWriter wave,
                             double sessionStart, ILog? log)
    {
        Path = path;
        Channels = channels;
        _wave = wave;
        _log = log;
        _alignment = new IsoAudioAlignment(SampleRate, sessionStart);
        // StartNew with an async lambda returns a task of a task. Unwrap gives the one that ends
        // when Run ends, which is what Finish waits on.
        _worker = Task.Factory.StartNew(() => Run(), CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    /// <param name="sourceChannels">The feed's channel count. One stays mono; two or more become a
    /// stereo pair of the first two channels.</param>
    public static IsoAudioRecorder? Open(string path, int sourceChannels, IsoAudioSession session,
                                    string sourceName, string? role = null, ILog? log = null)
    {
        int channels = Math.Clamp(sourceChannels, 1, 2);
        // Counts samples at 48000 Hz: a start of 3600 s gives 172,800,000.
        ulong timeReference = (ulong)Math.Round(session.StartTimecode.Seconds * SampleRate);
        var description = new List<string> { sourceName + ", recorded by PelvaLia" };
        if (!string.IsNullOrEmpty(role))
        {
            description.Add("Role: " + role);
        }
        string ixml = BroadcastWave.Ixml("PelvaLia", session.RecordingName, "1", session.RecordingName,
            string.Join(". ", description), session.StartTimecode.Rate, SampleRate, timeReference,
            channels == 1 ? new[] { sourceName } : new[] { sourceName + " L", sourceName + " R" });
        // Originator reference holds 32 bytes; a longer name keeps its tail.
        string originator = session.RecordingName.Length <= 32
            ? session.RecordingName
            : session.RecordingName[^32..];
        var metadata = new BroadcastWaveMetadata(sourceName + " - " + session.RecordingName, originator,
            session.StartedAt, timeReference, ixml, "PelvaLia");
        try
        {
            return new IsoAudioRecorder(path, channels, new BroadcastWaveWriter(path, SampleRate, channels, metadata),
                                   session.SessionStart, log);
        }
        catch (Exception ex)
        {
            log?.Error(LogCategory.Recording,
                $"IsoAudioRecorder: could not open {System.IO.Path.GetFileName(path)} for writing: {ex.Message}");
            // Callers get null rather than an exception when the file can't be created.
            return null;
        }
    }

    /// <summary>Copies and resamples the audio, then hands it off without waiting for the disk.</summary>
    /// <param name="arrival">When the audio entered the program, in session seconds.</param>
    public void Write(AudioBuffer buffer, double arrival)
    {
        if (_closed || buffer.Channels <= 0 || buffer.FrameCount <= 0)
        {
            return;
        }
        int frames = buffer.FrameCount;
        var samples = buffer.Samples.Span;
        var planar = new float[Channels][];
        for (int c = 0; c < Channels; c++)
        {
            var channel = planar[c] = new float[frames];
            // A buffer with fewer channels than the file repeats its last channel, so a mono
            // buffer fills both sides of a stereo file.
            int source = Math.Min(c, buffer.Channels - 1);
            for (int i = 0; i < frames; i++)
            {
                // Samples are interleaved: frame i of channel c sits at i times the channel count
                // plus c.
                channel[i] = samples[i * buffer.Channels + source];
            }
        }
        // The resampler carries position and the last samples between chunks, so calls to it are
        // serialized.
        lock (_resampler)
        {
            planar = _resampler.Convert(planar, buffer.SampleRate, SampleRate);
        }
        // A short chunk can resample to no frames. It is not queued, so the alignment never sees
        // an empty packet.
        if (planar[0].Length > 0)
        {
            // Once Finish has completed the writer, TryWrite fails and this audio is dropped.
            _queue.Writer.TryWrite((planar, arrival));
        }
    }

    /// <summary>
    /// Feeds the alignment in arrival order and writes what it releases, off the caller's thread.
    /// </summary>
    private async Task Run()
    {
        await foreach (var (planar, arrival) in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // After a failure the queue is still drained, but nothing more reaches the alignment.
            if (_closed)
            {
                continue;
            }
            // Only this worker touches the ids, the held packets and the alignment while it runs.
            int id = _nextId++;
            _held[id] = planar;
            WriteReleases(_alignment.Add(id, planar[0].Length, arrival));
        }
    }

    private void WriteReleases(IReadOnlyList<IsoAudioAlignment.Release> releases)
    {
        foreach (var release in releases)
        {
            // A released packet is removed even when closed, so its audio is not kept.
            if (!_held.Remove(release.Id, out var planar) || _closed)
            {
                continue;
            }
            try
            {
                if (release.Silence > 0)
                {
                    // Silence on packet 0 is the take's lead-in, not lost audio, so it is not
                    // logged.
                    if (release.Id > 0)
                    {
                        _log?.Info(LogCategory.Recording,
                            $"IsoAudioRecorder: {System.IO.Path.GetFileName(Path)}: {release.Silence / (double)SampleRate:0.00} s of lost audio written as silence, keeping it on the recording's timeline");
                    }
                    _wave.AppendSilence(release.Silence);
                }
                // Skip is nonzero only for the first packet, trimming audio from before the
                // session start.
                _wave.Append(planar, (int)release.Skip, planar[0].Length - (int)release.Skip);
            }
            catch (Exception ex)
            {
                _log?.Error(LogCategory.Recording,
                    $"IsoAudioRecorder: write failed for {System.IO.Path.GetFileName(Path)}: {ex.Message}");
                // Any write error stops the file. Later releases are dropped, and Finish skips the
                // flush.
                _closed = true;
            }
        }
    }

    /// <returns>Whether the worker drained within <paramref name="timeout"/>.</returns>
    public bool Finish(TimeSpan timeout)
    {
        _queue.Writer.TryComplete();
        bool drained = _worker.Wait(timeout);
        try
        {
            // If the drain timed out, the worker may still be using the alignment, so the flush is
            // skipped. The file is finished either way, once the worker has ended.
            if (drained && !_closed)
            {
                WriteReleases(_alignment.Flush());
            }
            _closed = true;
            if (!drained)
            {
                _worker.ContinueWith(_ => FinishWave(), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
                return false;
            }
            _wave.Finish();
            return drained;
        }
        catch (Exception ex)
        {
            _log?.Error(LogCategory.Recording,
                $"IsoAudioRecorder: finish failed for {System.IO.Path.GetFileName(Path)}: {ex.Message}");
            return false;
        }
    }

    private void FinishWave()
    {
        try
        {
            _wave.Finish();
        }
        catch (Exception ex)
        {
            _log?.Error(LogCategory.Recording,
                $"IsoAudioRecorder: finish failed for {System.IO.Path.GetFileName(Path)}: {ex.Message}");
        }
    }

    /// <summary>Carries position across chunks, so the stream is continuous where naive per-chunk rounding drifts.</summary>
    private sealed class LinearResampler
    {
        private int _fromRate;
        private double _pos;
        private float[]? _last;

        public float[][] Convert(float[][] planar, int from, int to)
        {
            // Passthrough also clears state, so a later change of rate starts fresh.
            if (from == to || from <= 0)
            {
                _fromRate = from;
                _last = null;
                return planar;
            }
            // A new rate or channel count restarts at position 0, with each channel's first sample
            // standing in for the previous chunk.
            if (from != _fromRate || _last == null || _last.Length != planar.Length)
            {
                _fromRate = from;
                _pos = 0;
                _last = new float[planar.Length];
                for (int c = 0; c < planar.Length; c++)
                {
                    _last[c] = planar[c][0];
                }
            }
            double step = from / (double)to;
            int n = planar[0].Length;
            var output = new List<float>[planar.Length];
            for (int c = 0; c < planar.Length; c++)
            {
                output[c] = new List<float>((int)(n / step) + 2);
            }
            // The small tolerance keeps the last sample when the position lands on it within
            // rounding error.
            while (_pos < n - 1 + 1e-9)
            {
                int i = (int)Math.Floor(_pos);
                float frac = (float)(_pos - i);
                for (int c = 0; c < planar.Length; c++)
                {
                    // A negative index falls between chunks, so it interpolates from the previous
                    // chunk's last sample.
                    float a = i < 0 ? _last[c] : planar[c][i];
                    float b = planar[c][Math.Min(i + 1, n - 1)];
                    output[c].Add(a + (b - a) * frac);
                }
                _pos += step;
            }
            // Position becomes relative to the next chunk. E.g. 44100 to 48000 steps by 0.91875
            // and leaves it between -1 and 0.
            _pos -= n;
            for (int c = 0; c < planar.Length; c++)
            {
                _last[c] = planar[c][n - 1];
            }
            return output.Select(l => l.ToArray()).ToArray();
        }
    }
}
