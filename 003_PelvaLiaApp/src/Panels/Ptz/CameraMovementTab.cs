using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// Controlling one camera's movement, for the camera settings page: pan, tilt,
/// zoom and presets, and the connection it answers on.
/// </summary>
/// <remarks>
/// Controls the camera this tab was opened for, not the source on air.
/// </remarks>
public sealed class CameraMovementTab : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly Guid _id;
    private readonly StackPanel _root = new() { Spacing = 8 };

    public CameraMovementTab(ShellViewModel shell, Guid cameraId)
    {
        _shell = shell;
        // The id is fixed here, so this tab always drives this camera, whatever is on air.
        _id = cameraId;
        Content = _root;

        // The connection card depends on the control level, so rebuild when it changes.
        shell.Level.Changed += Build;
        // Unsubscribing on Unloaded stops the shared Level from rebuilding a tab that has been
        // removed.
        Unloaded += (_, _) => shell.Level.Changed -= Build;

        Build();
    }

    private void Build()
    {
        // Each rebuild creates a new control panel and connection view for the same camera id.
        _root.Children.Clear();
        _root.Children.Add(PtzUi.Card(PtzText.Get("PTZ"), PtzText.Get("Pan, tilt, zoom and presets"), null,
            new PtzControlPanel(_shell, _id), true, PtzUi.TryRes("TintCamerasBrush")));

        // The connection card shows only at the developer level.
        if (_shell.Level.IsVisible(ControlLevel.Full))
        {
            _root.Children.Add(PtzUi.Card(PtzText.Get("PTZ Connection"),
                PtzText.Get("How PelvaLia reaches the camera's motors"), null,
                new PtzConnectionView(_shell, _id), false,
                PtzUi.TryRes("TintCamerasBrush")));
        }
    }
}
