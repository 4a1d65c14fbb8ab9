using System.Runtime.CompilerServices;
using PelvaLia.App.Shell;

namespace PelvaLia.App.Panels.Settings;

/// <summary>
/// Contributes the Default Screen, Video and Connection Quality panes to the app's settings registry through
/// their own module initializer.
/// </summary>
internal static class Registration
{
    /// <summary>
    /// The language fixes no order between this initializer and the other one in this assembly, so
    /// neither may depend on the other's keys.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        SettingsPaneRegistry.Register("defaultScreen", shell => new DefaultScreenSettingsPane(shell));
        SettingsPaneRegistry.Register("video", shell => new VideoSettingsPane(shell));
        SettingsPaneRegistry.Register("connectionQuality", shell => new ConnectionQualitySettingsPane(shell));
    }
}
