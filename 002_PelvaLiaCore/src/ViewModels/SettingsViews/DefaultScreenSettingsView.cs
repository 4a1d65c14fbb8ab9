using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// What the Program shows when no camera is worth showing — a custom image or video, the automatic
/// switching quality gates, and the companion-camera lag limits.
/// </summary>
public sealed class DefaultScreenSettingsViewModel
{
    private readonly Studio _studio;
    private readonly Func<ControlLevel> _level;

    public DefaultScreenSettingsViewModel(Studio studio, Func<ControlLevel>? level = null)
    {
        _studio = studio;
        // With no level supplied every control is shown, because Full is the highest level these
        // checks use.
        _level = level ?? (() => ControlLevel.Full);
    }

    private AppSettings S => _studio.Settings;
    /// <summary>
    /// Every setter ends here, so the Studio hears of a change before this view's own Changed
    /// subscribers do.
    /// </summary>
    private void Save() { _studio.Changed(); Changed?.Invoke(); }
    public event Action? Changed;

    public bool IsMore => _level() >= ControlLevel.More;
    public bool IsFull => _level() >= ControlLevel.Full;

    // ── Media ────────────────────────────────────────────────────────

    public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".heic", ".gif", ".tiff", ".tif", ".bmp" };
    public static readonly string[] VideoExtensions = { ".mp4", ".mov", ".m4v", ".avi" };

    /// <summary>
    /// A blank or whitespace-only path counts as no media, so HasMedia and Preview treat it like
    /// null.
    /// </summary>
    public string? MediaPath => string.IsNullOrWhiteSpace(S.DefaultScreenMediaPath) ? null : S.DefaultScreenMediaPath;
    public DefaultScreenMediaType MediaType => S.DefaultScreenMediaType;
    public bool HasMedia => MediaPath is not null;
    public bool IsVideo => MediaType == DefaultScreenMediaType.Video;

    /// <summary>True when no media type is configured.</summary>
    public bool NeedsSetup => MediaType == DefaultScreenMediaType.None;

    public string FileName => MediaPath is { } p ? Path.GetFileName(p) : L10n.Get("No file selected");
    public bool FileMissing => MediaPath is { } p && !File.Exists(p);

    /// <summary>
    /// The checks run in order: a missing path or a None type shows the placeholder even when a
    /// file is also absent, and Missing is only reported for a typed path.
    /// </summary>
    public PreviewState Preview =>
        MediaPath is null || MediaType == DefaultScreenMediaType.None ? PreviewState.Placeholder
        : FileMissing ? PreviewState.Missing
        : MediaType == DefaultScreenMediaType.Image ? PreviewState.Image : PreviewState.Video;

    public enum PreviewState { Placeholder, Image, Video, Missing }

    public string PlaceholderTitle => L10n.Get("No Default Screen Set");
    public string PlaceholderDetail => L10n.Get("Choose an image or video to display");
    public string MissingText => L10n.Get("File not found");
    public string PickerMessage => L10n.Get("Select an image or video for the default screen");
    public string MediaCaption => L10n.Get(
        "Select an image (PNG, JPG) or video (MP4, MOV) to display as the default screen when no cameras are available.");

    public static DefaultScreenMediaType TypeFor(string path)
    {
        // The extension is lower-cased, so ".PNG" matches. A path with no extension gives "" and
        // maps to None.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ImageExtensions.Contains(ext)) return DefaultScreenMediaType.Image;
        if (VideoExtensions.Contains(ext)) return DefaultScreenMediaType.Video;
        return DefaultScreenMediaType.None;
    }

    /// <summary>
    /// An unrecognised extension is still saved as the path, with type None, so NeedsSetup stays
    /// true.
    /// </summary>
    public void SetMedia(string path)
    {
        S.DefaultScreenMediaPath = path;
        S.DefaultScreenMediaType = TypeFor(path);
        // The old bookmark is cleared so that a value stored for the previous path is not kept
        // with the new one.
        S.DefaultScreenMediaBookmark = null;
        Save();
    }

    public void ClearMedia()
    {
        S.DefaultScreenMediaPath = null;
        S.DefaultScreenMediaType = DefaultScreenMediaType.None;
        S.DefaultScreenMediaBookmark = null;
        Save();
    }

    // ── Video (only meaningful when the media is a video) ───────────

    public bool Loop { get => S.DefaultScreenVideoLoop; set { S.DefaultScreenVideoLoop = value; Save(); } }
    public bool Muted { get => S.DefaultScreenVideoMuted; set { S.DefaultScreenVideoMuted = value; Save(); } }

    public const double MinFpsMin = 10;
    public const double MinFpsMax = 30;

    /// <summary>
    /// Cameras reporting less than this frame rate are passed over for automatic switching in
    /// favour of the next eligible camera, then the Default Screen.
    /// </summary>
    public double MinimumFps
    {
        // The getter clamps as well, so an out-of-range stored value reads back in range without
        // being rewritten.
        get => Math.Clamp(S.MinimumFPS, MinFpsMin, MinFpsMax);
        // Stored as whole frames per second: 23.6 becomes 24, and 40 becomes 30.
        set { S.MinimumFPS = Math.Clamp(Math.Round(value), MinFpsMin, MinFpsMax); Save(); }
    }

    public string MinimumFpsReadout => L10n.Get("%lld fps", (long)MinimumFps);
    public string MinimumFpsCaption => L10n.Get("Cameras below this FPS will show the default screen instead. Default: 24 fps");

    public const double DelayMin = 0.25;
    public const double DelayMax = 5;
    public const double LateMax = 10;
    public const double CaughtUpMax = 60;

    /// <summary>
    /// A companion camera whose picture reaches the Studio later than this, after the phone took
    /// it, is behind the room. Once the picture has been later than this for
    /// <see cref="LateFor"/> the AutoSwitcher stops using that camera, and cuts away if it is on air.
    /// </summary>
    public double MaxDelay
    {
        get => Math.Clamp(S.CompanionMaxFrameDelaySeconds, DelayMin, DelayMax);
        // Snaps to 0.25 s steps: 1.1 / 0.25 = 4.4, which rounds to 4 and gives 1.0. Midpoints
        // round to even, so 1.125 also gives 1.0. Anything that rounds to 0 is raised to 0.25.
        set { S.CompanionMaxFrameDelaySeconds = Math.Clamp(Math.Round(value / DelayMin) * DelayMin, DelayMin, DelayMax); Save(); }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed across locales, and two places show each
    /// 0.25 step exactly.
    /// </summary>
    public string MaxDelayReadout => L10n.Get("%@ s", MaxDelay.ToString("0.00", CultureInfo.InvariantCulture));

    /// <summary>
    /// How long the picture may stay this late before the camera is no longer used at all — 0 s cuts
    /// away the moment it crosses the limit, a few seconds waits out a momentary jump.
    /// </summary>
    public double LateFor
    {
        get => Math.Clamp(S.CompanionLateFramesWaitSeconds, 0, LateMax);
        // Snaps to half seconds: 2.3 * 2 = 4.6, which rounds to 5 and gives 2.5. A value of 0 is
        // kept, so the cut is immediate.
        set { S.CompanionLateFramesWaitSeconds = Math.Clamp(Math.Round(value * 2) / 2, 0, LateMax); Save(); }
    }

    public string LateForLabel => L10n.Get("Late For: %@ s", LateFor.ToString("0.0", CultureInfo.InvariantCulture));

    /// <summary>
    /// How long the picture must stay at or under <see cref="MaxDelay"/> before a camera that has
    /// been late is used again — so one good frame does not switch back.
    /// </summary>
    public double CaughtUpFor
    {
        get => Math.Clamp(S.CompanionLateFramesRecoverySeconds, 0, CaughtUpMax);
        // Whole seconds only, from 0 to 60.
        set { S.CompanionLateFramesRecoverySeconds = Math.Clamp(Math.Round(value), 0, CaughtUpMax); Save(); }
    }

    public string CaughtUpLabel => L10n.Get("Caught Up For: %@ s", CaughtUpFor.ToString("0", CultureInfo.InvariantCulture));

    public string DelayCaption => L10n.Get(
        "A companion camera whose picture reaches the Studio more than this long after the phone captured it is behind the room, however smooth it looks. Once it has been late for Late For, the AutoSwitcher stops using it and cuts away if it is on air; it comes back after staying under the limit for Caught Up For. A camera dropped for falling below Minimum FPS also waits Caught Up For at its minimum before it is used again. Measured on every frame from companion apps that stamp their capture time. Default: 1 s, 2 s, 10 s");

    // ── Groups C/D recording requirements ────────────────────

    /// <summary>
    /// When on, cameras in Groups C and D must be recording to be eligible for automatic switching.
    /// </summary>
    public bool RequireGroupCd
    {
        get => S.RequireRecordingForGroupCD;
        set { S.RequireRecordingForGroupCD = value; Save(); }
    }

    public string GroupCdCaption => L10n.Get(
        "When enabled, cameras in Groups C and D must be actively recording to be eligible for auto-switching.");
}

/// <summary>
/// Video output shape and quality — Portrait mode, letterboxing and MetalFX upscaling.
/// </summary>
public sealed class VideoSettingsViewModel
{
    private readonly Studio _studio;
    private readonly Func<ControlLevel> _level;

    public VideoSettingsViewModel(Studio studio, Func<ControlLevel>? level = null)
    {
        _studio = studio;
        _level = level ?? (() => ControlLevel.Full);
    }

    private AppSettings S => _studio.Settings;
    private void Save() { _studio.Changed(); Changed?.Invoke(); }
    public event Action? Changed;

    public bool IsMore => _level() >= ControlLevel.More;
    public bool IsFull => _level() >= ControlLevel.Full;

    public string OrientationTitle => L10n.Get("Broadcast Orientation");
    public string PortraitLabel => L10n.Get("Portrait Mode (9:16)");

    public bool Portrait
    {
        get => S.PortraitBroadcastMode;
        set { S.PortraitBroadcastMode = value; Save(); }
    }

    public string PortraitCaption => L10n.Get(
        "When enabled, program output will be broadcast in portrait orientation (9:16) instead of landscape (16:9). Useful for vertical video platforms.");

    public string LetterboxTitle => L10n.Get("Portrait Video Display");

    public static readonly IReadOnlyList<LetterboxStyle> Styles = [LetterboxStyle.Blurred, LetterboxStyle.Black];

    public static string StyleName(LetterboxStyle s) => L10n.Get(s == LetterboxStyle.Black ? "Black Bars" : "Blurred Background");
    public static string StyleCaption(LetterboxStyle s) => L10n.Get(s == LetterboxStyle.Black ? "Simple black letterbox bars" : "Uses a blurred version of the video as background");

    public LetterboxStyle Style
    {
        // Any stored value other than Black reads as Blurred, so the picker always shows one of
        // the two styles.
        get => S.LetterboxStyle == LetterboxStyle.Black ? LetterboxStyle.Black : LetterboxStyle.Blurred;
        set { S.LetterboxStyle = value; Save(); }
    }

    /// <summary>The portrait crop preview: the output canvas shape at a fixed thumbnail size.</summary>
    public (double Width, double Height) PreviewSize => Portrait ? (80, 120) : (120, 80);

    public bool Upscale
    {
        get => S.MetalFXUpscaleEnabled;
        set { S.MetalFXUpscaleEnabled = value; Save(); }
    }
}
