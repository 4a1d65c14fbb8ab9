/*
 * Declares the private fields behind the partial Studio class. They cover platform parts such as
 * the video source provider, audio engine control, PTZ controller and companion host; a large set
 * of nullable service references; sports and speed-ramp objects; timers; and program and
 * transition state. Every reference is nullable and starts as null, so code that uses one must
 * check it or assign it first. The bool flags start false and the numbers at zero. Other parts of
 * the Studio partial class read and assign these fields; nothing here initialises them.
 */
using PelvaLia.Core.Audio;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Diagnostics;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Media;
using PelvaLia.Core.Net.Protocols;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Sports;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.Suite;

namespace PelvaLia.Core.State;

/// <summary>The studio's backing state: the services its pieces create on first use, the
/// platform parts attached at start, and the timers and caches they keep.</summary>
public partial class Studio
{
    // ---- platform parts, attached by the host ----
    private IVideoSourceProvider? _sources;
    private IAudioEngineControl? _audioEngine;
    private PtzController? _ptz;
    /// <summary>
    /// A bool kept apart from the _ptz reference itself, so it starts false and stays so until set,
    /// even after _ptz is assigned.
    /// </summary>
    private bool _ptzProfileHooked;
    private CompanionHost? _companion;
    /// <summary>
    /// Starts false, independent of whether _companion has been assigned.
    /// </summary>
    private bool _networkStatusWired;

    // ---- services created on first use ----
    private AutoFrameService? _autoFrame;
    private AutoSwitcherManager? _autoSwitcher;
    private AutoSwitcherDecisionLog? _decisionLog;
    private BibleLoader? _bibles;
    private CameraPowerSchedule? _cameraPower;
    private CinematicSlate? _cinematicSlate;
    private CinematicSlateSettings? _cinematicSlateSettings;
    private ConcertDetector? _concert;
    private ConcertInputTap? _concertTap;
    private Ptz.CourtTracking.CourtTrackingService? _courtTracking;
    private CueDispatcher? _cueDispatcher;
    private StudioCueHost? _cueHost;
    private CueTargetTracker? _cueTargets;
    private CueExecutor? _cues;
    private DestinationStore? _destinations;
    private CreatorDirector? _director;
    private DollyZoomRunner? _dollyRunner;
    private SourceEffectsController? _effects;
    private EngineSettingsSnapshot? _engine;
    private FrameHealthMonitor? _frameHealth;
    private GuestLogoStore? _guestLogos;
    private RemoteGuestService? _guests;
    private ProgramHighlights? _highlights;
    private StudioIntelligence? _intelligence;
    private MediaLibrary? _media;
    private MetricsSampler? _metrics;
    private MovementStore? _movements;
    private IOverlayAudioOutput? _overlayAudio;
    private OverlayEngine? _overlayEngine;
    private PackActionRegistry? _packRegistry;
    private TeleprompterPrompterSource? _prompterSource;
    private BaseProtocols? _protocols;
    private LivePtzSettings? _ptzSettings;
    private ScriptureCalloutCoordinator? _scriptureCallouts;
    private ScriptureAutoDetector? _scriptureDetector;
    private ScriptureHost? _scriptureHost;
    private ScriptureDetectorSettings? _scriptureSettings;
    private SlateController? _slate;
    private TakeControl? _takes;
    private TeleprompterEngine? _teleprompter;
    private TeleprompterScriptStore? _teleprompterScripts;
    private TeleprompterTake? _teleprompterTake;

    // ---- sports ----
    private SponsorAssets? _sponsorAssets;
    private GameArchive? _sportsArchive;
    private SportsCompanionBridge? _sportsCompanion;
    private EventController? _sportsEvents;
    /// <summary>
    /// A nullable pair of a double and a SportsGraphicsFrame, so both parts are set or cleared
    /// together and null means neither is held.
    /// </summary>
    private (double, Sports.Graphics.SportsGraphicsFrame)? _sportsFrame;
    private SportsMachines? _sportsMachines;
    private ReturnFeedMix? _sportsReturnFeed;
    private ScoreboardController? _sportsScoreboard;
    private MultiStripController? _sportsStrips;
    private PlayerGraphicsController? _sportsTeams;

    // ---- speed ramp ----
    private RampRun? _ramp;
    private IReplayHost? _rampHost;
    private SportsMediaHooks? _rampMedia;

    // ---- timers ----
    private IAppTimer? _cameraPowerTimer;
    private IAppTimer? _concertTimer;
    /// <summary>
    /// A plain int counter beside _concertTimer, starting at zero.
    /// </summary>
    private int _concertTicks;
    private IAppTimer? _directorTimer;
    /// <summary>
    /// Stored apart from _directorTimer, so the value remains whether or not the timer exists.
    /// </summary>
    private double _directorInterval;
    private IAppTimer? _frameHealthTimer;
    private IAppTimer? _scriptureTimer;
    private IAppTimer? _tallyTimer;

    // ---- program state ----
    private bool _hasLastGoodFrame;
    private Guid? _mediaOnProgramId;
    private long _mediaStamp;
    private VoiceEffect _voiceEffect;
    /// <summary>
    /// The type, seconds and optional dip name of a transition are kept as one nullable tuple, so
    /// all three are set or cleared in one assignment. The separate _transitionType and
    /// _transitionDip below hold the same kinds of values outside that tuple.
    /// </summary>
    private (ProgramTransitionType Type, double Seconds, string? Dip)? _pendingTransition;
    private long _transitionSnapshot;
    private ProgramTransitionType _transitionType;
    private string? _transitionDip;
}
