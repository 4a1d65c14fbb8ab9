using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.Coach;

/// <summary>
/// One snapshot of what the Studio currently has, shaped for the walkthrough. The
/// chapters are existence judgments: each asks only whether something is configured,
/// never whether it is arranged a particular way.
/// <see cref="Checks"/> carries the extra keys the snapshot found true, for chapters
/// that have no dedicated property.
/// </summary>
public sealed record CoachFacts
{
    /// <summary>Configured cameras in the studio, graphic-content cameras excluded.</summary>
    public int CameraCount { init; get; }

    /// <summary>Of those, the feeds that have actually delivered a frame.</summary>
    public int LiveCameraCount { init; get; }

    /// <summary>The Scenes chapter: a scene that is not an auto scene.</summary>
    public bool HasOwnScene { init; get; }

    /// <summary>The Overlay chapter: any overlay other than the auto switcher.</summary>
    public bool HasOverlay { init; get; }

    /// <summary>The Audio chapter: a non-muted mix with a recognizable level seen.</summary>
    public bool AudioProved { init; get; }

    /// <summary>The Output chapter: a recording folder, NDI, or the virtual camera.</summary>
    public bool HasOutput { init; get; }

    /// <summary>The Scripture chapter: a Scripture Reference overlay in the studio.</summary>
    public bool HasScriptureOverlay { init; get; }

    /// <summary>The SnapPresenter chapter: this computer linked.</summary>
    public bool PresenterLinked { init; get; }

    /// <summary>The Magic Camera Switcher chapter: an AutoSwitcher overlay is in the studio.</summary>
    public bool HasAutoSwitcher { init; get; }

    /// <summary>The Default Screen chapter: a default screen mode other than black.</summary>
    public bool HasDefaultScreen { init; get; }

    /// <summary>The PTZ chapter: a configured camera that is PTZ capable.</summary>
    public bool HasPtzCamera { init; get; }

    /// <summary>Every PTZ camera has at least one saved preset.</summary>
    public bool PtzPresetsSaved { init; get; }

    /// <summary>
    /// The extra checks found true in this snapshot:
    /// <list type="bullet">
    /// <item><c>cameraDrops</c> — the default screen mode is not black.</item>
    /// <item><c>backupPlan</c> — the default screen mode is not black.</item>
    /// <item><c>cameraGroups</c> — a non-Unassigned <see cref="CameraGroup"/> in settings.</item>
    /// <item><c>clockTimerTicker</c> — a Countdown overlay in the studio.</item>
    /// <item><c>ministryLiveCaptions</c> — a Live Captions overlay in the studio.</item>
    /// <item><c>phoneCameras</c> — a companion camera has registered.</item>
    /// <item><c>audioChain</c> — the automatic broadcast sound is on.</item>
    /// </list>
    /// </summary>
    public IReadOnlySet<string> Checks { init; get; } = new HashSet<string>();

    /// <summary>
    /// Audio proof and the presenter link come from the caller because the studio does not hold
    /// them. Left at their false defaults, the audio and snapPresenter chapters count as not done.
    /// </summary>
    public static CoachFacts From(Studio s, bool audioProved = false, bool presenterLinked = false)
    {
        // Graphic-content cameras are left out of every count below, so they never satisfy the
        // cameras or PTZ chapters.
        var cameras = s.Cameras.Where(c => !c.IsGraphicContent).ToList();
        // A camera counts as live only when the program sources report a frame size for it. A null
        // ProgramSources makes the comparison false, so the live count is 0.
        var live = cameras.Count(c => s.ProgramSources?.TryGetFrameSize(c.Id, out _, out _) == true);
        // With no Ptz service this list is empty, which makes the PTZ chapter irrelevant in
        // CoachPlan.
        var ptzCameras = cameras.Where(c => s.Ptz?.IsPtzCapable(c.Id) == true).ToList();
        var taught = new HashSet<string>();
        // Both keys use the same test as HasDefaultScreen, so all three change together.
        if (s.Settings.DefaultScreenMediaType != DefaultScreenMediaType.None) { taught.Add("cameraDrops"); taught.Add("backupPlan"); }
        if (s.Settings.SourceGroups.Values.Any(g => g != CameraGroup.Unassigned)) taught.Add("cameraGroups");
        if (s.Overlays.Any(o => o.Type == OverlayType.Countdown)) taught.Add("clockTimerTicker");
        if (s.Overlays.Any(o => o.Type == OverlayType.LiveCaptions)) taught.Add("ministryLiveCaptions");
        // A missing companion counts as zero registered cameras.
        if ((s.Companion?.Manager.RegisteredCameras.Count ?? 0) > 0) taught.Add("phoneCameras");
        if (s.Settings.AutoBroadcastSoundEnabled) taught.Add("audioChain");
        // PtzPresetsSaved needs at least one PTZ camera, because All over an empty list would be
        // true. A camera with no state compares null > 0, which is false.
        return new CoachFacts
        {
            CameraCount = cameras.Count, LiveCameraCount = live,
            HasOwnScene = s.Scenes.Any(sc => !sc.IsAutoScene),
            HasOverlay = s.Overlays.Any(o => o.Type != OverlayType.AutoSwitcher),
            AudioProved = audioProved,
            HasOutput = !string.IsNullOrWhiteSpace(s.Settings.RecordingDirectory) || s.IsNdiOutputEnabled || s.IsVirtualCameraEnabled,
            HasScriptureOverlay = s.Overlays.Any(o => o.Type == OverlayType.Scripture),
            PresenterLinked = presenterLinked,
            HasAutoSwitcher = s.Overlays.Any(o => o.Type == OverlayType.AutoSwitcher),
            HasDefaultScreen = s.Settings.DefaultScreenMediaType != DefaultScreenMediaType.None,
            HasPtzCamera = ptzCameras.Count > 0,
            PtzPresetsSaved = ptzCameras.Count > 0 && ptzCameras.All(c => s.Ptz?.State(c.Id)?.Presets.Count > 0),
            Checks = taught,
        };
    }
}
