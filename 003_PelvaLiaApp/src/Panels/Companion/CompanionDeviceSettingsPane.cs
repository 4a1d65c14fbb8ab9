namespace PelvaLia.App.Panels.Companion;

/// <summary>The "Companion Camera" tray surface: one paired device's settings, identified by its camera id.</summary>
public sealed class CompanionDeviceSettingsPane : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// The tab scrolls vertically only. With horizontal scrolling disabled, it is laid out at the
    /// viewport width instead of growing sideways.
    /// </summary>
    public CompanionDeviceSettingsPane(Core.ViewModels.Shell.ShellViewModel shell, System.Guid cameraId)
    {
        // Scrolling lives here rather than inside CompanionPhoneTab.
        Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
            Content = new CompanionPhoneTab(shell, cameraId)
        };
    }
}
