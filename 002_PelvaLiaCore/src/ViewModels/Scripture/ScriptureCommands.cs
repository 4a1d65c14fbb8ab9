using PelvaLia.Core.Models;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Scripture;

/// <summary>
/// The Ministry pack's quick commands. The handlers are registered here so the pack
/// ships together; keyboard map entries are not defined here.
/// </summary>
public static class ScriptureCommands
{
    /// <summary>
    /// This registers every Ministry handler on the shell's router. Where a second delegate is
    /// given, it decides whether the command is available.
    /// </summary>
    public static void Register(ShellViewModel shell, ScriptureService service)
    {
        var router = shell.Router;
        var studio = shell.Studio;
        // There is no unlock check here, unlike the pack entry below that opens the same sheet.
        router.Register("setup.quickScripture",
            () => shell.Tray.Present(TraySurface.QuickScripture()));

        // The same sheet under the pack's own steps, available only when the pack is unlocked.
        router.Register("pack.ministry.quickScripture",
            () => shell.Tray.Present(TraySurface.QuickScripture()),
            () => shell.ModuleUnlocked("ministry"));
        router.Register("pack.ministry.addScripture", () =>
        {
            // The Id of the returned overlay selects what the editor opens.
            var o = ScriptureOverlays.AddOrPlace(studio);
            // Opened in the overlay editor as soon as it appears.
            shell.Tray.PresentPreempting(TraySurface.OverlayEditor(o.Id));
        }, () => shell.ModuleUnlocked("ministry") && shell.Level.IsVisible(ControlLevel.More));
        router.Register("pack.ministry.bibleLayer", () =>
            shell.ShowTransient(service.ToggleBibleLayer()),
            () => shell.ModuleUnlocked("ministry"));
        router.Register("pack.ministry.autoDisplaySettings", () =>
            shell.Tray.Present(TraySurface.Settings("scriptureAutoDisplay")),
            () => shell.ModuleUnlocked("ministry"));

        // Keyboard and palette entries share Navigate with a step of -1 or +1, and carry no unlock
        // check.
        router.Register("key.scripture.previous", () => service.Navigate(-1));
        router.Register("key.scripture.next", () => service.Navigate(1));
        router.Register("palette.ScripturePrevious", () => service.Navigate(-1));
        router.Register("palette.ScriptureNext", () => service.Navigate(1));
        router.Register("palette.ToggleScriptureAutoDetect", () =>
        {
            // Only the detector's own flag is copied across here, not the full settings binding
            // the settings card runs. The flag is set before ApplyEnabledState is called.
            studio.Settings.ScriptureAutoDetectEnabled = !studio.Settings.ScriptureAutoDetectEnabled;
            studio.SettingsChanged();
            studio.ScriptureDetector.Settings.AutoDetectEnabled = studio.Settings.ScriptureAutoDetectEnabled;
            studio.ScriptureDetector.ApplyEnabledState(shell.ModuleUnlocked("ministry"));
        }, () => shell.ModuleUnlocked("ministry"));
    }
}
