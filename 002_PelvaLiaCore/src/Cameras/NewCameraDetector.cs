using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Cameras
{
    /// <summary>Upptäckt av nya sändarkameror efter start: ren logik utan
    /// UI-koppling.</summary>
    public sealed class NewCameraDetector
    {
        /// <summary>Okända källor noteras som nya först när så här många
        /// sekunder gått sedan appstart.</summary>
        public double NewSourceDetectionDelaySeconds { get; set; } = 5;

        /// <summary>
        /// An ID stays known for this detector's lifetime unless Reset replaces the set.
        /// </summary>
        private readonly HashSet<Guid> _known = new();

        /// <summary>Lägg till ID:n som redan finns vid start, så att de inte
        /// räknas som nya.</summary>
        public void Seed(IEnumerable<Guid> ids) => _known.UnionWith(ids);

        /// <summary>Är ID:t redan känt?</summary>
        public bool IsKnown(Guid id) => _known.Contains(id);

        /// <summary>Nollställ mängden till exakt dessa ID:n.</summary>
        public void Reset(IEnumerable<Guid> ids)
        {
            _known.Clear();
            _known.UnionWith(ids);
        }

        /// <summary>Resultat för en omgång: <paramref name="AutoStart"/> ska startas direkt,
        /// <paramref name="PendingNew"/> noteras som "Ny".</summary>
        public sealed record Result(IReadOnlyList<Guid> AutoStart, IReadOnlyList<Guid> PendingNew);

        /// <summary>Kör upptäckten för en omgång av källistan.</summary>
        /// <param name="sourceIds">Källornas ID:n.</param>
        /// <param name="isRemoved">True om källan är borttagen.</param>
        /// <param name="previouslyKnown">True om källan är känd sedan
        /// tidigare.</param>
        /// <param name="secondsSinceAppStart">Sekunder sedan appstart.</param>
        public Result Detect(
            IEnumerable<Guid> sourceIds,
            Func<Guid, bool> isRemoved,
            Func<Guid, bool> previouslyKnown,
            double secondsSinceAppStart)
        {
            var autoStart = new List<Guid>();
            var pendingNew = new List<Guid>();

            foreach (var id in sourceIds)
            {
                if (_known.Contains(id)) continue;
                // The ID is marked known before the checks, so each ID is decided exactly once.
                // One seen while removed or before the delay is not reported in later rounds, and
                // duplicates within a round are handled once.
                _known.Add(id);

                // Borttagna källor varken startas eller noteras.
                if (isRemoved(id)) continue;

                // Sources known from earlier start directly regardless of the delay. Only unknown
                // ones must wait for NewSourceDetectionDelaySeconds.
                if (previouslyKnown(id))
                {
                    autoStart.Add(id);
                }
                else if (secondsSinceAppStart >= NewSourceDetectionDelaySeconds)
                {
                    pendingNew.Add(id);
                }
            }

            return new Result(autoStart, pendingNew);
        }

        /// <summary>Första lediga plats (grupp, nummer 1–9) bland de
        /// tilldelade kameragrupperna, eller null om alla är upptagna.</summary>
        public static (string Group, int Number)? FirstFreeSlot(
            Func<string, IReadOnlyCollection<int>> usedNumbers)
        {
            // Groups are searched in CameraGroups.Assigned order, and numbers from 1 to 9, so an
            // earlier group is filled before a later one is used.
            foreach (var group in CameraGroups.Assigned)
            {
                var used = usedNumbers(group);
                for (var number = 1; number <= 9; number++)
                {
                    if (!used.Contains(number))
                    {
                        return (group, number);
                    }
                }
            }
            return null;
        }
    }
}
