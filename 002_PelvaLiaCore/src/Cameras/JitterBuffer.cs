using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Cameras
{
    /// <summary>Pacing-buffert för mottagna bilder: varje bild får en
    /// frigöringstid högst targetDelay fram, och presentationstiderna följer
    /// källans period.</summary>
    public sealed class JitterBuffer<T> where T : class
    {
        private readonly Queue<(T Frame, double ReleaseAt)> _queue = new();
        private readonly object _gate = new();
        private readonly NdiTimings _t;
        // Tidpunkt då nästa bild tidigast får presenteras.
        private double? _nextPresentationAt;
        private T _lastPaced;

        public JitterBuffer(NdiTimings timings)
        {
            _t = timings;
        }

        /// <summary>Periodens längd i sekunder från källans nominella fps
        /// (30 om okänd), begränsad till 10–60 fps.</summary>
        public static double Period(double fps)
        {
            // Fps of 1 or less counts as unknown and uses 30. Otherwise it is clamped to 10–60, so
            // 120 fps gives 1/60 s and 5 fps gives 0.1 s.
            return 1.0 / Math.Clamp(fps > 1 ? fps : 30, 10, 60);
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    return _queue.Count;
                }
            }
        }

        /// <summary>Lägg bilden med frigöringstid: nästa förväntade
        /// presentation, dock inte tidigare än nu och högst targetDelay fram.
        /// Ligger nästa presentation mer än targetDelay bakåt släpps bilden om
        /// targetDelay. Kön hålls till JitterMaxQueuedFrames bilder.</summary>
        public void Enqueue(T frame, double now, double fps)
        {
            double targetDelay = _t.JitterTargetDelaySeconds;
            double period = Period(fps);
            lock (_gate)
            {
                double releaseAt;
                // A scheduled time is used only if it lies less than targetDelay in the past.
                // Anything older, or no schedule yet, restarts pacing at now + targetDelay.
                if (_nextPresentationAt is double next &&
                    next > now - targetDelay)
                {
                    // With now 10 and targetDelay 0.1: next 10.04 gives 10.04, next 9.95 gives 10
                    // and next 10.5 is capped at 10.1.
                    releaseAt = Math.Min(Math.Max(next, now), now + targetDelay);
                }
                else
                {
                    releaseAt = now + targetDelay;
                }
                // The next slot is one period after this frame even if the frame is later trimmed,
                // so the pace never waits for the queue.
                _nextPresentationAt = releaseAt + period;
                _queue.Enqueue((frame, releaseAt));
                // Trimming drops the oldest frames first, and the newest are kept.
                while (_queue.Count > _t.JitterMaxQueuedFrames)
                {
                    _queue.Dequeue();
                }
            }
        }

        /// <summary>Släpp alla bilder vars frigöringstid har passerat och
        /// returnera den senast presenterade.</summary>
        public T Latest(double now)
        {
            lock (_gate)
            {
                // Release times are non-decreasing in queue order, so stopping at the first future
                // frame releases exactly the due ones. Only the last due frame is returned, and
                // earlier due frames are skipped.
                while (_queue.Count > 0 && _queue.Peek().ReleaseAt <= now)
                {
                    _lastPaced = _queue.Dequeue().Frame;
                }
                // This is null until a frame has been released, and again after Stop.
                return _lastPaced;
            }
        }

        /// <summary>Töm kön och presentationstidpunkten; senast presenterade
        /// bild behålls.</summary>
        public void ClearQueue()
        {
            lock (_gate)
            {
                _queue.Clear();
                _nextPresentationAt = null;
            }
        }

        /// <summary>Vid stopp: tömmer kön och allt tillstånd, även senast
        /// presenterade bild.</summary>
        public void Stop()
        {
            lock (_gate)
            {
                _queue.Clear();
                _nextPresentationAt = null;
                _lastPaced = null;
            }
        }

        /// <summary>Senast presenterade bild.</summary>
        public T LastShown
        {
            get
            {
                lock (_gate)
                {
                    return _lastPaced;
                }
            }
        }
    }
}
