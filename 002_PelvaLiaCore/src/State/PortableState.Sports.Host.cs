/*
 * Adapts the Studio's sports state onto two engine-facing interfaces. ScoreboardHooks forwards
 * replay start and end marks to the studio's replay object and forwards scores to its archive.
 * EventHost exposes settings, clocks, module gating and per-piste boards. Both hold only the
 * Studio reference and read its members on every call, so they reflect current studio state rather
 * than a copy taken at construction.
 */
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Models;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State;

public partial class Studio
{
    /// <summary>
    /// Replay calls use null-conditional access: with no SportsReplay, marks and cuts are skipped
    /// and LatestActionStart is null. NoteScore goes to SportsArchive without that guard.
    /// </summary>
    private sealed class ScoreboardHooks : IScoreboardHooks
    {
        private readonly Studio s;
        public ScoreboardHooks(Studio s) { this.s = s; }
        public double? LatestActionStart => s.SportsReplay?.LatestStart?.Time;
        public void MarkStart(GameEventSource source, bool cut) => s.SportsReplay?.MarkStart(source, cut);
        public void MarkEnd(GameEventSource source, double? at = null) => s.SportsReplay?.MarkEnd(source, at);
        public void CutToStartShot() => s.SportsReplay?.Host.CutToStartShot();
        public void NoteScore(ScoreSide side, int points, Scoreboard board) => s.SportsArchive.NoteScore(side, points, board);
    }

    /// <summary>Adapts the live <see cref="Studio"/> surface (sports settings, multi-strip
    /// settings and boards, the head-to-head scoreboard's scorebug flag, and sport setup)
    /// onto <see cref="IEventHost"/>.</summary>
    private sealed class EventHost : IEventHost
    {
        private readonly Studio s;
        public EventHost(Studio s) { this.s = s; }
        public double Now => s.SportsNow;
        public System.DateTime UtcNow => s.Clock.UtcNow;
        public bool SportsScoreboardUnlocked => s.ModuleUnlocked("sportsScoreboard");
        public SportsEventSettings Settings => s.SportsEventSettings;
        public void Changed() => s.SportsSettingsChanged();
        public SportsScoreboardSettings Scoreboard => s.SportsScoreboardSettings;
        public SportsMultiStripSettings MultiStrip => s.SportsMultiStripSettings;
        /// <summary>
        /// Yields null when no board is registered under that piste name.
        /// </summary>
        public Scoreboard? MachineBoard(string piste) => s.SportsStrips.Boards.GetValueOrDefault(piste);
        public bool HeadToHeadScorebugVisible { get => s.SportsScoreboard.IsScorebugVisible; set => s.SportsScoreboard.IsScorebugVisible = value; }
        /// <summary>
        /// Writes the sport before calling SportsSettingsChanged, so change handlers see the new
        /// value.
        /// </summary>
        public void ApplySportSetup(SportKind sport) { s.SportsScoreboardSettings.Sport = sport; s.SportsSettingsChanged(); }
    }
}
