using Microsoft.UI.Xaml;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Scenes;

/// <summary>
/// Shell-side wiring for <see cref="SceneBuilderViewModel"/>: the picture renderer (Win2D),
/// the template installer, the placement-picture factory, and where
/// the scene activation lives.
/// </summary>
public static class SceneHub
{
    /// <summary>Stage scenes; defaults to <see cref="StudioSceneActivation"/> once <see cref="EnsureDefault"/> runs.</summary>
    public static ISceneActivation Activation { get; set; } = null!;

    /// <summary>Layout-template painter.</summary>
    public static Core.Scenes.Templates.ITemplatePictureRenderer TemplateRenderer { get; set; } = new Win2DTemplateRenderer();

    /// <summary>Live overlay picture factory (Overlays feature). When unset, the generic
    /// thumbnail factory is used.</summary>
    public static Func<Overlay, double, double, FrameworkElement>? OverlayPicture { get; set; }

    private static Core.Scenes.Templates.SceneTemplateInstaller? _installer;

    /// <summary>
    /// The installer is built on the first call and cached for the process. Later calls reuse the
    /// first shell's Studio and the TemplateRenderer set at that moment.
    /// </summary>
    internal static Core.Scenes.Templates.SceneTemplateInstaller InstallerFor(ShellViewModel shell)
        => _installer ??= new Core.Scenes.Templates.SceneTemplateInstaller(shell.Studio, TemplateRenderer, Cameras.CameraHub.Live);

    /// <summary>
    /// An Activation that is already assigned is kept; the default is created only while it is
    /// still null.
    /// </summary>
    internal static void EnsureDefault(Core.State.Studio studio) => Activation ??= new StudioSceneActivation(studio);
}
