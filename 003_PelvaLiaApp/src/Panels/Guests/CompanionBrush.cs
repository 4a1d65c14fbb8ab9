using PelvaLia.App.Panels.Overlays;

namespace PelvaLia.App.Panels.Guests;

/// <summary>
/// Brushes for state the guests panel has to show, looked up from the app's theme resources.
/// </summary>
internal static class CompanionBrush
{
    /// <summary>
    /// This uses the same resource as the on-air border, so success matches the live colour.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush Success => Kit.Static("StatusLiveBrush");
    public static Microsoft.UI.Xaml.Media.Brush Warning => Kit.Static("StatusWarningBrush");
}
