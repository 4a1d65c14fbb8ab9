/*
 * Plays credits music. It keeps one playback Run per overlay id in a dictionary guarded by a lock.
 * Start disposes any existing run for that id and begins a new one for a non-empty list; Stop and
 * Dispose tear runs down. Each Run opens its tracks one after another with NAudio, chaining to the
 * next track through the output's PlaybackStopped event, and skips files that fail with the listed
 * exceptions. Volume is read from the supplied function once per track and clamped to the range 0
 * to 1.
 */
using NAudio.Wave;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Media.Graphics;

// Plays the credits' music. One track at a time per overlay, in list
// order — a new list replaces whatever was playing for that overlay.
public sealed class CreditsMusicPlayer : ICreditsMusicHost, IDisposable
{
    private readonly Func<double> _volume;
    private readonly Dictionary<Guid, Run> _runs = new();

    /// <summary>
    /// Without a master volume function, every track plays at full volume, 1.0.
    /// </summary>
    public CreditsMusicPlayer(Func<double>? masterVolume = null) =>
        _volume = masterVolume ?? (() => 1.0);

    public void Start(Guid overlayId, IReadOnlyList<string> trackPaths)
    {
        lock (_runs)
        {
            // Passing an empty list therefore just stops that overlay's music.
            if (_runs.Remove(overlayId, out var old)) old.Dispose();
            if (trackPaths.Count > 0)
                _runs[overlayId] = new Run(trackPaths, _volume);
        }
    }

    public void Stop(Guid overlayId)
    {
        lock (_runs)
            if (_runs.Remove(overlayId, out var r)) r.Dispose();
    }

    public void Dispose()
    {
        lock (_runs)
        {
            foreach (var r in _runs.Values) r.Dispose();
            _runs.Clear();
        }
    }

    private sealed class Run : IDisposable
    {
        private readonly IReadOnlyList<string> _tracks;
        private readonly Func<double> _volume;
        /// <summary>
        /// Set by Dispose and checked both by the loop and by the PlaybackStopped handler, so no
        /// further track starts once the run is disposed.
        /// </summary>
        private bool _stopped;
        private WaveOutEvent? _out;
        private AudioFileReader? _reader;
        /// <summary>
        /// Starts at -1 so the first ++_index in Next opens track 0.
        /// </summary>
        private int _index = -1;

        public Run(IReadOnlyList<string> tracks, Func<double> volume)
        {
            _tracks = tracks;
            _volume = volume;
            Next();
        }

        private void Next()
        {
            // Next also runs from the previous track's PlaybackStopped handler, so it releases
            // that output and reader first.
            Cleanup();
            // The loop ends when the run is stopped or every remaining track has been tried. After
            // the last track, nothing plays and the list does not repeat.
            while (!_stopped && ++_index < _tracks.Count)
            {
                try
                {
                    _reader = new AudioFileReader(_tracks[_index])
                        { Volume = (float)Math.Clamp(_volume(), 0, 1) };
                    _out = new WaveOutEvent();
                    _out.Init(_reader);
                    // When a track ends, this handler advances to the next one in the list.
                    _out.PlaybackStopped += (_, _) => { if (!_stopped) Next(); };
                    _out.Play();
                    return;
                }
                catch (Exception ex) when (ex is IOException
                    or InvalidOperationException
                    or NAudio.MmException or System.Runtime.InteropServices.COMException)
                {
                    // Cleanup releases whatever was partly opened, and the loop then moves on to
                    // the next index.
                    Cleanup(); // skip a track we can't open
                }
            }
        }

        private void Cleanup()
        {
            _out?.Dispose();
            _reader?.Dispose();
            _out = null;
            _reader = null;
        }

        public void Dispose()
        {
            _stopped = true;
            Cleanup();
        }
    }
}
