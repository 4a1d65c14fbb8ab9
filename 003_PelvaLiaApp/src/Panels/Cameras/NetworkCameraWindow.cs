using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Shell;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// The Network Cameras window: hosts the network camera view in a window of its own,
/// opened through the shell router's "live.cameras.addNetwork" route. Only one copy is
/// open at a time; asking again brings it to the front.
/// </summary>
internal static class NetworkCameraWindow
{
    /// <summary>
    /// Null while no window is open. The Closed handler clears it, so the next Show builds a fresh
    /// window.
    /// </summary>
    private static Window? _window;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        // This runs at module load, but the route is registered only once the shell reports ready.
        ShellSlots.WhenReady(shell =>
            shell.Router.Register("live.cameras.addNetwork", () => Show(shell.Studio)));
    }

    public static void Show(Studio studio)
    {
        if (_window is not null)
        {
            _window.Activate();
            return;
        }

        var vm = new NetworkCamerasViewModel(studio);
        var view = new NetworkCameraView(vm, studio);
        var win = new Window
        {
            Title = L10n.Get("Network Cameras"),
            Content = new Grid
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CanvasBrush"],
                Children = { view }
            }
        };
        win.AppWindow.Resize(new Windows.Graphics.SizeInt32(640, 720));
        // Detach drops the view's event subscriptions, so the closed view stops receiving updates.
        win.Closed += (_, _) => { view.Detach(); _window = null; };
        _window = win;
        SecondaryWindows.Register(win, () => win.Title);
        win.Activate();
    }
}
