using PelvaLia.Core.Models;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State;

public partial class Studio
{
    private SportsCameraDirector? _sportsCameraDirector;

    /// <summary>The sports camera director over this studio; StudioHost ticks it.</summary>
    public SportsCameraDirector SportsCameraDirector
        => _sportsCameraDirector ??= new SportsCameraDirector(new CameraDirectorHost(this));

    /// <summary>Whether the sports camera director's cut preference lets the switcher pick this
    /// camera now; a camera outside the preferred groups stays reachable when none of them is usable.</summary>
    private bool SportsCameraAllows(Guid id)
    {
        if (_sportsCameraDirector is not { Decision: { Kind: SportsCutKind.Prefer, Groups: { } groups } } director) return true;
        bool anyPreferred = CameraPool().Any(p => groups.Contains(Settings.GroupFor(p).Letter()) && IsSourceUsable(p));
        return director.Allows(Settings.GroupFor(id).Letter(), anyPreferred);
    }

    /// <summary>The live studio behind <see cref="ICameraDirectorHost"/>: the sports settings and
    /// board, the game flow, the replay's action start, the program switcher, OBSBOT tracking and
    /// Auto-Frame.</summary>
    private sealed class CameraDirectorHost(Studio s) : ICameraDirectorHost
    {
        public SportsCameraSettings Settings => s.SportsCameraSettings;
        public bool SportsScoreboardUnlocked => s.ModuleUnlocked("sportsScoreboard");
        public Scoreboard Board => s.SportsScoreboard.Board;
        public SportsScoreboardSettings Scoreboard => s.SportsScoreboardSettings;
        /// <summary>Pregame while no game flow is attached.</summary>
        public GameState FlowState => s.SportsFlow?.Machine.State ?? GameState.Pregame;
        public double? LatestActionStartTime => s.SportsReplay?.LatestStart?.Time;
        public Guid? CurrentAutoSwitcherSourceId => s.ProgramAutoSwitcher?.CurrentSourceId;
        public IEnumerable<Guid> ObsbotCameraIds => s.Ptz is { } ptz
            ? ptz.States().Select(x => x.SourceId).Where(id => ptz.ObsbotModelFor(id) is not null).ToList()
            : [];
        public void SetAiTracking(Guid cameraId, bool on) => s.Ptz?.SetAiTracking(cameraId, on);
        public void SetAutoFrameEnabled(bool enabled, Guid sourceId) => s.SetAutoFrameEnabled(sourceId, enabled);
    }
}
