/*
 * Works out where the program keeps its per-user data: one root directory, with the settings file
 * and the Profiles, Scenes, Overlays and Logs folders joined onto it. The interface gives those
 * paths as default members, and AppPaths repeats them as its own public properties.
 */
namespace PelvaLia.Core.Platform;

public interface IAppPaths {
    string AppDataDirectory { get; }
    /// <summary>
    /// Default members like this one are reached only through an IAppPaths reference, unless the
    /// class declares its own.
    /// </summary>
    string SettingsFile => Path.Combine(AppDataDirectory, "settings.json");
    string ProfilesDirectory => Path.Combine(AppDataDirectory, "Profiles");
    string ScenesDirectory => Path.Combine(AppDataDirectory, "Scenes");
    string OverlaysDirectory => Path.Combine(AppDataDirectory, "Overlays");
    string LogsDirectory => Path.Combine(AppDataDirectory, "Logs");
}

public class AppPaths : IAppPaths {
    public AppPaths(string? appDataDirectory = null) {
        // Only null picks the default of ApplicationData/PelvaLia; any other string, even "", is
        // used as given.
        AppDataDirectory = appDataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelvaLia");
    }

    public string AppDataDirectory { get; }
    /// <summary>
    /// Each path is recomputed from AppDataDirectory on every read; nothing here creates the file
    /// or folders.
    /// </summary>
    public string SettingsFile => Path.Combine(AppDataDirectory, "settings.json");
    public string ProfilesDirectory => Path.Combine(AppDataDirectory, "Profiles");
    public string ScenesDirectory => Path.Combine(AppDataDirectory, "Scenes");
    public string OverlaysDirectory => Path.Combine(AppDataDirectory, "Overlays");
    public string LogsDirectory => Path.Combine(AppDataDirectory, "Logs");
}
