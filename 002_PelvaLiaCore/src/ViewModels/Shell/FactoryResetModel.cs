using System.Globalization;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Profiles;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// Everything the user is told when choosing to start fresh in a brand-new profile. The single
/// source for the label, the dialog title and its message (items 1395 and 1397): keeping the
/// wording here guarantees the message names everything the switch actually resets, and the
/// clear uses exactly the keys it names.
/// </summary>
public static class FactoryResetModel
{
    /// <summary>The name of the settings profile the reset starts from.</summary>
    public const string ProfileName = "Factory Reset Settings Profile";

    /// <summary>The folder, under AppData, where preference copies are kept.</summary>
    public const string BackupFolderName = "FactoryResetBackups";

    /// <summary>The preferences a factory reset clears: everything that is a setting.</summary>
    public static readonly IReadOnlyList<string> PreferenceKeys =
    [
        "lastProfileId",
        "scriptureDisplaySceneId",
        "recentScriptureReferences",
        "preparedScriptures",
        "showTooltips",
        "tooltipDelaySeconds",
        "uiFontScale",
        "trustedCompanionDevices",
        "companionCameraReadyStatus",
        "virtualCameraAutoInstallAttempted",
        "debugLogEnabled",
        "layoutOption",
        "pauseWhenInactive",
        "crossfadeDuration",
    ];

    /// <summary>The dialog title.</summary>
    public static string Title => L10n.Get("Factory Reset?");

    /// <summary>
    /// The full consequence, in plain sentences — shown before anything is cleared.
    /// </summary>
    public static string Message => L10n.Get("This creates a new profile called \"" + ProfileName + "\" and returns all of these to factory defaults:\n\n• Camera groups, numbers, names and order\n• AutoSwitcher timing and group mix\n• Audio devices, levels and processing\n• Recording folder, quality and camera (ISO) recordings\n• Streaming destinations and stream settings\n• PTZ movements and reach maps\n• Sports, scripture and caption settings\n• Default screen, theme and layout\n• Trusted companion phones (each must be approved again) and their Ready status\n• Which profile opens at launch\n• Recent and prepared scriptures\n• Tooltips, interface text size, Pause When Inactive and crossfade length\n• Virtual camera install prompt (shown again)\n• Verbose diagnostics (turned off)\n\nYour existing profiles are not affected.\n\nThe app will quit after resetting. Relaunch it to start fresh.");

    /// <summary>The confirm button.</summary>
    public static string ConfirmLabel => L10n.Get("Factory Reset & Quit");

    /// <summary>The cancel button.</summary>
    public static string CancelLabel => L10n.Get("Cancel");

    /// <summary>The saved streaming destinations, as the studio's destination store keeps them.</summary>
    private static string DestinationsFile(IAppPaths paths) => Path.Combine(paths.AppDataDirectory, "broadcast-destinations.json");

    /// <summary>
    /// Copies the settings file, the preferences file, the streaming destinations and profiles to a dated backup directory
    /// (item 1396) before the reset removes them. Returns the backup directory, or null when
    /// there was nothing to back up.
    /// </summary>
    public static string? Backup(IAppPaths paths, DateTime now)
    {
        // Only files that exist now are copied, so a missing settings or preferences file is
        // skipped rather than failing the copy.
        var sources = new List<string>();
        if (File.Exists(paths.SettingsFile)) sources.Add(paths.SettingsFile);
        // The preferences file path is built here from the AppData folder, not taken from paths.
        var prefsFile = Path.Combine(paths.AppDataDirectory, "preferences.json");
        if (File.Exists(prefsFile)) sources.Add(prefsFile);
        if (File.Exists(DestinationsFile(paths))) sources.Add(DestinationsFile(paths));
        var hasProfiles = Directory.Exists(paths.ProfilesDirectory);
        // When nothing exists, this returns null and creates no backup folder at all.
        if (sources.Count == 0 && !hasProfiles) return null;

        // The invariant culture keeps the digits and separators the same on every locale. The
        // stamp has no colons so it is valid in a path. Two resets in the same second share one
        // folder, and the overwrite below replaces the earlier copies.
        var directory = Path.Combine(paths.AppDataDirectory, BackupFolderName,
            "Backup " + now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture));
        // This also creates the parent folder when it is absent, and does nothing if the folder
        // already exists.
        Directory.CreateDirectory(directory);
        foreach (var source in sources)
            File.Copy(source, Path.Combine(directory, Path.GetFileName(source)), overwrite: true);
        if (hasProfiles)
        {
            // Only top-level *.json files are copied. Subfolders and other files in the profiles
            // folder are not backed up.
            var profilesCopy = Path.Combine(directory, "Profiles");
            Directory.CreateDirectory(profilesCopy);
            foreach (var file in Directory.EnumerateFiles(paths.ProfilesDirectory, "*.json"))
                File.Copy(file, Path.Combine(profilesCopy, Path.GetFileName(file)), overwrite: true);
        }
        return directory;
    }

    /// <summary>
    /// Performs the reset: back up, delete the settings and destinations files, clear the preference keys, then
    /// create the named empty profile. The caller quits. Returns the backup directory.
    /// </summary>
    public static string? Run(IAppPaths paths, IPreferences prefs, DateTime now, ILog? log = null)
    {
        // The backup runs first. If it throws, nothing below runs and nothing is deleted.
        var backup = Backup(paths, now);

        if (File.Exists(paths.SettingsFile))
            File.Delete(paths.SettingsFile);
        // The streaming destinations load as the defaults once their file is gone.
        if (File.Exists(DestinationsFile(paths)))
            File.Delete(DestinationsFile(paths));

        // Only the listed keys are touched; all other preferences keep their values.
        foreach (var key in PreferenceKeys)
            prefs.SetString(key, null);

        // The profile is created after the clear, so any preference the store writes while
        // creating it is not wiped by the loop above.
        var store = new ProfileStore(paths, prefs, log);
        store.CreateEmptyProfile(ProfileName);

        log?.Info("Shell", $"Factory reset done{(backup == null ? "" : "; backup in " + backup)}");
        return backup;
    }
}
