using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Cameras
{
    /// <summary>Vakt över bildflödet: ren tidsbaserad logik som avgör när
    /// mottagare utan bilder ska repareras och när kamerabilderna ska
    /// markeras som blockerade.</summary>
    public sealed class NdiFrameFlowWatchdog
    {
        /// <summary>True när reparationerna är uttömda och kontrollen av
        /// blockerad status misslyckats; nollställs när ingen mottagare
        /// längre saknar bilder.</summary>
        public bool CameraFramesBlocked { get; private set; }

        public sealed record Starved(string Name, double StarveSince, int HealCount);

        /// <summary>
        /// One episode per starved receiver. It is removed as soon as the receiver has frames
        /// again, so its heal count starts over on the next starvation.
        /// </summary>
        private readonly Dictionary<string, (double StarveSince, int HealCount, double LastHeal)> _episode = new();

        /// <summary>Timerintervall: en tredjedel av reparationsgränsen, minst
        /// 0,5 s.</summary>
        public static double TimerInterval(double repairAfter) =>
            Math.Max(repairAfter / 3, 0.5);

        public enum Action { None, MarkBlocked, CheckPermission, Heal }

        public sealed record Verdict(Action Action, IReadOnlyList<string> HealNames);

        /// <param name="now">Tidsuret.</param>
        /// <param name="starvedNow">Mottagare som just nu saknar bilder.</param>
        /// <param name="blockedStatusFailed">True om kontrollen av blockerad
        /// status misslyckats.</param>
        public Verdict Check(NdiTimings t, double now, IEnumerable<string> starvedNow,
            bool blockedStatusFailed)
        {
            var starved = starvedNow.ToHashSet();

            // Episoder för mottagare som åter har bilder avslutas.
            foreach (var name in _episode.Keys.Where(k => !starved.Contains(k)).ToList())
            {
                _episode.Remove(name);
            }

            if (starved.Count == 0)
            {
                // The blocked flag clears only when no receiver at all is starved.
                CameraFramesBlocked = false;
                return new Verdict(Action.None, Array.Empty<string>());
            }
            foreach (var name in starved)
            {
                // TryAdd keeps the original start on later ticks. LastHeal starts at negative
                // infinity, so the first heal of a new episode is not delayed by the interval.
                _episode.TryAdd(name, (now, 0, double.NegativeInfinity));
            }

            // Bara mottagare som saknat bilder längre än reparationsgränsen.
            var overdue = starved.Where(n => now - _episode[n].StarveSince >=
                                             t.NoVideoRepairAfterSeconds).ToList();
            if (overdue.Count == 0) return new Verdict(Action.None, Array.Empty<string>());

            // The least-healed overdue receiver decides, so one fresh receiver keeps healing going
            // while others have exhausted their heals.
            var minHealCount = overdue.Min(n => _episode[n].HealCount);

            // Reparationerna uttömda.
            if (minHealCount >= t.HealsBeforeBackoff + t.MaxBackoffDoublings)
            {
                // When heals are exhausted and the status check has not failed, the caller is
                // asked to check permission instead.
                if (blockedStatusFailed)
                {
                    CameraFramesBlocked = true;
                    return new Verdict(Action.MarkBlocked, Array.Empty<string>());
                }
                return new Verdict(Action.CheckPermission, Array.Empty<string>());
            }

            var doublings = Math.Min(
                Math.Max(minHealCount - t.HealsBeforeBackoff + 1, 0),
                t.MaxBackoffDoublings);
            var interval = t.RepairIntervalSeconds * Math.Pow(2, doublings);

            // The most recent heal among all overdue receivers gates everyone, and every overdue
            // receiver is healed and counted together.
            var lastHeal = overdue.Max(n => _episode[n].LastHeal);
            if (now - lastHeal < interval) return new Verdict(Action.None, Array.Empty<string>());

            foreach (var name in overdue)
            {
                var ep = _episode[name];
                _episode[name] = (ep.StarveSince, ep.HealCount + 1, now);
            }
            return new Verdict(Action.Heal, overdue);
        }

        /// <summary>Glöm alla episoder och nollställ blockeringen.</summary>
        public void Clear()
        {
            _episode.Clear();
            CameraFramesBlocked = false;
        }
    }
}
