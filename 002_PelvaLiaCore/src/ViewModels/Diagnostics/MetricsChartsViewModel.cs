using System.Globalization;
using PelvaLia.Core.Diagnostics;
using PelvaLia.Core.Help;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.ViewModels.Diagnostics;

/// <summary>Backs <c>Windows/DiagnosticsWindow.xaml</c>: the launcher's Charts section,
/// which it opens when a stream problem calls for a graph. Mirrors Mac
/// <c>PelvaLiaDiagnostics.MetricsChartsController</c>.</summary>
public sealed class MetricsChartsViewModel
{
    /// <summary>Points actually drawn (Mac <c>drawnPoints</c>).</summary>
    public const int DrawnPoints = 120;

    /// <summary>Mac <c>windowChoices</c> (seconds); the picker offers these three.</summary>
    public static readonly IReadOnlyList<double> WindowChoices = [60, 300, 600];

    private readonly MetricsSampler _sampler;
    private readonly IPreferences _prefs;

    public MetricsChartsViewModel(MetricsSampler sampler, IPreferences prefs)
    {
        _sampler = sampler;
        _prefs = prefs;
    }

    /// <summary>How long ago a picker entry reads — one minute, then whole minutes
    /// (Mac <c>PelvaLiaUI.MetricsCharts.windowLabel</c>). The stored value is
    /// seconds whichever way the user reached it.</summary>
    public static string WindowLabel(double seconds) => seconds switch
    {
        60 => L10n.Get("1 min"),
        600 => L10n.Get("10 min"),
        _ => L10n.Get("5 min"),
    };

    // Preferences-backed, because the sampler runs independently of this view
    // and must keep using the last choice.
    public double WindowSeconds
    {
        // With nothing stored this falls back to 300 seconds, the middle picker choice;
        // WindowLabel also shows "5 min" for any value other than 60 or 600.
        get => _prefs.GetDouble("metricsWindowSeconds", 300);
        set => _prefs.SetDouble("metricsWindowSeconds", value);
    }

    public bool CollectWhileClosed
    {
        // Defaults to true when the preference has never been set.
        get => _prefs.GetBool("metricsCollectWhileClosed", true);
        set => _prefs.SetBool("metricsCollectWhileClosed", value);
    }

    /// <summary>Current pause set (Mac <c>pausedSeries</c>).</summary>
    public IReadOnlySet<MetricsSeries> Paused => MetricsHistory.PausedSeries(_prefs.GetString("metricsPausedSeries"));

    public void TogglePause(MetricsSeries s)
    {
        // Remove returns false when the series was not paused, so it is added instead; each call
        // flips one series and rewrites the whole set as a single string.
        var set = Paused.ToHashSet();
        if (!set.Remove(s)) set.Add(s);
        _prefs.SetString("metricsPausedSeries", MetricsHistory.RawPausedSeries(set));
    }

    /// <summary>The launcher's charts in order (Mac <c>charts</c>). CPU's ceiling is
    /// all cores busy = cores x 100; the rest are fixed-range or self-scaled.</summary>
    public static IReadOnlyList<MetricsChartSpec> Specs()
    {
        // Specs raises this to at least 1 before using it, so the CPU ceiling is never 0; 8 cores
        // gives a range of 0 to 800.
        int cores = MetricsSampler.CoreCount;
        return
        [
            new(MetricsSeries.Bandwidth,   "Bandwidth",         "kbps",    "#40C8E0", MetricsWorst.Low,  "How much video and audio data is leaving this Mac for YouTube or Facebook each second. It reads 0 until you go live. A steady line is healthy; a drop means your internet can't keep up, and viewers may see buffering or blurry video.",                                            true),
            new(MetricsSeries.Frames,      "Frames",            "fps",     "#30D158", MetricsWorst.Low,  "How many pictures per second the app is drawing. Around 30 looks smooth. If this number sinks, the Mac is working too hard and the video will look choppy.",                                                                                                true),
            new(MetricsSeries.ProgramLevel,"Program level",     "LUFS",    "#FF9F0A", MetricsWorst.Low,  "Yes, this is audio. It shows how loud the sound going out to viewers is, averaged over 3 seconds, in LUFS. The numbers are negative, so closer to 0 is louder. For streaming, aim for about −14 to −16 during songs and speaking. Lower than −30 is very quiet, and −60 means silence.", false),
            new(MetricsSeries.Cpu,         "Processor · %lld cores", "%", "#FF375F", MetricsWorst.High,
                "How much of the Mac's processor PelvaLia is using. Each core counts as 100%, so the top of the chart is all %lld cores working flat out (%lld%%). A line that climbs toward the top and stays there is when frames start to drop.", true, (0, Math.Max(1, cores) * 100)),
            new(MetricsSeries.Memory,      "Memory",            "MB",      "#BF5AF2", MetricsWorst.High, "How much memory PelvaLia is using. It rises as cameras and overlays are added, then should level off. A line that keeps climbing for the whole service can slow the Mac down."),
            new(MetricsSeries.DroppedFrames,"Dropped frames",   "frames",  "#FF453A", MetricsWorst.High, "Frames the stream had to throw away since the previous reading, because the internet or the Mac couldn't keep up. It reads 0 when you're not live. 0 is healthy; spikes are moments viewers saw a stutter."),
            new(MetricsSeries.DiskFree,    "Free disk space",   "GB",      "#0A84FF", MetricsWorst.Low,  "Space left on the Mac's disk for recordings. It falls while you record. If it gets close to 0, the recording will stop."),
        ];
    }

    /// <summary>True when every series is paused (Mac shows the "nothing to show"
    /// state then, not a row of empty boxes).</summary>
    public bool AllPaused => Specs().All(s => Paused.Contains(s.Series));

    /// <summary>Points from the controller's rolling buffer within `WindowSeconds`
    /// (Mac <c>window()</c>).</summary>
    public IReadOnlyList<MetricsSample> Window
    {
        get
        {
            // An empty history returns early, because samples[^1] would throw. The window ends at
            // the newest sample's time, not the clock, so stopped readings still show their last
            // window.
            var samples = _sampler.History.Samples;
            return samples.Count == 0 ? [] : _sampler.History.Window(WindowSeconds, samples[^1].At);
        }
    }

    /// <summary>"The charts appear once there are two" (Mac
    /// <c>windowHasEnoughPoints</c> is false then).</summary>
    public bool IsWaiting => Window.Count < 2;

    /// <summary>
    /// Formatted with at most one decimal: 2 reads "2", 1.5 reads "1.5".
    /// </summary>
    public string WaitingText => L10n.Get("Readings are taken every %@ seconds while the app is open. The charts appear once there are two.",
        _sampler.SampleSeconds.ToString("0.#", CultureInfo.CurrentCulture));

    /// <summary>The launcher's charts with their data, in order (Mac
    /// <c>chartDataList</c>).</summary>
    public IReadOnlyList<MetricsChartData> Charts()
    {
        // Window and Paused each re-read the history or preferences, so they are read once here
        // and every chart uses the same snapshot.
        var window = Window;
        var paused = Paused;
        int cores = MetricsSampler.CoreCount;
        return Specs().Select(spec =>
        {
            // NaN and infinite readings are dropped before downsampling, range, extreme and
            // readout.
            var raw = window.Select(w => w.Value(spec.Series)).Where(double.IsFinite).ToList();
            bool isPaused = paused.Contains(spec.Series);
            var points = MetricsHistory.Downsampled(raw, DrawnPoints, spec.Worst);
            // In Specs only CPU has a fixed range; the other charts take their floor and ceiling
            // from their own readings.
            var floorCeil = spec.FixedRange
                ?? MetricsHistory.Range(raw, 0.15, spec.IncludingZero);
            double? extreme = MetricsHistory.Extreme(raw, spec.Worst);
            // Only these units are translated; kbps, fps, LUFS and % are the same in every
            // language.
            string unit = spec.Unit is "MB" or "GB" or "frames" ? L10n.Get(spec.Unit) : spec.Unit;
            string title = spec.Series == MetricsSeries.Cpu ? L10n.Get(spec.TitleKey, cores) : L10n.Get(spec.TitleKey);
            // The CPU text gets the core count twice: first as a count, then times 100. With 8
            // cores it reads "8 cores … (800%)".
            string explanation = HelpText.Windows(spec.Series == MetricsSeries.Cpu
                ? L10n.Get(spec.ExplanationKey, cores, cores * 100)
                : L10n.Get(spec.ExplanationKey));
            // Shows the latest reading rounded to a whole number, so −14.6 LUFS reads "−15 LUFS".
            // It is empty while paused or with no readings.
            string? readout = !isPaused && raw.Count > 0 ? $"{(long)Math.Round(raw[^1])} {unit}" : null;
            // Needs at least two readings, and is labelled low or high to match the chart's worst
            // direction.
            string? extremeText = !isPaused && extreme is { } ex && raw.Count > 1
                ? spec.Worst == MetricsWorst.Low ? L10n.Get("low %lld", (long)Math.Round(ex)) : L10n.Get("high %lld", (long)Math.Round(ex))
                : null;
            // The last argument is true only when two or more readings survived the filter.
            return new MetricsChartData(spec, title, explanation, isPaused, points, floorCeil, readout, extremeText, raw.Count >= 2);
        }).ToList();
    }

    /// <summary>Pause/resume button tooltip (Mac <c>pauseHelp</c>).</summary>
    public static string PauseHelp(bool paused) => paused
        ? L10n.Get("Resume this chart: readings start again from now.")
        : L10n.Get("Pause this chart: it stops taking and drawing readings, so it costs nothing until you resume it.");
}
