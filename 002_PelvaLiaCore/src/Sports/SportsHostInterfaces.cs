using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports;

/// <summary>What the scoreboard asks of the replay engine and the game archive.</summary>
public interface IScoreboardHooks
{
    double? LatestActionStart { get; }
    void MarkStart(GameEventSource source, bool cut);
    void MarkEnd(GameEventSource source, double? at = null);
    void CutToStartShot();
    void NoteScore(ScoreSide side, int points, Scoreboard board);
}

/// <summary>The studio surface a field or tournament event reads and changes.</summary>
public interface IEventHost
{
    double Now { get; }
    DateTime UtcNow { get; }
    bool SportsScoreboardUnlocked { get; }
    SportsEventSettings Settings { get; }
    void Changed();
    SportsScoreboardSettings Scoreboard { get; }
    SportsMultiStripSettings MultiStrip { get; }
    /// <summary>The scoring machine's board on a piste, or null when it has none.</summary>
    Scoreboard? MachineBoard(string piste);
    bool HeadToHeadScorebugVisible { get; set; }
    void ApplySportSetup(SportKind sport);
}

/// <summary>The wiring the sports camera director drives.</summary>
public interface ICameraDirectorHost
{
    SportsCameraSettings Settings { get; }
    bool SportsScoreboardUnlocked { get; }
    Scoreboard Board { get; }
    SportsScoreboardSettings Scoreboard { get; }
    GameState FlowState { get; }
    double? LatestActionStartTime { get; }
    Guid? CurrentAutoSwitcherSourceId { get; }
    IEnumerable<Guid> ObsbotCameraIds { get; }
    void SetAiTracking(Guid cameraId, bool on);
    void SetAutoFrameEnabled(bool enabled, Guid sourceId);
}

/// <summary>Reads the text on a scoreboard camera's picture; the platform's OCR stands behind it.</summary>
public interface IBoardTextRecognizer
{
    /// <summary>The lines found in the region (normalized 0…1), or in the whole frame when it is null.</summary>
    IReadOnlyList<OcrLine> Recognize(BgraFrame frame, RectD? region);
}

/// <summary>The commentary booth's audio: programme to the booth output, talkback in.</summary>
public interface IBoothAudio
{
    bool IsRunning { get; }
    string? OutputName { get; }
    string? InputName { get; }
    /// <summary>Opens the devices; returns the problem to show, or null when it runs.</summary>
    string? Start(string outputName, string? inputName, int maxPendingBuffers);
    void Stop();
    void SetLevels(float program, float talk);
    void SetTalking(bool on);
}

/// <summary>Plays replay clips on the program's replay layer.</summary>
public interface IReplayPlayer
{
    void Start(Guid id, string name, string path, double volume, double rate, double startAt, bool paused);
    void End();
    void SetRate(Guid id, double rate);
    void SetVolume(Guid id, double volume);
    void SetPlaybackEnd(double? seconds, Guid id);
    void TogglePlayback(Guid id);
    void SeekBy(Guid id, double seconds);
    bool IsPlaying(Guid id);
    bool IsStarting(Guid id);
    double? Duration(Guid id);
    double CurrentTime(Guid id);
    double? Rate(Guid id);
}

/// <summary>The PC's copy of what a review tablet shows, rendered from the same clips.</summary>
public interface IPlayReviewMirror : IDisposable
{
    (int width, int height) NaturalSize { get; }
    double FrameDuration { get; }
    PlayReviewViewState? CurrentState { get; }
    void Apply(PlayReviewViewState state, double receivedAt);
    /// <summary>Shows one angle alone at a time, before any tablet reports.</summary>
    void ShowAlone(int angle, double time, Guid reviewId);
    /// <summary>BGRA pixels at the given size, or null before anything can be drawn.</summary>
    byte[]? Render(int width, int height);
}

/// <summary>A still image shown over program in place of a camera.</summary>
public interface IProgramImageLayer
{
    void Show(Guid id, BgraImage image);
    void Clear(Guid id);
    bool IsShowing(Guid id);
}

/// <summary>Image and video work for sponsor assets.</summary>
public interface ISponsorMedia
{
    (byte[] Pixels, int Width, int Height)? DecodeImage(string path);
    bool WritePng(string path, byte[] bgra, int width, int height);
    double? VideoDuration(string path);
    (byte[] Pixels, int Width, int Height)? PosterFrame(string path, double seconds, int maxWidth, int maxHeight);
}

/// <summary>Writes the sponsor proof-of-play report.</summary>
public interface ISponsorReportWriter
{
    void Write(string path, string gameName, DateTime date,
        IReadOnlyList<SponsorReportLine> lines, IReadOnlyList<SponsorExposure> exposures);
}

/// <summary>Cuts a saved clip into a 9:16 copy.</summary>
public interface IVerticalClipWriter
{
    Task WriteAsync(string sourcePath, string targetPath, CancellationToken ct);
}

/// <summary>The studio state Play Review reads and drives.</summary>
public interface IPlayReviewHost
{
    double Now { get; }
    DateTime UtcNow { get; }
    Task DelayAsync(double seconds, CancellationToken ct = default);
    bool PlayReviewUnlocked { get; }
    PlayReviewSettings Settings { get; }
    SportsScoreboardSettings Scoreboard { get; }
    SportKind Sport { get; }
    Scoreboard? Board { get; }
    void SetTimeoutsLeft(ScoreSide side, int value);
    bool ReplayRunning { get; }
    void SyncReplay();
    IReplayBuffer Buffer { get; }
    IReadOnlyList<ReplayCamera> ReplayCameras(int count);
    double? LatestActionStart { get; }
    string ReviewFolder();
    Task<double?> WriteFullQualityAsync(Guid cameraId, ReplaySpan span, string path, CancellationToken ct);
    Task<ProxySource?> DescribeProxySourceAsync(string path);
    Task WriteProxyAsync(string source, string target, PlayReviewProxyPlan plan, double keyframeSeconds, CancellationToken ct);
    Task<IPlayReviewMirror> CreateMirrorAsync(IReadOnlyDictionary<int, (string path, double start)> clips,
        double reviewDuration, double reportInterval);
    IReadOnlyList<ReviewDevice> ReviewDevices();
    Task<bool> SendAsync(string type, IReadOnlyDictionary<string, string> payload, Guid connectionId);
    byte[] ReadFile(string path);
    void SendToConnection(string type, IReadOnlyDictionary<string, string> payload, Guid connectionId);
    void KeepReplay(SavedReplay replay);
    void BroadcastSportsState();
    Guid? CommandOverrideSourceId { get; }
    void ToggleCameraOverride(Guid id);
    void StartReviewImageOverride(Guid id);
    void ClearReviewImageOverride(Guid id);
    bool IsStillOverride(Guid id);
    void StopReplayAndHeldFrame();
    string? SaveFinalFrame(string folder, string stamp);
    string LocalStamp { get; }
}
