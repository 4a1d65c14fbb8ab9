using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// One camera row in the settings overview's per-camera table: the session-wide round-trip numbers, the cumulative
/// counters, the camera's own battery and frame-rate (from its status report and video), and whether its link has
/// dropped.
/// </summary>
public sealed record ConnectionCameraRow(
    Guid Id,
    string Name,
    bool Offline,
    bool Stalled,
    bool AnyDropOrStall,
    double? Best,
    double? Slowest,
    double? Median,
    double? Jitter,
    int Reconnects,
    int Stalls,
    int Drops,
    int? Battery,
    double? Fps);

/// <summary>One per-camera round-trip series: the camera's name and, per round-trip sample, (time in seconds, RTT in ms).</summary>
public sealed record ConnectionSeries(string Name, IReadOnlyList<(double Time, double Value)> Points);

/// <summary>
/// Everything the settings overview's connection section needs to paint, captured once per refresh so building it off
/// the main thread can never race a camera's samples: the measured connection-quality rating, the per-camera rows,
/// the per-camera round-trip series, and the relative times of the event marks.
/// </summary>
public sealed record ConnectionSnapshot
{
    /// <summary>Measured over the connection window across every linked camera, for the headline ring.</summary>
    public ConnectionQualityInputs Inputs { get; init; } = new();

    /// <summary>
    /// Nothing in this record keeps these counts equal to DropTimes.Count and StallTimes.Count, so
    /// set each count and its times from the same capture.
    /// </summary>
    public int DropCount { get; init; }
    public int StallCount { get; init; }

    /// <summary>The trend chart's window, in seconds.</summary>
    public double WindowSeconds { get; init; } = 5 * 60;

    /// <summary>The time resolution the trend samples at.</summary>
    public double SampleSeconds { get; init; } = 1;

    /// <summary>
    /// Left null by default. The router flags below are set apart from it, so an address can be
    /// present while RouterMeasured is still false.
    /// </summary>
    public string? RouterAddress { get; init; }

    /// <summary>False during the startup grace, where nothing has been measured yet and a zero would be a lie.</summary>
    public bool RouterMeasured { get; init; }

    /// <summary>Whether the router could be measured for comparison at all.</summary>
    public bool RouterAvailable { get; init; } = true;

    /// <summary>Whether the computer is on a wireless network.</summary>
    public bool OnWifi { get; init; }

    /// <summary>The freshest wireless signal figure, or null when there is none.</summary>
    public string? WifiDetail { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so the table can be drawn before any camera is
    /// captured.
    /// </summary>
    public IReadOnlyList<ConnectionCameraRow> Cameras { get; init; } = Array.Empty<ConnectionCameraRow>();

    /// <summary>
    /// ConnectionSeries carries only a name, not the camera's Id, so two cameras with the same name
    /// can't be told apart by their series alone.
    /// </summary>
    public IReadOnlyList<ConnectionSeries> RoundTrips { get; init; } = Array.Empty<ConnectionSeries>();

    /// <summary>Seconds from the window's left edge to each drop.</summary>
    public IReadOnlyList<double> DropTimes { get; init; } = Array.Empty<double>();

    /// <summary>Seconds from the window's left edge to each stall.</summary>
    public IReadOnlyList<double> StallTimes { get; init; } = Array.Empty<double>();

    /// <summary>The clock the series are read against.</summary>
    public double Now { get; init; }

    /// <summary>The seconds of history the trend covers: the full window once there is that much, the measured
    /// history until then, never less than sixty seconds.</summary>
    public double ObservedSeconds { get; init; } = 60;
}
