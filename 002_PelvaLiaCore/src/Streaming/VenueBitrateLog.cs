using System.Text.Json;
using PelvaLia.Core.Settings;
namespace PelvaLia.Core.Streaming;
/// <summary>One reading of the outgoing rate while broadcasting.
/// <c>CeilingKbps</c> is what the profile asked for, so the two together
/// say whether the connection kept up.</summary>
public sealed record BitrateReading(double At, int Kbps, int CeilingKbps);
/// <summary>
/// What one broadcast showed about its connection, kept so the next one can
/// pick a profile the venue can hold.
/// </summary>
public sealed record VenueBitrateSample(StreamSize Chosen, int SustainedKbps, bool Degraded, DateTime EndedAt)
{
    /// <summary>
    /// endedAt is stored as seconds from this UTC reference, and decoding adds them back, so
    /// read-back times are always UTC.
    /// </summary>
    static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public JsonElement ToJson() => JsonSerializer.SerializeToElement(new Dictionary<string, object>
    {
        ["chosen"] = ChosenRaw(Chosen),
        ["sustainedKbps"] = SustainedKbps,
        ["degraded"] = Degraded,
        ["endedAt"] = (EndedAt.ToUniversalTime() - Reference).TotalSeconds,
    });
    public static VenueBitrateSample? FromJson(JsonElement e)
    {
        try
        {
            // A missing, null or unrecognised "chosen" falls back to High instead of rejecting the
            // sample.
            var chosen = e.GetProperty("chosen").GetString() switch
            {
                "Low" => StreamSize.Low,
                "Med" => StreamSize.Medium,
                _ => StreamSize.High,
            };
            return new VenueBitrateSample(
                chosen,
                e.GetProperty("sustainedKbps").GetInt32(),
                e.GetProperty("degraded").GetBoolean(),
                Reference.AddSeconds(e.GetProperty("endedAt").GetDouble()));
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Missing keys or values of the wrong type drop the sample instead of failing the
            // whole history.
            return null;
        }
    }
    /// <summary>
    /// These strings must match the ones FromJson accepts, or stored samples come back as High.
    /// </summary>
    static string ChosenRaw(StreamSize s) => s switch
    {
        StreamSize.Low => "Low",
        StreamSize.Medium => "Med",
        _ => "High",
    };
}
/// <summary>
/// Pure reduction of a broadcast's bitrate readings into the summary that is
/// remembered.
/// </summary>
public static class BroadcastBitrateLog
{
    public const double DefaultSampleInterval = 10;
    public const int MinimumUsefulKbps = 50;
    public const int HistoryLimit = 24;
    public const double DegradedShareThreshold = 0.2;
    public const double CeilingTolerance = 0.85;
    /// A broadcast shorter than two minutes says nothing about what a venue
    /// sustains.
    public const double MinimumBroadcastSeconds = 120;
    /// Median of what actually went out, discarding readings below
    /// MinimumUsefulKbps.
    public static int SustainedKbps(IReadOnlyList<BitrateReading> readings)
    {
        var sorted = readings.Select(r => r.Kbps).Where(k => k >= MinimumUsefulKbps).OrderBy(k => k).ToList();
        // Takes the upper middle for even counts, so [100, 200, 300, 400] gives 300. If every
        // reading is below 50 the result is 0.
        return sorted.Count == 0 ? 0 : sorted[sorted.Count / 2];
    }
    /// True when a meaningful share of the stream ran below the profile's own
    /// ceiling — the ceiling is recorded on each reading, so this needs nothing
    /// from the profile list.
    public static bool WasDegraded(IReadOnlyList<BitrateReading> readings)
    {
        var samples = readings.Where(r => r.Kbps >= MinimumUsefulKbps && r.CeilingKbps > 0).ToList();
        if (samples.Count == 0) return false;
        // With a 2500 ceiling, readings under 2125 count as low. If 2 out of 10 are low (a 0.2
        // share), the stream counts as degraded.
        return (double)samples.Count(r => r.Kbps < r.CeilingKbps * CeilingTolerance) / samples.Count
            >= DegradedShareThreshold;
    }
    /// The value to remember, or null when the broadcast is too short for what
    /// it observed to be trusted.
    public static VenueBitrateSample? Sample(IReadOnlyList<BitrateReading> readings, StreamSize chosen, DateTime endedAt)
    {
        // The span uses the first and last readings, so readings must be in time order.
        if (readings.Count == 0
            || readings[^1].At - readings[0].At < MinimumBroadcastSeconds)
            return null;
        var kbps = SustainedKbps(readings);
        // A zero median means no useful readings, so nothing is remembered.
        return kbps > 0 ? new VenueBitrateSample(chosen, kbps, WasDegraded(readings), endedAt) : null;
    }
    /// <summary>
    /// The oldest entries drop first, so only the 24 newest samples remain.
    /// </summary>
    public static List<VenueBitrateSample> Appending(VenueBitrateSample sample, IEnumerable<VenueBitrateSample> history)
        => history.Append(sample).TakeLast(HistoryLimit).ToList();
}
