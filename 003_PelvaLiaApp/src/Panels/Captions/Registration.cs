using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using PelvaLia.App.Shell;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Captions;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Captions;

/// <summary>
/// Wires Live Captions' surfaces in: registers the settings pane and builds the
/// per-overlay captions editor.
/// </summary>
/// <remarks>
/// A module initializer runs exactly once, the first time any type in this assembly is
/// touched, so nothing else needs to call <see cref="Init"/>.
/// </remarks>
internal static class Registration
{
    /// <summary>The catalog the open editor's "caption language" dropdown reads.</summary>
    internal static Func<IReadOnlyList<string>> Locales { get; set; }

    /// <summary>
    /// Pushes the vocabulary to the running engine when the user edits it.
    /// </summary>
    internal static Action<string>? PushVocabulary { get; set; }

    [ModuleInitializer]
    internal static void Init()
    {
        // The lambda reads PushVocabulary on each edit instead of capturing it now, so a callback
        // assigned after this initializer has run is still used. While it is null, edits are not
        // pushed.
        SettingsPaneRegistry.Register(
            "liveCaptions",
            shell => new LiveCaptionsSettingsPane(shell.Studio, v => PushVocabulary?.Invoke(v)));
    }

    /// <summary>
    /// Builds the Captions inspector — the per-overlay language override
    /// for the selected scene or source entry.
    /// </summary>
    internal static UIElement CaptionsEditor(ShellViewModel shell, Overlay overlay,
                                             SceneOverlay placement, StudioScene scene)
        => new LiveCaptionsEditorPane(shell, overlay, placement, scene, Locales);
}
