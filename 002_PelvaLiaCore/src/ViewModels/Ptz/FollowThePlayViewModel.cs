/*
 * Binds a court-tracking panel to one camera source, fetching the tracking service through a
 * delegate on every read, so each reader has to allow for a null service. Each setting setter
 * clamps and snaps the incoming value and builds a new settings record with `with`. It stores that
 * record in the studio settings and raises notifications for the value and its "Text" display
 * string. Live status properties ask the service for this source's status each time they are read,
 * and Refresh re-raises them so a polling view picks up fresh values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz.CourtTracking;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// The controls for court-aiming an automated camera: follow the ball or players, and how
/// firmly and zoomed in it frames the play. Settings are deployment-wide and saved as they
/// change. The aim itself lives in the service.
/// </summary>
public sealed partial class FollowThePlayViewModel : ObservableObject
{
    private readonly Studio _studio;
    /// <summary>
    /// The service is looked up through this delegate on each access rather than stored, so it can
    /// be null at any call and every reader guards for that.
    /// </summary>
    private readonly Func<CourtTrackingService?> _service;

    /// <summary>
    /// Holds the localized reason the last start was refused, or null after a successful start or a
    /// stop; generated as the observable StartRefusal property.
    /// </summary>
    [ObservableProperty] private string? _startRefusal;

    /// <summary>
    /// Slider limits and step sizes, public so the view can bind the same ranges that Step enforces
    /// in the setters.
    /// </summary>
    public const double FramingMin = 0.15, FramingMax = 0.9, FramingStep = 0.01;
    public const double MaxZoomMin = 1.0, MaxZoomMax = 12.0, MaxZoomStep = 0.5;
    public const double ResponsivenessMin = 0.1, ResponsivenessMax = 1.0, ResponsivenessStep = 0.05;
    public const double BallMemoryMin = 0.5, BallMemoryMax = 10.0, BallMemoryStep = 0.5;
    public const double ManualOverrideMin = 1.0, ManualOverrideMax = 30.0, ManualOverrideStep = 1.0;

    public FollowThePlayViewModel(Studio studio, Func<CourtTrackingService?> service, Guid sourceId)
    {
        _studio = studio;
        _service = service;
        SourceId = sourceId;
    }

    public Guid SourceId { get; }

    public static string Title => PtzText.Get("Follow the Play");

    private CourtTrackingSettings Settings => _studio.Settings.CourtTrackingConfig;

    /// <summary>
    /// Every control writes through here, so a change is saved and announced the moment the
    /// control moves.
    /// </summary>
    private void Edit(Func<CourtTrackingSettings, CourtTrackingSettings> change, string property)
    {
        // The current record goes into the change function and its result replaces it whole, so
        // each setter only has to name the one field it alters.
        _studio.Settings.CourtTrackingConfig = change(Settings);
        _studio.SettingsChanged();
        OnPropertyChanged(property);
        // Relies on each display string being named after its value plus "Text", as Framing and
        // FramingText are.
        OnPropertyChanged(property + "Text");
    }

    public bool IsAvailable => _service() != null;
    public bool IsFollowing => _service()?.IsTracking(SourceId) ?? false;

    public bool Following
    {
        get => IsFollowing;
        set
        {
            var s = _service();
            // With no service, only the refusal message is set and the notifications at the end
            // are skipped.
            if (s == null)
            {
                StartRefusal = PtzText.Get("The court detector could not be loaded.");
                return;
            }
            if (value)
            {
                // Start returns null on success or refusal text, which is localized before it is
                // shown.
                var refusal = s.Start(SourceId);
                StartRefusal = refusal != null ? PtzText.Get(refusal) : null;
            }
            else
            {
                s.Stop(SourceId);
                StartRefusal = null;
            }
            OnPropertyChanged(nameof(Following));
            OnPropertyChanged(nameof(IsFollowing));
        }
    }

    public CourtTrackingStatus? Status => _service()?.Status(SourceId);

    /// <summary>
    /// Any other state, including no status at all, reads as Searching.
    /// </summary>
    public string StateText => Status?.State switch
    {
        PlayState.Ball => PtzText.Get("Ball"),
        PlayState.Players => PtzText.Get("Players"),
        _ => PtzText.Get("Searching"),
    };

    /// <summary>
    /// Shows the rate as a whole number, with 0 when there is no status: 24.6 becomes "25 fps".
    /// </summary>
    public string FpsText => $"{Status?.DetectionFps ?? 0:0} {PtzText.Get("fps")}";
    public bool IsPaused => Status?.Paused ?? false;

    public static string ManualOverrideLabel => PtzText.Get("Manual override");

    public IReadOnlyList<CourtDetection> Detections => Status?.Detections ?? Array.Empty<CourtDetection>();
    public CourtRect? Crop => Status?.Crop;

    public double Framing
    {
        get => Settings.Framing;
        set => Edit(s => s with { Framing = Step(value, FramingMin, FramingMax, FramingStep) }, nameof(Framing));
    }
    public string FramingText => $"{(int)Math.Round(Framing * 100)}%";

    public double MaxZoom
    {
        get => Settings.MaxZoom;
        set => Edit(s => s with { MaxZoom = Step(value, MaxZoomMin, MaxZoomMax, MaxZoomStep) }, nameof(MaxZoom));
    }
    public string MaxZoomText => $"{MaxZoom:0.0}x";

    public double Responsiveness
    {
        // Responsiveness is stored as the settings' MaxSpeed field.
        get => Settings.MaxSpeed;
        set => Edit(s => s with { MaxSpeed = Step(value, ResponsivenessMin, ResponsivenessMax, ResponsivenessStep) }, nameof(Responsiveness));
    }
    public string ResponsivenessText => $"{(int)Math.Round(Responsiveness * 100)}%";

    public bool FollowTilt
    {
        get => Settings.FollowTilt;
        set => Edit(s => s with { FollowTilt = value }, nameof(FollowTilt));
    }

    public double BallMemory
    {
        get => Settings.BallMemorySeconds;
        set => Edit(s => s with { BallMemorySeconds = Step(value, BallMemoryMin, BallMemoryMax, BallMemoryStep) }, nameof(BallMemory));
    }
    public string BallMemoryText => $"{BallMemory:0.0} s";

    public double ManualOverrideSeconds
    {
        get => Settings.ManualOverrideSeconds;
        set => Edit(s => s with { ManualOverrideSeconds = Step(value, ManualOverrideMin, ManualOverrideMax, ManualOverrideStep) }, nameof(ManualOverrideSeconds));
    }
    public string ManualOverrideSecondsText => $"{ManualOverrideSeconds:0} s";

    /// <summary>
    /// Clamps, then snaps to the nearest whole number of steps counted from zero. For example,
    /// MaxZoom 3.3 becomes 3.3/0.5 = 6.6, rounds to 7, and gives 3.5. Every min and max above is a
    /// whole number of steps, so snapping keeps the value in range.
    /// </summary>
    private static double Step(double v, double min, double max, double step) =>
        Math.Round(Math.Clamp(v, min, max) / step) * step;

    /// <summary>
    /// Re-announces the live tracking status for a panel that polls it.
    /// </summary>
    public void Refresh()
    {
        // These getters re-query the service, so raising them makes bound views pull new values;
        // settings properties are left out because Edit already announces them.
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(FpsText));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(IsFollowing));
        OnPropertyChanged(nameof(Detections));
        OnPropertyChanged(nameof(Crop));
    }
}
