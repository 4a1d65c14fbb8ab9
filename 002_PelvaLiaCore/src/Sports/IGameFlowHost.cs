using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaLia.Core.Sports;

/// <summary>The game-flow surface the engine needs from its host. Kept narrow
/// so the engine is testable without a scene or a replay deck.</summary>
public interface IGameFlowHost {
    /// <summary>
    /// Two clocks: Now is a plain number and UtcNow is a calendar time. Keep each comparison on one
    /// of them.
    /// </summary>
    double Now { get; }
    DateTime UtcNow { get; }
    bool CommercialBreakUnlocked { get; }
    bool SponsorManagerUnlocked { get; }
    bool SportsScoreboardUnlocked { get; }
    SportsGameFlowSettings Flow { get; }
    SportsScoreboardSettings Scoreboard { get; }
    /// <summary>
    /// Nullable, so callers must check it before reading scores.
    /// </summary>
    Scoreboard? Board { get; }

    /// <summary>The replay deck is in use — instant replay owns the field, cards yield.</summary>
    bool ReplayPlayingOrPreparing { get; }

    /// <summary>
    /// The id given here names this commercial for later SetCommercialVolume calls.
    /// </summary>
    void StartCommercial(Guid id, string name, string path, double volume, double rate);
    void EndCommercial();
    void SetCommercialVolume(Guid id, double volume);

    /// <summary>Persist a card-state change on the host.</summary>
    void NoteCard(string name, bool final);

    /// <summary>Does this decoded asset still resolve to an existing file?</summary>
    bool FileExists(string path);

    /// <summary>Run the action right now.</summary>
    void Post(Action action) => action();
}
