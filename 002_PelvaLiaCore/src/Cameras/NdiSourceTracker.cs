using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Cameras
{
    /// <summary>En sedd NDI-källa.</summary>
    public sealed record DiscoveredNdiSource(string Name, string UrlAddress)
    {
        /// <summary>Stabilt ID härlett ur namnet.</summary>
        public Guid Id => SourceIdentity.NdiSourceId(Name);
    }

    /// <summary>Håller reda på sedda NDI-källor: vilka som är synliga nu,
    /// vilka som saknas men väntar ut graceperioden, och alla som någonsin
    /// setts.</summary>
    public sealed class NdiSourceTracker
    {
        private readonly NdiTimings _t;
        private readonly Func<string, bool> _hasRecentFrame;

        private readonly List<DiscoveredNdiSource> _discovered = new();
        private readonly Dictionary<string, double> _missingSince = new();
        private readonly Dictionary<Guid, DiscoveredNdiSource> _known = new();

        /// <summary>Programmets egna utgångar som aldrig får listas som hittad
        /// källa.</summary>
        public IReadOnlyList<string> OwnOutputFragments { get; set; } = new[]
        {
            "PelvaLia Program", "PelvaLia Output", "PelvaLia Clean",
        };

        /// <summary>Ytterligare egna sändarnamn som också ska uteslutas.</summary>
        public IReadOnlyCollection<string> ExtraOwnNames { get; set; } =
            Array.Empty<string>();

        public NdiSourceTracker(NdiTimings timings, Func<string, bool> hasRecentFrame)
        {
            _t = timings;
            _hasRecentFrame = hasRecentFrame;
        }

        /// <summary>Sedda källor just nu, inklusive de som väntar ut
        /// graceperioden.</summary>
        public IReadOnlyList<DiscoveredNdiSource> Discovered => _discovered;

        /// <summary>Alla källor som någonsin setts, per stabilt ID.</summary>
        public IReadOnlyCollection<DiscoveredNdiSource> Known => _known.Values;

        public bool IsOwnOutput(string name)
        {
            // Matching is an ordinal, case-sensitive substring test. Empty entries are skipped
            // because every name contains the empty string.
            return OwnOutputFragments.Any(f => f.Length > 0 && name.Contains(f, StringComparison.Ordinal)) ||
                ExtraOwnNames.Any(n => n.Length > 0 && name.Contains(n, StringComparison.Ordinal));
        }

        /// <summary>Stäm av NDI:s senast rapporterade lista mot de sedda
        /// källorna. En källa som saknas men fortfarande ger färska bilder
        /// behålls; annars behålls den i SourceRemovalGraceSeconds och
        /// returneras sedan i <c>removed</c>. <c>nextExpiry</c> är den
        /// tidigaste tidpunkt då en kvarhållen källa löper ut.</summary>
        public (IReadOnlyList<string> removed, double? nextExpiry) Update(
            IReadOnlyList<DiscoveredNdiSource> reported, double now)
        {
            // Own outputs are filtered before anything else, so they never enter the discovered
            // list, the missing list or Known.
            var fresh = reported.Where(s => !IsOwnOutput(s.Name)).ToList();
            var reportedNames = fresh.Select(s => s.Name).ToHashSet();
            var retained = new List<DiscoveredNdiSource>();
            var removed = new List<string>();
            double? nextExpiry = null;

            foreach (var source in _discovered)
            {
                // Reported sources are handled by the loop over fresh below. This loop only
                // decides what happens to unreported ones.
                if (reportedNames.Contains(source.Name)) continue;

                // A source that still delivers frames loses its missing clock, so its grace starts
                // over when frames stop.
                if (_hasRecentFrame(source.Name))
                {
                    _missingSince.Remove(source.Name);
                    retained.Add(source);
                }
                else
                {
                    if (!_missingSince.TryGetValue(source.Name, out var firstMissing))
                    {
                        // The first Update that sees the source missing starts its clock. Later
                        // calls keep that start, so repeated calls do not extend the grace.
                        _missingSince[source.Name] = firstMissing = now;
                    }
                    var expiry = firstMissing + _t.SourceRemovalGraceSeconds;
                    // With grace 10 and first missing at 100, the source is kept while now < 110,
                    // and 110 is offered as nextExpiry. Removal happens only on an Update call at
                    // or after 110.
                    if (now - firstMissing < _t.SourceRemovalGraceSeconds)
                    {
                        retained.Add(source);
                        nextExpiry = nextExpiry is { } cur ? Math.Min(cur, expiry) : expiry;
                    }
                    else
                    {
                        removed.Add(source.Name);
                        _missingSince.Remove(source.Name);
                    }
                }
            }

            foreach (var newSource in fresh)
            {
                _missingSince.Remove(newSource.Name); // Rapporterad igen: inte längre saknad.
            }

            _discovered.Clear();
            // Reported sources come first and retained sources follow, so Changed on the names
            // sees a reorder whenever a source goes missing.
            _discovered.AddRange(fresh);
            _discovered.AddRange(retained);
            foreach (var s in _discovered)
            {
                // Keyed by the name-derived ID, the latest record wins, for example a new
                // UrlAddress. Removed sources stay in Known until ForgetKnown.
                _known[s.Id] = s;
            }
            return (removed, nextExpiry);
        }

        /// <summary>Glöm kända ID:n som inte längre finns bland de sedda
        /// källorna.</summary>
        public void ForgetKnown(IEnumerable<Guid> ids)
        {
            foreach (var id in ids)
            {
                // An ID that is still discovered is kept even when asked to forget it.
                if (_discovered.All(s => s.Id != id))
                {
                    _known.Remove(id);
                }
            }
        }

        /// <summary>True om listorna skiljer sig (ordningen räknas).</summary>
        public static bool Changed(IReadOnlyList<string> before, IReadOnlyList<string> after)
        {
            return !before.SequenceEqual(after);
        }
    }
}
