using PelvaLia.Core.Compositing;
namespace PelvaLia.Core.ViewModels.Overlays;

using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

/// <summary>The quick lower third — two fields typed straight onto a scene's
/// lower-third overlay: Return shows it, Esc dismisses. Style and enter effect persist
/// in preferences; the target scene defaults to the active scene.</summary>
public sealed partial class QuickLowerThirdViewModel : ObservableObject
{
    /// <summary>
    /// Stored values are camel-cased enum names; the scene key holds a Guid or an empty string.
    /// </summary>
    public const string StyleKey = "quickLowerThirdStyle";
    public const string TransitionKey = "quickLowerThirdTransition";
    public const string SceneKey = "quickLowerThirdSceneId";

    private readonly ShellViewModel _shell;

    [ObservableProperty]
    private LowerThirdStyle _style;

    [ObservableProperty]
    private OverlayTransitionKind _transition;

    [ObservableProperty]
    private Guid? _sceneId;

    [ObservableProperty]
    private string _line1 = "";

    [ObservableProperty]
    private string _line2 = "";

    public IReadOnlyList<LowerThirdStyle> Styles { get; } = Enum.GetValues<LowerThirdStyle>();

    public IReadOnlyList<OverlayTransitionKind> Transitions { get; } = Enum.GetValues<OverlayTransitionKind>();

    public QuickLowerThirdViewModel(ShellViewModel shell)
    {
        _shell = shell;
        var prefs = shell.Studio.Preferences;
        // Missing or unrecognised stored values fall back to Classic and Crossfade.
        _style = ParseEnum(prefs.GetString(StyleKey), LowerThirdStyle.Classic);
        _transition = ParseEnum(prefs.GetString(TransitionKey), OverlayTransitionKind.Crossfade);
        // A saved scene that no longer exists falls back to null, meaning the active scene.
        _sceneId = Guid.TryParse(prefs.GetString(SceneKey), out var id) && shell.Studio.SceneById(id) != null ? id : null;
    }

    private static T ParseEnum<T>(string? raw, T fallback) where T : struct, Enum =>
        raw != null && Enum.TryParse<T>(raw, ignoreCase: true, out var value) ? value : fallback;

    // Stored as the camel-cased enum name.
    private static string Raw<T>(T value) where T : Enum =>
        JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    public string Title => L10n.Get("Quick Lower Third");

    public string Line1Placeholder => L10n.Get("Speaker name, headline, or topic");

    public string Line2Placeholder => L10n.Get("Title, subtitle, or extra detail");

    public string Hint => L10n.Get("TAB to the second line · ENTER to show · ESC to dismiss");

    /// Scene picker rows — a null id is the active scene.
    public IReadOnlyList<(Guid? Id, string Name)> Scenes
    {
        get
        {
            // The first row's null id stands for whichever scene is active when Show runs.
            return [
                (null, L10n.Get("(active scene)")),
                .. _shell.Studio.Scenes.Select(s => ((Guid?)s.Id, s.Name)),
            ];
        }
    }

    public bool CanShow => !string.IsNullOrWhiteSpace(Line1);

    /// <summary>
    /// CanShow depends on Line1, so its binding must be told when Line1 changes.
    /// </summary>
    partial void OnLine1Changed(string value) => OnPropertyChanged(nameof(CanShow));

    /// Saves the chosen style, transition and scene, shows the lines on the target scene and
    /// dismisses the tray; null when the first line is blank or the scene is missing.
    public Overlay? Show()
    {
        if (!CanShow) return null;
        var studio = _shell.Studio;
        // A picked scene deleted since opening yields null, and Show then does nothing.
        var scene = SceneId is { } id ? studio.SceneById(id) : studio.ActiveScene;
        if (scene == null) return null;
        var prefs = studio.Preferences;
        // Preferences are saved only once a show will happen; a blank line or missing scene saves
        // nothing.
        prefs.SetString(StyleKey, Raw(Style));
        prefs.SetString(TransitionKey, Raw(Transition));
        // An empty string fails Guid.TryParse on the next open, restoring the active scene as the
        // target.
        prefs.SetString(SceneKey, SceneId?.ToString() ?? "");
        var overlay = studio.ShowQuickLowerThird(Line1, Line2, Style, Transition, scene);
        _shell.Tray.Dismiss();
        return overlay;
    }

    public void Cancel() => _shell.Tray.Dismiss();

    /// Hides any lower third live on the active scene, then presents the quick lower third
    /// on the tray.
    public static void Open(ShellViewModel shell)
    {
        // With no active scene there is nothing to hide or save, but the tray still opens.
        if (shell.Studio.ActiveScene is { } active)
        {
            // Start clean: take off whatever lower third is live on the active scene.
            foreach (var placement in active.Overlays.Where(p =>
                p.IsVisible && shell.Studio.OverlayById(p.OverlayId)?.Type == OverlayType.LowerThird))
            {
                placement.IsVisible = false;
            }

            // Autosave runs even when no placement was hidden.
            shell.Studio.TriggerAutosave();
        }

        shell.Tray.Present(TraySurface.QuickLowerThird());
    }
}
