using System.Globalization;

namespace PelvaLia.Core.Companion.Sync;

/// <summary>
/// The use case behind the phone file-sync button: extract the audio of
/// the finished program recording and of a companion device's off-board file,
/// correlate the two waves, and record the answer as project sync data so a
/// later Apply Sync Data repositions the file's wrapper track as an ordinary
/// manual import — same place in time, but still linked to its source file.
///
/// All decoding and correlation run outside the main actor; this type never
/// touches UI state. The host ViewModel only forwards the project mutation.
/// </summary>
public sealed class CompanionFileSync
{
    private readonly IAudioEnvelopeExtractor _extractor;
    private readonly ISyncPointRecorder _recorder;

    /// <summary>
    /// How many seconds from the head of each take to use for matching. Long
    /// enough that a weak room can still be disambiguated and generational
    /// loss does not swamp the features; short enough that decoding both
    /// takes fully is not required.
    /// </summary>
    public const double DefaultAnalysisSeconds = 600.0;

    /// <summary>
    /// Largest offset the correlator will consider, either direction. Bounds
    /// the search so a stray high correlation on unrelated content cannot
    /// select an absurd offset.
    /// </summary>
    public const double DefaultMaxLagSeconds = 60.0;

    public CompanionFileSync(IAudioEnvelopeExtractor extractor, ISyncPointRecorder recorder)
    {
        _extractor = extractor;
        _recorder = recorder;
    }

    /// <summary>
    /// Detail keys for the gui.syncData marker. Stable wire names; the offset
    /// is what Apply Sync Data reads back, the rest document the match.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> MarkerDetail(
        string sourceId, AudioSyncResult r)
        => new System.Collections.Generic.Dictionary<string, string>
        {
            ["sourceID"] = sourceId,
            ["method"] = "audioCorrelation",
            ["offsetSeconds"] = r.LagSeconds.ToString("F4", CultureInfo.InvariantCulture),
            ["confidence"] = r.Confidence.ToString("F3", CultureInfo.InvariantCulture),
            ["peakCorrelation"] = r.PeakCorrelation.ToString("F3", CultureInfo.InvariantCulture),
            ["overlapSeconds"] = r.OverlapSeconds.ToString("F1", CultureInfo.InvariantCulture),
            ["trustworthy"] = r.IsTrustworthy ? "true" : "false",
        };

    /// <summary>
    /// Aligns one companion file against the program recording.
    /// </summary>
    /// <param name="companionFile">The downloaded wrapper file (or any audio-bearing file).</param>
    /// <param name="programRecording">The finished take on the Mac.</param>
    /// <param name="sourceId">Project source ID to record the marker against.</param>
    public async System.Threading.Tasks.Task<Outcome> AlignAsync(
        string companionFile, string programRecording, string sourceId,
        double maxLagSeconds = DefaultMaxLagSeconds,
        System.Threading.CancellationToken ct = default)
    {
        // Every failure except cancellation becomes an Outcome carrying the message. Cancellation
        // propagates, so a cancelled batch stops instead of listing each file as failed.
        try
        {
            // Both extractions start before either is awaited, so the two decodes overlap. Each
            // reads only the first DefaultAnalysisSeconds from offset zero.
            var macTask = _extractor.ExtractAsync(programRecording, 0, DefaultAnalysisSeconds, ct);
            var deviceTask = _extractor.ExtractAsync(companionFile, 0, DefaultAnalysisSeconds, ct);
            var mac = await macTask.ConfigureAwait(false);
            var device = await deviceTask.ConfigureAwait(false);

            // The Mac is the reference: it is the program audio, so its
            // envelope is the ground truth the device is measured against.
            var result = AudioSyncCorrelator.Correlate(mac, device, maxLagSeconds);

            // A null correlation means there was no usable overlap. No marker is recorded, and the
            // report line says so.
            if (result is null)
                return new Outcome(sourceId, null, null);

            // The marker is recorded even for a weak match. Its "trustworthy" detail carries that
            // flag so readers of the sync data can tell.
            _recorder.Record(
                sourceId + " aligned by audio",
                MarkerDetail(sourceId, result),
                programRecording);

            return new Outcome(sourceId, result, null);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            return new Outcome(sourceId, null, ex.Message);
        }
    }

    /// <summary>
    /// Result of aligning one file. Failures carry a reason rather than
    /// throwing, because a whole-project sync should report every file's
    /// outcome in one pass instead of stopping at the first bad one.
    /// </summary>
    public sealed record Outcome(string SourceId, AudioSyncResult? Result, string? Failure)
    {
        /// <summary>One-line description for the sync report.</summary>
        public string ReportLine
        {
            get
            {
                // Order matters: an error is reported first, then a missing result, then a weak
                // match. A weak match is listed but labelled as not applied.
                if (Failure is not null)
                    return $"{SourceId}: not aligned — {Failure}";
                if (Result is null)
                    return $"{SourceId}: not aligned — no usable audio overlap";
                if (!Result.IsTrustworthy)
                    return $"{SourceId}: audio match too weak to apply · {Result.Summary}";
                return $"{SourceId}: aligned by audio · {Result.Summary}";
            }
        }
    }
}
