namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// One thing the tray can show: its kind and a dot-separated id that carries its arguments
/// ("settings.streaming", "overlayEditor.{overlay}.{scene}", "cameraActions.{camera}"). Compares
/// by value, so a freshly built surface equals the one on screen.
/// </summary>
public sealed record TraySurface(TraySurfaceKind Kind, string Id)
{
    /// <summary>The width the content needs at least; 0 leaves the tray's own width.</summary>
    public double PreferredMinWidth { get; init; }

    /// <summary>The panel this surface shows, for a <see cref="TraySurfaceKind.Panel"/> surface.</summary>
    public PanelType? AsPanel => Kind == TraySurfaceKind.Panel ? PanelTypes.FromRaw(Id[(Id.IndexOf('.') + 1)..]) : null;

    private static TraySurface Of(TraySurfaceKind kind, string? arg = null)
    {
        var name = kind.ToString();
        var head = char.ToLowerInvariant(name[0]) + name[1..];
        return new(kind, arg is null ? head : head + "." + arg);
    }

    public static TraySurface Panel(PanelType p) => Of(TraySurfaceKind.Panel, PanelTypes.Raw(p));
    /// <summary>Settings, landing on <paramref name="pane"/>; "settings.default" lands on General.</summary>
    public static TraySurface Settings(string? pane = null) => Of(TraySurfaceKind.Settings, pane ?? "default");
    /// <summary>Help, open on <paramref name="topic"/>; "help.default" opens the contents.</summary>
    public static TraySurface Help(string? topic = null) => Of(TraySurfaceKind.Help, topic ?? "default");
    public static TraySurface CoachVideo(string? chapter = null) => Of(TraySurfaceKind.CoachVideo, chapter ?? "overview");
    public static TraySurface SceneEditor(Guid scene) => Of(TraySurfaceKind.SceneEditor, scene.ToString());
    /// <summary>The overlay editor; the third segment names the scene that hosts it, or "none".</summary>
    public static TraySurface OverlayEditor(Guid overlay, Guid? scene = null) =>
        Of(TraySurfaceKind.OverlayEditor, overlay + "." + (scene?.ToString() ?? "none"));
    public static TraySurface CameraSettings(Guid camera) => Of(TraySurfaceKind.CameraSettings, camera.ToString());
    public static TraySurface CameraActions(Guid camera) => Of(TraySurfaceKind.CameraActions, camera.ToString());
    public static TraySurface Cinematic(Guid camera) => Of(TraySurfaceKind.Cinematic, camera.ToString());
    public static TraySurface PtzController(Guid camera) => Of(TraySurfaceKind.PtzController, camera.ToString());
    public static TraySurface CompanionCameraSettings(string camera) => Of(TraySurfaceKind.CompanionCameraSettings, camera);
    public static TraySurface NewCameraDetected() => Of(TraySurfaceKind.NewCameraDetected);
    public static TraySurface Sports() => Of(TraySurfaceKind.Sports);
    public static TraySurface Ministry() => Of(TraySurfaceKind.Ministry);
    public static TraySurface Creators() => Of(TraySurfaceKind.Creators);
    public static TraySurface About() => Of(TraySurfaceKind.About);
    public static TraySurface WelcomeWhatsNewV3() => Of(TraySurfaceKind.WelcomeWhatsNewV3);
    public static TraySurface LearnHub() => Of(TraySurfaceKind.LearnHub);
    public static TraySurface AudioMixer() => Of(TraySurfaceKind.AudioMixer);
    public static TraySurface CreateOverlay() => Of(TraySurfaceKind.CreateOverlay);
    public static TraySurface Profiles() => Of(TraySurfaceKind.Profiles);
    public static TraySurface RecordingArchive() => Of(TraySurfaceKind.RecordingArchive);
    public static TraySurface TakeComparison() => Of(TraySurfaceKind.TakeComparison);
    public static TraySurface MetricsCharts() => Of(TraySurfaceKind.MetricsCharts);
    public static TraySurface QuickScripture() => Of(TraySurfaceKind.QuickScripture);
    public static TraySurface QuickLowerThird() => Of(TraySurfaceKind.QuickLowerThird);
    public static TraySurface WalkieMessages() => Of(TraySurfaceKind.WalkieMessages);
    public static TraySurface StalePoolReview() => Of(TraySurfaceKind.StalePoolReview);
    public static TraySurface CompanionRegistration() => Of(TraySurfaceKind.CompanionRegistration);
    public static TraySurface MasterModeRequest() => Of(TraySurfaceKind.MasterModeRequest);
    public static TraySurface GetReadyChecklist() => Of(TraySurfaceKind.GetReadyChecklist);
    public static TraySurface SuiteMeshPairing() => Of(TraySurfaceKind.SuiteMeshPairing);
}
