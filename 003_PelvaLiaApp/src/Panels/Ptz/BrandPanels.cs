using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// Builds the native control surface for a source's camera, when its manufacturer has one.
/// </summary>
internal static class BrandPanels
{
    /// <summary>
    /// The native surface for the source's manufacturer, or <c>null</c> when there is no PTZ
    /// controller or no effective brand for the camera.
    /// </summary>
    public static BrandPanelViewModel? Create(ShellViewModel shell, Guid cameraId, Func<string> sourceName)
    {
        // Without a PTZ controller there is no brand surface.
        PtzController? ptz = shell.Studio.Ptz;
        if (ptz is null)
        {
            return null;
        }

        // The connection view model is built only to resolve the camera's effective brand.
        PtzBrand? brand = new PtzConnectionViewModel(shell.Studio, ptz, cameraId, sourceName).EffectiveBrand;
        return brand is { } value
            ? BrandPanelFactory.Create(shell.Studio, ptz, cameraId, value, sourceName)
            : null;
    }
}
