namespace PelvaLia.Core.State;

/// <summary>
/// Everything outside the project file that entering record needs to
/// look at.
/// </summary>
public sealed record RecordingArmContext
{
    /// <summary>
    /// Defaults to false, so a context built without setting it reports ProRes as locked. Record
    /// equality compares the collections below by reference, so two contexts with equal contents
    /// but separate dictionaries are unequal.
    /// </summary>
    public bool ProResUnlocked { get; init; }

    /// <summary>
    /// Whether the fallback settings file turns on the independent
    /// Program/Clean session. The project-level switch lives on
    /// ProjectState; this is the settings half of the same OR.
    /// </summary>
    public bool DualProgramActive { get; init; }

    /// <summary>
    /// Whether the fallback settings file turns on the Clean
    /// composition, so its output target joins the check while
    /// ProjectState reports it disabled.
    /// </summary>
    public bool CleanFeedEnabled { get; init; }

    /// <summary>Logical feed designator to display name.</summary>
    public IReadOnlyDictionary<string, string> FeedNames { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Ids currently registered with the companion store.</summary>
    public IReadOnlyCollection<string> RegisteredCompanionIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Id to display name for every source in the project, the monitors
    /// included. A monitor's own record rides the same source tag as the
    /// source it mirrors, so the scan names both to keep the write list
    /// comparable.
    /// </summary>
    public IReadOnlyDictionary<string, string> SourceNames { get; init; } =
        new Dictionary<string, string>();
}
