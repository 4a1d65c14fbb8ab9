/*
 * Holds the SnapPresenter bridge's settings and its last-known presenter state. SetConnected and
 * SetBlackout change their flag only when the value differs and then raise PresenterStateChanged.
 * RaisePresenterStateChanged fires the event unconditionally. Every other property is a plain
 * setter that raises nothing.
 */
namespace PelvaLia.Core.Suite;

public sealed class SnapPresenterBridgeState
{
    public bool Enabled { get; set; }
    public bool AutoLowerThird { get; set; } = true;
    public bool AutoPtz { get; set; } = true;
    public bool AutoScene { get; set; } = true;
    /// <summary>
    /// Starts at 5 through the constant below.
    /// </summary>
    public double ReconnectSeconds { get; set; } = DefaultReconnectSeconds;
    public const double DefaultReconnectSeconds = 5;
    public Guid? PtzSourceId { get; set; }

    public string TargetSelection { get; set; } = "auto";
    public string ManualAddress { get; set; } = "";
    public bool IsConnected { get; set; }
    /// <summary>
    /// Has no initializer, so unlike the neighboring strings it starts as null.
    /// </summary>
    public string IdentityChangedInstanceId { get; set; }
    public string ConnectedMachineName { get; set; } = "";
    /// <summary>
    /// SetConnected never rewrites this, so it can disagree with IsConnected.
    /// </summary>
    public string StatusMessage { get; set; } = "Not connected";
    public string ConnectedAppName { get; set; } = "";
    public string LastSongTitle { get; set; } = "";
    public string LastSlideText { get; set; } = "";
    public int LastSetlistIndex { get; set; }
    public int LastTotalInSetlist { get; set; }
    public int LastSlideIndex { get; set; }
    public int LastTotalSlides { get; set; }
    public bool IsBlackout { get; set; }

    /// <summary>
    /// Fires whenever the connection or blackout state changes.
    /// </summary>
    public event Action? PresenterStateChanged;

    /// <summary>
    /// Fires even when nothing changed, for updates made through the plain setters.
    /// </summary>
    public void RaisePresenterStateChanged() => PresenterStateChanged?.Invoke();

    public void SetConnected(bool connected)
    {
        // Repeated calls with the same value fire nothing, e.g. SetConnected(true) twice raises
        // the event once.
        if (IsConnected == connected)
            return;
        IsConnected = connected;
        PresenterStateChanged?.Invoke();
    }

    public void SetBlackout(bool blackout)
    {
        // Same guard as SetConnected.
        if (IsBlackout == blackout)
            return;
        IsBlackout = blackout;
        PresenterStateChanged?.Invoke();
    }

    /// <summary>
    /// Snapshot of the presenter's live state. Computed at send time — never
    /// cached — so it never goes stale.
    /// </summary>
    public Dictionary<string, string> PresenterStatePayload() => new()
    {
        ["connected"] = IsConnected ? "true" : "false",
        ["blackout"] = IsBlackout ? "true" : "false",
        ["appName"] = ConnectedAppName.Length > 0 ? ConnectedAppName : "SnapPresenter"
    };
}
