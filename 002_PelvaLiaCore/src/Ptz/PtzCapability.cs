/*
 * Holds per-camera PTZ capability profiles measured by a calibration probe and turns them into
 * movement decisions and user-facing text. A profile is serialized to JSON under the attribute
 * names. Availability checks a profile against a movement's requirements and returns the first
 * blocking or degrading condition, with a reason. PtzCapability derives a lookup key from a source
 * name, rebuilds a nine-step calibration report when a profile stores none, folds the steps into a
 * verdict, and reads or writes a whole dictionary of profiles at once.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelvaLia.Core.Ptz;

// The pure, testable heart of PTZ capability probing: no SDK, no I/O.

public sealed record PtzCapabilityProfile
{
    public const int CurrentProbeVersion = 1;

    /// <summary>
    /// Each JsonRequired property makes deserialization throw JsonException when its key is absent,
    /// and DecodeAll turns that into an empty result for the whole set.
    /// </summary>
    [JsonPropertyName("sourceKey")]
    [JsonRequired]
    public string SourceKey { get; init; } = "";

    [JsonPropertyName("probedAt")]
    [JsonRequired]
    [JsonConverter(typeof(SwiftReferenceDateConverter))]
    public DateTimeOffset ProbedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("probeVersion")]
    [JsonRequired]
    public int ProbeVersion { get; init; } = CurrentProbeVersion;

    [JsonPropertyName("transport")]
    [JsonRequired]
    [JsonConverter(typeof(PtzProtocolConverter))]
    public PtzProtocol Transport { get; init; } = PtzProtocol.ViscaTcp;

    [JsonPropertyName("commandLatencyMs")]
    [JsonRequired]
    public double CommandLatencyMs { get; init; }

    [JsonPropertyName("safeCommandHz")]
    [JsonRequired]
    public double SafeCommandHz { get; init; } = 10;

    [JsonPropertyName("minMovePanSpeed")]
    [JsonRequired]
    public double MinMovePanSpeed { get; init; } = 0.05;

    [JsonPropertyName("minMoveTiltSpeed")]
    [JsonRequired]
    public double MinMoveTiltSpeed { get; init; } = 0.05;

    [JsonPropertyName("minMoveZoomSpeed")]
    [JsonRequired]
    public double MinMoveZoomSpeed { get; init; } = 0.05;

    [JsonPropertyName("distinctPanSteps")]
    [JsonRequired]
    public int DistinctPanSteps { get; init; }

    [JsonPropertyName("distinctZoomSteps")]
    [JsonRequired]
    public int DistinctZoomSteps { get; init; }

    [JsonPropertyName("rampsInternally")]
    [JsonRequired]
    public bool RampsInternally { get; init; }

    [JsonPropertyName("supportsSimultaneousPanTilt")]
    [JsonRequired]
    public bool SupportsSimultaneousPanTilt { get; init; } = true;

    [JsonPropertyName("supportsSimultaneousZoomWithPanTilt")]
    [JsonRequired]
    public bool SupportsSimultaneousZoomWithPanTilt { get; init; }

    /// <summary>
    /// Optional measurements are not required and are left out of the JSON when null, so records
    /// that never measured them still round-trip.
    /// </summary>
    [JsonPropertyName("zoomTraverseSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ZoomTraverseSeconds { get; init; }

    [JsonPropertyName("presetRecallSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PresetRecallSeconds { get; init; }

    [JsonPropertyName("presetRecallAccurate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PresetRecallAccurate { get; init; }

    [JsonPropertyName("motorNoiseDb")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MotorNoiseDb { get; init; }

    [JsonPropertyName("quietSafeMaxSpeed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? QuietSafeMaxSpeed { get; init; }

    [JsonPropertyName("skipped")]
    [JsonRequired]
    public List<string> Skipped { get; init; } = new();

    [JsonPropertyName("completeness")]
    [JsonRequired]
    public double Completeness { get; init; }

    [JsonPropertyName("report")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CalibrationStep>? Report { get; init; }

    /// <summary>
    /// A profile from a different probe version, or with under half its tests completed, is
    /// unusable: Completeness 0.45 fails and 0.5 passes.
    /// </summary>
    public bool IsUsable => ProbeVersion == CurrentProbeVersion && Completeness >= 0.5;

    /// <summary>
    /// Rounds half away from zero, so 0.125 shows as 13%.
    /// </summary>
    private static string Pct(double v) => $"{(int)Math.Round(v * 100, MidpointRounding.AwayFromZero)}%";

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so the Unavailable cases outrank every
    /// Degraded one. Full with an empty reason comes back only when nothing matches.
    /// </summary>
    public (MovementAvailability Availability, string Reason) Availability(MovementRequirements req)
    {
        if (req.NeedsSimultaneousPanTilt && !SupportsSimultaneousPanTilt)
            return (MovementAvailability.Unavailable, "This camera cannot pan and tilt at the same time.");
        if (req.NeedsSimultaneousZoomWithPanTilt && !SupportsSimultaneousZoomWithPanTilt)
            return (MovementAvailability.Unavailable, "This camera cannot zoom while it pans or tilts.");
        // Any axis value other than the three listed uses the largest of the three minimum speeds,
        // the most restrictive stall.
        var stall = req.Axis switch
        {
            Ptz.PtzAxis.Pan => MinMovePanSpeed,
            Ptz.PtzAxis.Tilt => MinMoveTiltSpeed,
            Ptz.PtzAxis.Zoom => MinMoveZoomSpeed,
            _ => Math.Max(Math.Max(MinMovePanSpeed, MinMoveTiltSpeed), MinMoveZoomSpeed),
        };
        // For example, MaxSpeed 0.03 against a pan stall of 0.05 gives "runs at 3% … below 5%".
        if (req.MaxSpeed < stall)
            return (MovementAvailability.Unavailable,
                    $"This movement runs at {Pct(req.MaxSpeed)} and this camera does not move below {Pct(stall)}.");
        // A MinSpeed of zero is not checked, so a leg that starts or ends at rest is not flagged
        // as below stall.
        if (req.MinSpeed > 0 && req.MinSpeed < stall)
            return (MovementAvailability.Degraded,
                    "Its slowest leg is below this camera's stall speed (" + Pct(stall) +
                    "), so it will run faster than intended.");
        // The casts truncate, so a required 12.9 Hz is shown as 12.
        if (req.CommandHz > SafeCommandHz)
            return (MovementAvailability.Degraded,
                    $"Needs {(int)req.CommandHz} commands a second; this link sustains about {(int)SafeCommandHz}.");
        if (req.NeedsRamp)
        {
            // Tilt and every axis other than zoom are judged by the pan step count.
            var steps = req.Axis == Ptz.PtzAxis.Zoom ? DistinctZoomSteps : DistinctPanSteps;
            // An internal ramp is reported before the step count is looked at.
            if (RampsInternally)
                return (MovementAvailability.Degraded,
                        "This camera ramps on its own, so a software ease will double up and feel soft. Set " +
                        "Soft Ramp to Auto.");
            if (steps < 8)
                return (MovementAvailability.Degraded,
                        $"Only {steps} usable speed steps — the ease will read as a staircase.");
        }
        // Only applies when a quiet limit was actually measured.
        if (req.MustBeQuiet && QuietSafeMaxSpeed is double quiet && req.MaxSpeed > quiet)
            return (MovementAvailability.Degraded,
                    $"Audible above {Pct(quiet)}; this movement reaches {Pct(req.MaxSpeed)}.");
        return (MovementAvailability.Full, "");
    }

    /// <summary>
    /// Latency caps the rate at 1000/latency, with latency floored at 20 ms and the rate capped at
    /// 20 Hz. For example, 80 ms gives 12.5 Hz and 10 ms gives 20. Latency of zero or less yields
    /// 10. On RS-232 the baud also caps it at baud/600, so 9600 gives 16. The lower of the two is
    /// used, floored at 1 Hz.
    /// </summary>
    public static double SafeHz(double latencyMs, PtzProtocol transport, int baud)
    {
        var fromLatency = latencyMs > 0 ? Math.Min(20, 1000 / Math.Max(latencyMs, 20)) : 10;
        if (transport != Ptz.PtzProtocol.Rs232) return fromLatency;
        var fromLine = Math.Min(20, baud / 600.0);
        return Math.Max(1, Math.Min(fromLatency, fromLine));
    }
}

public static class PtzCapability
{
    /// <summary>
    /// Matches four or more digits at the end of the string, together with any underscores, spaces
    /// or hyphens before them.
    /// </summary>
    private static readonly Regex TrailingSerial = new(@"[_\s-]*\d{4,}$", RegexOptions.Compiled);

    /// <summary>
    /// A step's Id indexes this array, so the order must match the Ids that CalibrationReport
    /// assigns.
    /// </summary>
    public static readonly string[] StepNames =
    {
        "Response time", "Slowest pan", "Slowest tilt", "Slowest zoom", "Speed steps",
        "Built-in easing", "Axes together", "Preset return", "Motor noise",
    };

    /// <summary>
    /// Example: "PTZ Cam 20481 (NDI)" is cut at the parenthesis and trimmed to "ptz cam 20481",
    /// then the suffix is stripped to "ptz cam". Three-digit suffixes are kept.
    /// </summary>
    public static string Key(string sourceName)
    {
        var key = sourceName.ToLowerInvariant();
        var paren = key.IndexOf('(');
        if (paren >= 0) key = key[..paren];
        key = key.Trim();
        return TrailingSerial.Replace(key, "");
    }

    private static string Percent(double speed) => $"{(int)Math.Round(speed * 100, MidpointRounding.AwayFromZero)}%";

    public static List<CalibrationStep> CalibrationReport(PtzCapabilityProfile p)
    {
        // Matches skipped entries by ordinal, case-sensitive prefix.
        bool Skipped(string prefix) => p.Skipped.Any(s => s.StartsWith(prefix, StringComparison.Ordinal));
        CalibrationStep Step(int id, CalibrationOutcome outcome, string detail)
            => new() { Id = id, Name = StepNames[id], Outcome = outcome, Detail = detail };
        // A speed within 0.0001 of the fallback is reported as Limited, because it cannot be told
        // apart from an assumed value.
        CalibrationStep Slowest(int id, double speed, double fallback) =>
            Math.Abs(speed - fallback) < 0.0001
                ? Step(id, CalibrationOutcome.Limited, Percent(speed) + ", possibly assumed")
                : Step(id, CalibrationOutcome.Passed, "Moves from " + Percent(speed));
        // A stored, non-empty report is returned as is; the report is rebuilt from fields only
        // otherwise.
        if (p.Report is { Count: > 0 } report) return report;
        // Steps are built in Id order 0 to 8. The speed-steps check passes only when both pan and
        // zoom have at least 3 steps.
        var built = new List<CalibrationStep>
        {
            Skipped("Command latency")
                ? Step(0, CalibrationOutcome.Skipped, "No measurable answer")
                : Step(0, CalibrationOutcome.Passed, $"{(int)Math.Round(p.CommandLatencyMs, MidpointRounding.AwayFromZero)} ms"),
            Slowest(1, p.MinMovePanSpeed, 0.10),
            Slowest(2, p.MinMoveTiltSpeed, 0.10),
            Slowest(3, p.MinMoveZoomSpeed, 0.12),
            Step(4, Math.Min(p.DistinctPanSteps, p.DistinctZoomSteps) >= 3
                    ? CalibrationOutcome.Passed
                    : CalibrationOutcome.Limited,
                 $"{p.DistinctPanSteps} pan, {p.DistinctZoomSteps} zoom"),
        };
        built.Add(Skipped("Internal ramp")
            ? Step(5, CalibrationOutcome.Skipped, "Movement too small to time")
            : Step(5, CalibrationOutcome.Passed, p.RampsInternally ? "Eases on its own" : "No easing — PelvaLia eases it"));
        // Step 6 passes only when both combinations are supported.
        var simultaneous = p.SupportsSimultaneousPanTilt && p.SupportsSimultaneousZoomWithPanTilt;
        built.Add(Step(6, simultaneous ? CalibrationOutcome.Passed : CalibrationOutcome.Limited,
                       "Pan+tilt " + (p.SupportsSimultaneousPanTilt ? "yes" : "no") +
                       ", zoom+pan " + (p.SupportsSimultaneousZoomWithPanTilt ? "yes" : "no")));
        // A null value means the recall was never confirmed, which is reported as Skipped rather
        // than Failed.
        built.Add(p.PresetRecallAccurate is bool ok
            ? Step(7, ok ? CalibrationOutcome.Passed : CalibrationOutcome.Failed,
                   ok ? "Same framing" : "Comes back off its framing")
            : Step(7, CalibrationOutcome.Skipped, "Could not confirm the return framing"));
        built.Add(p.MotorNoiseDb is double noise
            ? Step(8, CalibrationOutcome.Passed, $"{(int)Math.Round(noise, MidpointRounding.AwayFromZero)} dB")
            : Step(8, CalibrationOutcome.Skipped, "No microphone to listen with"));
        return built;
    }

    /// <summary>
    /// Failures outrank limits, and Skipped steps do not count. An empty collection yields "Passed
    /// every test".
    /// </summary>
    public static string CalibrationVerdict(IReadOnlyCollection<CalibrationStep> steps)
    {
        var failed = steps.Count(s => s.Outcome == CalibrationOutcome.Failed);
        var limited = steps.Count(s => s.Outcome == CalibrationOutcome.Limited);
        if (failed > 0) return failed == 1 ? "1 test failed" : $"{failed} tests failed";
        if (limited > 0) return limited == 1 ? "Passed, with 1 limit" : $"Passed, with {limited} limits";
        return "Passed every test";
    }

    /// <summary>
    /// Example: 2 s slow test and 3 s recall give 9×5 + 16×4.35 = 45 + 69.6 = 114.6 seconds.
    /// </summary>
    public static double EstimatedSeconds(double slowTestSeconds, double recallSeconds)
        => 9 * (slowTestSeconds + recallSeconds) + 16 * (1.35 + recallSeconds);

    public static string Summary(PtzCapabilityProfile p)
    {
        // The pan step count always appears first. The quiet percentage truncates rather than
        // rounds, so 0.678 shows as 67%.
        var parts = new List<string> { $"{p.DistinctPanSteps} pan steps" };
        if (p.RampsInternally) parts.Add("ramps on its own");
        if (p.QuietSafeMaxSpeed is double quiet && quiet > 0) parts.Add($"quiet below {(int)(quiet * 100)}%");
        if (p.Skipped.Count > 0) parts.Add($"{p.Skipped.Count} test(s) skipped");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Only JsonException is caught. Malformed JSON, or any profile missing a required key, yields
    /// an empty dictionary, and so does a JSON null literal.
    /// </summary>
    public static Dictionary<string, PtzCapabilityProfile> DecodeAll(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, PtzCapabilityProfile>>(json)
                   ?? new Dictionary<string, PtzCapabilityProfile>();
        }
        catch (JsonException) { return new Dictionary<string, PtzCapabilityProfile>(); }
    }

    /// <summary>
    /// Uses default serializer options. The property names come from the JsonPropertyName
    /// attributes, and the dictionary keys are written as given.
    /// </summary>
    public static string EncodeAll(IReadOnlyDictionary<string, PtzCapabilityProfile> profiles) =>
        JsonSerializer.Serialize(profiles);
}
