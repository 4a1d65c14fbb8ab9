/*
 * Turns raw connection measurements into per-metric grades, an overall verdict, a one-line
 * headline and a list of remedies. Assess grades drops and stalls every time. It grades round
 * trip, router, Wi-Fi and heartbeat only when their inputs exist. It then takes the worst grade as
 * the verdict and passes the same grade map to Suggestions. Each suggestion is triggered by grades
 * or raw inputs. The helpers RatePerMinute, RollingRates and Median turn timestamp and sample
 * lists into the figures the inputs hold, and CameraStatus labels a single camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Cameras;

/// <summary>
/// A nullable property left null means that measurement is absent, and Assess then leaves its
/// metric out of the grade map instead of grading it.
/// </summary>
public sealed class ConnectionQualityInputs
{
    /// <summary>
    /// Assess reads Count on this list, so it must stay non-null; a non-empty list also stops the
    /// verdict from being null.
    /// </summary>
    public List<ConnectionAffectedCamera> AffectedCameras { get; set; } = new();

    public double DropsPerMinute { get; set; }

    public double StallsPerMinute { get; set; }

    public double? MedianRoundTrip { get; set; }

    public double? SlowestRoundTrip { get; set; }

    /// <summary>
    /// The round-trip grade compares the slowest round trip against this, and values of zero or
    /// below switch that comparison off.
    /// </summary>
    public double LostFloorSeconds { get; set; } = 3;

    public double? RouterLoss { get; set; }

    public double? RouterLatency { get; set; }

    public int? WifiSignal { get; set; }

    public double? WifiSpeed { get; set; }

    public double? HeartbeatJitter { get; set; }

    public double? HeartbeatInterval { get; set; }

    public bool ProgramPreviewEnabled { get; set; }
}

/// <summary>
/// Cameras stays null except for the capture-quality suggestion, which carries the affected
/// cameras.
/// </summary>
public sealed record ConnectionSuggestion(
    ConnectionSuggestionKind Kind,
    string Title,
    string Detail,
    ConnectionFix Fix,
    IReadOnlyList<ConnectionAffectedCamera>? Cameras = null);

/// <summary>
/// Verdict is null only when Assess finds nothing measured; Grades holds just the metrics that
/// could be graded.
/// </summary>
public sealed record ConnectionAssessment(
    ConnectionGrade? Verdict,
    string Headline,
    IReadOnlyDictionary<ConnectionMetric, ConnectionGrade> Grades,
    IReadOnlyList<ConnectionSuggestion> Suggestions);

public static class ConnectionQualityGrader
{
    /// <summary>
    /// Each fair/poor/critical triple holds inclusive lower bounds where higher is worse; the
    /// signal and speed triples run the other way, since a higher value is better there.
    /// </summary>
    public const double DropsFair = 0.01;
    public const double DropsPoor = 1;
    public const double DropsCritical = 3;
    public const double StallsFair = 0.01;
    public const double StallsPoor = 6;
    public const double StallsCritical = 20;
    public const double RoundTripFair = 0.100;
    public const double RoundTripPoor = 0.250;
    public const double RoundTripCritical = 1.000;
    public const double RouterLossFair = 0.05;
    public const double RouterLossPoor = 0.10;
    public const double RouterLossCritical = 0.20;
    public const double RouterLatencyFair = 0.030;
    public const double RouterLatencyPoor = 0.080;
    public const double RouterLatencyCritical = 0.200;
    public const int SignalGood = -55;
    public const int SignalFair = -67;
    public const int SignalPoor = -75;
    public const double SpeedGood = 800;
    public const double SpeedFair = 300;
    public const double SpeedPoor = 100;
    public const double JitterFair = 0.25;
    public const double JitterPoor = 0.50;
    public const double JitterCritical = 1.00;

    /// <summary>
    /// Any slowest round trip of at least half the lost floor grades Poor; with the default floor
    /// of 3 that starts at 1.5.
    /// </summary>
    public const double RoundTripShareOfLostFloor = 0.5;
    public const double FrequentDropsPerMinute = 0.5;
    public const int MinimumRouterProbes = 20;
    /// <summary>
    /// Used both as the shortest span RatePerMinute divides by and as the look-back of each
    /// RollingRates sample.
    /// </summary>
    public const double MinimumObservedSeconds = 60;

    /// <summary>
    /// A value equal to a threshold falls into the worse band: with the drop thresholds, 1.0 grades
    /// Poor, 0.005 grades Good and 3 grades Critical.
    /// </summary>
    public static ConnectionGrade Grade(double v, double fair, double poor, double critical)
    {
        if (v >= critical) return ConnectionGrade.Critical;
        if (v >= poor) return ConnectionGrade.Poor;
        if (v >= fair) return ConnectionGrade.Fair;
        return ConnectionGrade.Good;
    }

    public static ConnectionGrade SignalGrade(int dBm)
    {
        if (dBm >= SignalGood) return ConnectionGrade.Good;
        if (dBm >= SignalFair) return ConnectionGrade.Fair;
        if (dBm >= SignalPoor) return ConnectionGrade.Poor;
        return ConnectionGrade.Critical;
    }

    public static ConnectionGrade SpeedGrade(double mbps)
    {
        if (mbps >= SpeedGood) return ConnectionGrade.Good;
        if (mbps >= SpeedFair) return ConnectionGrade.Fair;
        if (mbps >= SpeedPoor) return ConnectionGrade.Poor;
        return ConnectionGrade.Critical;
    }

    /// <summary>
    /// The median is banded by the fixed round-trip thresholds, while the slowest sample is judged
    /// against the lost floor. For example, with floor 3, a slowest of 3.2 gives Critical even when
    /// the median is Good. If only the slowest is present, the start is Good.
    /// </summary>
    public static ConnectionGrade? RoundTripGrade(double? median, double? slowest, double lostFloor)
    {
        if (median == null && slowest == null) return null;
        var grade = ConnectionGrade.Good;
        if (median is { } m) grade = Max(grade, Grade(m, RoundTripFair, RoundTripPoor, RoundTripCritical));
        if (slowest is { } width && lostFloor > 0)
        {
            if (width >= lostFloor) grade = Max(grade, ConnectionGrade.Critical);
            else if (width >= lostFloor * RoundTripShareOfLostFloor) grade = Max(grade, ConnectionGrade.Poor);
        }
        return grade;
    }

    /// <summary>
    /// Each measurement that is present is banded separately and the worse result wins, so a loss
    /// of 0.12 with a latency of 0.01 grades Poor.
    /// </summary>
    public static ConnectionGrade? RouterGrade(double? loss, double? latency)
    {
        if (loss == null && latency == null) return null;
        var grade = ConnectionGrade.Good;
        if (loss is { } l) grade = Max(grade, Grade(l, RouterLossFair, RouterLossPoor, RouterLossCritical));
        if (latency is { } d) grade = Max(grade, Grade(d, RouterLatencyFair, RouterLatencyPoor, RouterLatencyCritical));
        return grade;
    }

    public static ConnectionGrade? WifiGrade(int? signal, double? speed)
    {
        if (signal == null && speed == null) return null;
        var grade = ConnectionGrade.Good;
        if (signal is { } s) grade = Max(grade, SignalGrade(s));
        if (speed is { } mbps)
        {
            var graded = SpeedGrade(mbps);
            // Without a signal reading, speed alone is capped at Fair, so 50 Mbps with no signal
            // yields Fair rather than Critical.
            grade = Max(grade, signal == null ? Min(graded, ConnectionGrade.Fair) : graded);
        }
        return grade;
    }

    /// <summary>
    /// Jitter is graded as a share of the nominal interval: 0.6 jitter on a 1.0 interval is 0.6,
    /// which is Poor. A missing value or a non-positive interval gives no grade.
    /// </summary>
    public static ConnectionGrade? HeartbeatGrade(double? jitter, double? interval) =>
        jitter is { } j && interval is { } nominal && nominal > 0 ? Grade(j / nominal, JitterFair, JitterPoor, JitterCritical) : null;

    /// <summary>
    /// These compare the underlying integer values, and the callers treat the larger value as the
    /// worse grade.
    /// </summary>
    static ConnectionGrade Max(ConnectionGrade a, ConnectionGrade b) => (int)a >= (int)b ? a : b;
    static ConnectionGrade Min(ConnectionGrade a, ConnectionGrade b) => (int)a <= (int)b ? a : b;

    public static ConnectionAssessment Assess(ConnectionQualityInputs i)
    {
        // Drops and stalls are always graded, so a zero rate still enters the map as Good.
        var grades = new Dictionary<ConnectionMetric, ConnectionGrade>
        {
            [ConnectionMetric.Drops] = Grade(i.DropsPerMinute, DropsFair, DropsPoor, DropsCritical),
            [ConnectionMetric.Stalls] = Grade(i.StallsPerMinute, StallsFair, StallsPoor, StallsCritical)
        };
        if (RoundTripGrade(i.MedianRoundTrip, i.SlowestRoundTrip, i.LostFloorSeconds) is { } rt) grades[ConnectionMetric.RoundTrip] = rt;
        if (RouterGrade(i.RouterLoss, i.RouterLatency) is { } rr) grades[ConnectionMetric.Router] = rr;
        if (WifiGrade(i.WifiSignal, i.WifiSpeed) is { } wr) grades[ConnectionMetric.Wifi] = wr;
        if (HeartbeatGrade(i.HeartbeatJitter, i.HeartbeatInterval) is { } hr) grades[ConnectionMetric.Heartbeat] = hr;

        // Metrics missing from the map count as Good here and in Suggestions.
        ConnectionGrade G(ConnectionMetric m) => grades.TryGetValue(m, out var g) ? g : ConnectionGrade.Good;

        // The verdict is null only when none of the listed inputs is present and no camera is
        // affected. Here `!(x > 0)` counts zero and negative rates as no data. Otherwise the
        // verdict is the worst grade in the map.
        ConnectionGrade? verdict = i.MedianRoundTrip == null && i.RouterLoss == null && i.RouterLatency == null && i.WifiSignal == null &&
                                   i.HeartbeatJitter == null && i.AffectedCameras.Count == 0 && !(i.DropsPerMinute > 0) && !(i.StallsPerMinute > 0)
                                       ? null
                                       : grades.Values.Max();

        // Only the network metrics feed this. A Poor or worse verdict is blamed on Wi-Fi when they
        // are themselves Poor or worse, and on drops or stalls otherwise.
        var overall = new[] { G(ConnectionMetric.RoundTrip), G(ConnectionMetric.Router), G(ConnectionMetric.Wifi) }.Max();
        var headline = verdict switch
        {
            null => "Nothing has been measured yet. Connect a companion camera to see how it is reaching the Studio.",
            ConnectionGrade.Good => "Cameras are reaching the Studio reliably.",
            ConnectionGrade.Fair => "Cameras are reaching the Studio, with a few hiccups worth watching.",
            ConnectionGrade.Poor =>
                overall >= ConnectionGrade.Poor ? "Wi-Fi is delaying the cameras; pictures may drop." : "Cameras are dropping or stalling; pictures may cut out.",
            _ => overall >= ConnectionGrade.Poor ? "Wi-Fi is failing the cameras; they are dropping off the Studio." : "Cameras keep dropping off the Studio."
        };

        return new ConnectionAssessment(verdict, headline, grades, Suggestions(i, grades));
    }

    public static List<ConnectionSuggestion> Suggestions(ConnectionQualityInputs i, IReadOnlyDictionary<ConnectionMetric, ConnectionGrade> grades)
    {
        ConnectionGrade G(ConnectionMetric m) => grades.TryGetValue(m, out var g) ? g : ConnectionGrade.Good;
        var list = new List<ConnectionSuggestion>();

        // Suggestions are appended in a fixed order, so the list always reads network fixes first
        // and heartbeat last.
        if (G(ConnectionMetric.RoundTrip) >= ConnectionGrade.Poor || G(ConnectionMetric.Router) >= ConnectionGrade.Poor)
        {
            list.Add(new ConnectionSuggestion(
                ConnectionSuggestionKind.WifiCongested, "Wi-Fi is congested or lossy",
                "Move the Mac or the router closer to the cameras. Put the Mac on Ethernet, or use a 5 GHz network for the phones. Change the router's channel if neighbors share it. These changes are made on your router and network, not in PelvaLia.",
                ConnectionFix.None));
        }

        // This reads the raw signal rather than the Wi-Fi grade, so it fires for any reading below
        // -67 dBm, even when speed is good.
        if (i.WifiSignal is { } signal && signal < SignalFair)
        {
            list.Add(new ConnectionSuggestion(
                ConnectionSuggestionKind.WeakSignal, "The Mac's Wi-Fi signal is weak",
                $"The Mac hears the router at {signal} dBm; {SignalFair} dBm or stronger is dependable. Move the Mac closer to the router, or connect it with Ethernet. This is outside PelvaLia.",
                ConnectionFix.None));
        }

        // Needs both frequent drops (at least 0.5 a minute) and a round trip graded Fair or worse;
        // with no round-trip data the grade defaults to Good and this stays off.
        if (i.DropsPerMinute >= FrequentDropsPerMinute && G(ConnectionMetric.RoundTrip) >= ConnectionGrade.Fair)
        {
            list.Add(new ConnectionSuggestion(
                ConnectionSuggestionKind.RaiseLostFloor, "Give slow cameras longer before they are marked lost",
                $"Cameras are being marked lost while their round trips are long. \"Silent before marking lost\" is {i.LostFloorSeconds:0.##} s now; raising it lets a camera ride out a slow patch instead of reconnecting. The cost is a slower reaction to a phone that really is gone.",
                ConnectionFix.LostFloor));
        }

        // Both the return-feed and capture-quality suggestions hinge on this one test, so they
        // either share a trigger or both stay off.
        var capOrPreview = G(ConnectionMetric.Stalls) >= ConnectionGrade.Poor || G(ConnectionMetric.Drops) >= ConnectionGrade.Poor;
        if (capOrPreview && i.ProgramPreviewEnabled)
        {
            list.Add(new ConnectionSuggestion(
                ConnectionSuggestionKind.LowerReturnFeed, "Send the phones a lighter return feed",
                "The program picture sent back to the phones shares the same Wi-Fi as the cameras' pictures. Lowering \"Maximum frame rate\" and \"Maximum resolution\" in Program Preview Streaming frees bandwidth for the cameras.",
                ConnectionFix.ProgramPreview));
        }

        if (capOrPreview && i.AffectedCameras.Count > 0)
        {
            list.Add(new ConnectionSuggestion(
                ConnectionSuggestionKind.LowerCaptureQuality, "Lower the capture quality of the cameras that struggle",
                "Each phone's Quality (Low Latency, Balanced, High Quality, Battery Saver) sets how much video it sends. A lighter setting sends fewer bits over weak Wi-Fi. It is set per camera, in that camera's settings.",
                ConnectionFix.CameraQuality, i.AffectedCameras));
        }

        if (G(ConnectionMetric.Heartbeat) >= ConnectionGrade.Poor)
        {
            list.Add(new ConnectionSuggestion(
                ConnectionSuggestionKind.HeartbeatJitter, "Heartbeats are arriving unevenly",
                "The cameras' \"I'm still here\" messages arrive at uneven spacing, which makes loss detection guess. A longer \"Heartbeat every\" tolerates more wobble; a shorter one notices a lost phone sooner but sends more traffic.",
                ConnectionFix.Heartbeat));
        }

        return list;
    }

    /// <summary>
    /// The divisor never drops below one minute, so short windows do not inflate the rate: 3 drops
    /// in 30 s gives 3, not 6, while 6 drops in 120 s gives 3.
    /// </summary>
    public static double RatePerMinute(int count, double observedSeconds) =>
        count <= 0 ? 0 : count / (Math.Max(observedSeconds, MinimumObservedSeconds) / MinimumObservedSeconds);

    /// <summary>
    /// Returns evenly spaced samples ending at now; each counts timestamps in the 60 seconds up to
    /// that point, which is already a per-minute figure. For example, a window of 300 with 6 points
    /// samples at now-300, now-240 and so on up to now.
    /// </summary>
    public static List<(double at, double perMinute)> RollingRates(IReadOnlyList<double> timestamps, double now, double window, int points)
    {
        var rates = new List<(double, double)>();
        // A single point or an empty window would make the stride undefined or meaningless, so an
        // empty list is returned.
        if (points <= 1 || window <= 0) return rates;
        var stride = window / (points - 1);
        for (var i = 0; i < points; i++)
        {
            var at = now - window + stride * i;
            var from = at - MinimumObservedSeconds;
            rates.Add((at, timestamps.Count(t => t > from && t <= at)));
        }
        return rates;
    }

    /// <summary>
    /// Sorts a copy and takes the middle value, or the mean of the two middle ones: [3,1,2] gives
    /// 2, and [4,1,3,2] gives 2.5. An empty list gives null.
    /// </summary>
    public static double? Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return null;
        var sorted = values.OrderBy(v => v).ToList();
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    /// <summary>
    /// Checks run from worst to mildest, so an offline camera reports Offline even if it is also
    /// stalled.
    /// </summary>
    public static string CameraStatus(bool offline, bool stalled, bool anyDropOrStall, double? roundTrip)
    {
        if (offline) return "Offline";
        if (stalled) return "Stalled";
        // `&&` binds tighter than `||`, so any drop or stall marks the camera Unsteady on its own,
        // and otherwise a round trip of at least 0.250 does.
        if (anyDropOrStall || roundTrip is { } d && d >= RoundTripPoor) return "Unsteady";
        return "Steady";
    }
}
