using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// One entry in one heat of a field-style event: a lane, a competitor, and a mark once the heat has
/// been recorded, or a status saying why there is none.
/// </summary>
public sealed class FieldEntry {
    /// <summary>
    /// Each new entry gets a fresh Id. A loaded Id replaces it, and the current event and heat are
    /// tracked by these Ids.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Lane { get; set; }
    public string Name { get; set; } = "";
    public string Team { get; set; } = "";
    /// <summary>
    /// Seed and Mark are seconds, as read by FieldMark.Parse. Null means none given or none yet.
    /// </summary>
    public double? Seed { get; set; }
    public double? Mark { get; set; }
    public FieldResultStatus Status { get; set; }

    /// <summary>The result came off the side of the pool, not a touch-pad.</summary>
    public bool HandTimed { get; set; }

    /// <summary>
    /// Counts as finished only with both a Finished status and a mark; a Finished status with no
    /// mark does not.
    /// </summary>
    [JsonIgnore] public bool IsFinished => Status == FieldResultStatus.Finished && Mark is not null;
}

/// <summary>
/// One heat: its entries, its state and its clock.
/// <para><see cref="StartedAt"/> set means the clock is running and counts from it; otherwise
/// <see cref="StoppedElapsed"/> holds the time it was stopped at.</para>
/// </summary>
public sealed class FieldHeat {
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Number { get; set; }
    public List<FieldEntry> Entries { get; set; } = [];
    public FieldHeatState State { get; set; }
    public DateTime? StartedAt { get; set; }
    public double? StoppedElapsed { get; set; }

    /// <summary>
    /// While running, the clock counts from StartedAt and never reads below 0. When stopped it
    /// returns StoppedElapsed, which is null for a heat never timed.
    /// </summary>
    public double? Elapsed(DateTime now) {
        if (StartedAt is not DateTime from) return StoppedElapsed;
        return Math.Max(0, (now - from).TotalSeconds);
    }

    [JsonIgnore] public bool IsClockRunning => StartedAt is not null;

    [JsonIgnore]
    public int FinishedCount => Entries.Count(e => e.IsFinished);

    /// <summary>
    /// Complete once no entry is Pending: DQ, DNS and DNF all count. An empty heat is never
    /// complete.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete => Entries.Count > 0 && Entries.All(e => e.Status != FieldResultStatus.Pending);
}

/// <summary>
/// One event at the meet, with its heats, an optional record and how many advance from it.
/// </summary>
public sealed class FieldRace {
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public double? Record { get; set; }
    public string RecordLabel { get; set; } = "";
    /// <summary>
    /// Eight advance unless set otherwise.
    /// </summary>
    public int AdvanceCount { get; set; } = 8;
    public List<FieldHeat> Heats { get; set; } = [];
}

/// <summary>
/// The meet: an ordered list of events, each with its heats. Everything scoring-related hangs off
/// this one value.
/// </summary>
public sealed class FieldMeet {
    public string Name { get; set; } = "";
    public string SourceFile { get; set; } = "";
    public List<FieldRace> Races { get; set; } = [];
    public FieldOrder Order { get; set; }

    /// <summary>The event and heat being run now; when unset or no longer found, the first one.</summary>
    public Guid? CurrentRaceID { get; set; }
    public Guid? CurrentHeatID { get; set; }

    /// <summary>
    /// Derived from the Ids each time and never stored, so a removed or reordered event cannot
    /// leave a stale index behind.
    /// </summary>
    [JsonIgnore]
    public int? CurrentRaceIndex {
        get {
            if (CurrentRaceID is Guid id) {
                int i = Races.FindIndex(r => r.Id == id);
                if (i >= 0) return i;
            }
            // Null only when there are no events at all.
            return Races.Count > 0 ? 0 : null;
        }
    }

    [JsonIgnore] public FieldRace? CurrentRace => CurrentRaceIndex is int i ? Races[i] : null;

    [JsonIgnore]
    public int? CurrentHeatIndex {
        get {
            if (CurrentRaceIndex is not int ri) return null;
            List<FieldHeat> heats = Races[ri].Heats;
            // The heat is looked up only within the current event. An Id from another event, or a
            // stale one, falls back to its first heat.
            if (CurrentHeatID is Guid id) {
                int i = heats.FindIndex(h => h.Id == id);
                if (i >= 0) return i;
            }
            return heats.Count > 0 ? 0 : null;
        }
    }

    [JsonIgnore]
    public FieldHeat? CurrentHeat => CurrentRaceIndex is int ri && CurrentHeatIndex is int hi ? Races[ri].Heats[hi] : null;

    [JsonIgnore]
    public int EntryCount => Races.Sum(r => r.Heats.Sum(h => h.Entries.Count));

    [JsonIgnore]
    public int HeatCount => Races.Sum(r => r.Heats.Count);
}
