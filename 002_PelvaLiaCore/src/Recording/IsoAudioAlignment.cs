using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Recording;

/// <summary>Places each isolated feed's audio on the session timeline, counted in frames.</summary>
public sealed class IsoAudioAlignment
{
    private double rate;
    private double start;

    public IsoAudioAlignment(double sampleRate, double sessionStart)
    {
        rate = sampleRate;
        start = sessionStart;
    }

    /// <summary>
    /// Frames released so far, since the session's start, including lead-in and debited silence.
    /// </summary>
    public long Written { get; private set; }

    private readonly List<Held> _held = new List<Held>();
    private long _heldFrames;
    private double _heldDuration;
    private bool _started;
    private double? _lastArrival;
    private double _longestGap;

    /// <summary>One feed's audio arrived. Returns audio that can now be written, in timeline order.</summary>
    public IReadOnlyList<Release> Add(int id, long frames, double arrival)
    {
        // Arrival less the packet's own length gives when its first frame began.
        double seconds = frames / rate;
        double lateness = arrival - seconds;

        try
        {
            if (!_started)
            {
                // The first packet places the take: lateness past the session start becomes lead-in
                // silence, and an early packet has its first frames skipped.
                long offset = (long)System.Math.Round((lateness - start) * rate);
                // E.g. at 48000 Hz with the session starting at 10.0 s, a packet whose audio began
                // at 10.5 s gets 24000 frames of lead-in, and one that began at 9.99 s skips its
                // first 480 frames.
                var first = offset < 0 ? new Release(id, 0, System.Math.Min(frames, -offset))
                                       : new Release(id, offset, 0);
                Written += first.Silence + frames - first.Skip;
                // If the whole first packet is skipped, nothing is written and the next packet
                // places the take instead.
                _started = Written > 0;
                return new[] { first };
            }

            // The longest gap between arrivals widens how much audio is held back before release.
            if (_lastArrival is not null)
            {
                _longestGap = System.Math.Max(_longestGap, arrival - _lastArrival.Value);
            }
            // The next packet should end here if nothing was lost. Lateness is measured from this
            // point, so an on-time packet shows about its own length.
            double timelineEnd = start + (Written + _heldFrames + _held.Sum(h => h.Silence)) / rate;
            _held.Add(new Held(id, frames, seconds, arrival - timelineEnd));
            _heldFrames += frames;
            _heldDuration += seconds;

            // A packet counts as late once it trails its timeline position by twice its own length.
            double threshold = seconds * 2;
            double span = System.Math.Max(threshold, _longestGap * 2);
            ConfirmGap(threshold, span);

            var releases = new List<Release>();
            // At least one packet always stays held. The head is released only once the packets
            // behind it cover the span: 10 ms packets with a 30 ms longest gap wait for 60 ms
            // behind the head.
            while (_held.Count > 1 && _heldDuration - _held[0].Duration >= span)
            {
                var h = _held[0];
                _held.RemoveAt(0);
                releases.Add(ReleaseOne(h));
            }
            return releases;
        }
        finally
        {
            _lastArrival = arrival;
        }
    }

    public IReadOnlyList<Release> Flush()
    {
        // At the end of the take, confirm any trailing gap, then release everything still held.
        if (_held.Count > 0)
        {
            // A span of zero lets a trailing run of late packets confirm a gap however short it
            // is.
            ConfirmGap(_held[0].Duration * 2, 0);
        }
        var released = _held.Select(ReleaseOne).ToList();
        _held.Clear();
        return released;
    }

    private void ConfirmGap(double threshold, double span)
    {
        int first = _held.FindIndex(h => h.Lateness > threshold);
        if (first < 0)
        {
            return;
        }
        var rest = _held.Skip(first).ToList();
        // A gap is confirmed only when the packets from the first late one on cover the span and
        // every one of them is late.
        if (rest.Sum(h => h.Duration) < span)
        {
            return;
        }
        if (rest.Min(h => h.Lateness) <= threshold)
        {
            return;
        }

        // The smallest lateness from the first late packet on is owed as silence before it, and
        // the packets from there on are no longer late by that much.
        double owed = rest.Min(h => h.Lateness);
        _held[first].Silence += (long)System.Math.Round(owed * rate);
        for (int i = first; i < _held.Count; i++)
        {
            _held[i].Lateness -= owed;
        }
    }

    /// <summary>Releases a held packet, together with the silence owed before it.</summary>
    private Release ReleaseOne(Held h)
    {
        _heldFrames -= h.Frames;
        _heldDuration -= h.Duration;
        Written += h.Silence + h.Frames;
        // Skip is always zero here. Only the first packet skips frames, and it is never held.
        return new Release(h.Id, h.Silence, 0);
    }

    /// <summary>Audio ready to write: silence first, then the packet less its first skipped frames.</summary>
    public readonly record struct Release(int Id, long Silence, long Skip);

    /// <summary>
    /// A class, so ConfirmGap can change entries in place through the list.
    /// </summary>
    private sealed class Held
    {
        public int Id;
        public long Frames;
        public double Duration;

        /// <summary>How far behind its position on the timeline it arrived.</summary>
        public double Lateness;

        /// <summary>Silence owed before it, in frames, once a gap is confirmed.</summary>
        public long Silence;

        public Held(int id, long frames, double duration, double lateness)
        {
            Id = id; Frames = frames; Duration = duration; Lateness = lateness;
        }
    }
}
