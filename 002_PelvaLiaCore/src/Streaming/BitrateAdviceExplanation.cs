namespace PelvaLia.Core.Streaming;

using System.Globalization;
using PelvaLia.Core.Settings;

/// <summary>How careful the wizard's advice is being.</summary>
public enum AdviceSeverity
{
    Informational,
    Warning,
    /// <summary>
    /// Not even Low fits the measured upload, so no size is suggested.
    /// </summary>
    Blocking,
}

/// <summary>
/// What the wizard's card says once a size has been chosen, so a volunteer who
/// doubts the number has something between trusting it and ignoring it.
///
/// The only rule: measured upload against the bitrate of the size chosen
/// (video plus audio, per stream), plus a 20% safety margin.
/// </summary>
public static class BitrateAdviceExplanation
{
    /// <summary>The margin added on top of what the chosen size needs.</summary>
    public const double SafetyMargin = 1.2;

    /// <summary>kbps the way the rest of the app writes it: "1.2 Mbps", not "1200 kbps".</summary>
    public static string FormatKbps(int kbps) => kbps < 1000 ? $"{kbps} kbps" : string.Create(CultureInfo.InvariantCulture, $"{kbps / 1000.0:0.0} Mbps");

    /// <summary>The number a volunteer should compare their connection against for <paramref name="size"/>.</summary>
    public static int RequiredKbpsWithMargin(StreamSize size, StreamAudioQuality audio, int streams) =>
        (int)((size.VideoBitrateKbps() + audio.BitrateKbps()) * Math.Max(1, streams) * SafetyMargin);

    /// <summary>
    /// A whole sentence on whether the upload can carry the chosen size, and if
    /// not which size would fit.
    /// </summary>
    public static BitrateRecommendation Recommend(int measuredUploadKbps, StreamSize current, StreamAudioQuality audio, int streams)
    {
        // Zero or negative means the test gave nothing, not that the line is slow. That is why
        // this is a Warning with no size, rather than Blocking.
        if (measuredUploadKbps <= 0)
            return new BitrateRecommendation(AdviceSeverity.Warning, "The upload speed test did not return a result.", null);

        // Streams below 1 count as one, and the result is truncated. For example, a size needing
        // 2500 kbps video with 128 kbps audio on two streams needs (2500 + 128) × 2 × 1.2 =
        // 6307.2, so 6307.
        int NeededBy(StreamSize s) => RequiredKbpsWithMargin(s, audio, streams);

        string measured = FormatKbps(measuredUploadKbps);

        if (measuredUploadKbps >= NeededBy(current))
            return new BitrateRecommendation(
                AdviceSeverity.Informational,
                $"{measured} upload covers {current.DisplayName()} with margin to spare.",
                current);

        // The largest size that fits, so the card can name one instead of
        // only refusing. Largest first.
        var fits = new[] { StreamSize.High, StreamSize.Medium, StreamSize.Low }
            .Cast<StreamSize?>()
            .FirstOrDefault(s => measuredUploadKbps >= NeededBy(s!.Value));

        // Null only when even Low misses. The nullable cast keeps "no size" apart from the enum's
        // default member.
        if (fits is not null)
            return new BitrateRecommendation(
                AdviceSeverity.Warning,
                $"{measured} upload is short for {current.DisplayName()} ({FormatKbps(NeededBy(current))} needed) — {fits.Value.DisplayName()} will hold.",
                fits);

        return new BitrateRecommendation(
            AdviceSeverity.Blocking,
            $"{measured} upload is not enough to stream at all — even {StreamSize.Low.DisplayName()} needs {FormatKbps(NeededBy(StreamSize.Low))}.",
            null);
    }
}

/// <summary>
/// One sentence, plus which size it recommends using if the volunteer wants it.
/// SuggestedSize is null when the speed test gave no result or when not even
/// the smallest size fits.
/// </summary>
public sealed record BitrateRecommendation(AdviceSeverity Severity, string Text, StreamSize? SuggestedSize);
