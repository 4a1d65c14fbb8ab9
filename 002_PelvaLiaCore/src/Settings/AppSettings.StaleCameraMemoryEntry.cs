namespace PelvaLia.Core.Settings;

/// <summary>
/// The settings document, persisted through <see cref="AppSettingsJsonConverter"/>.
/// </summary>
public sealed partial class AppSettings
{
    /// <summary>
    /// One entry of the stale-camera memory: a camera's id and name, when it was last seen and for how many days it has gone unseen.
    /// </summary>
    public sealed record StaleCameraMemoryEntry(Guid Id, string Name, DateTime LastSeen, int DaysUnseen);
}
