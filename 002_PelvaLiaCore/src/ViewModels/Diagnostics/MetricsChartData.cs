namespace PelvaLia.Core.ViewModels.Diagnostics;

/// <summary>How a chart is drawn (which series, labels, zero baseline, fixed scale) — the data
/// shape, not view chrome.</summary>
public sealed record MetricsChartSpec(
    PelvaLia.Core.Diagnostics.MetricsSeries Series,
    string TitleKey,            // L10n key
    string Unit,                // point-value suffix e.g. " fps"
    string Tint,                // semantic tint name
    PelvaLia.Core.Diagnostics.MetricsWorst Worst,
    string ExplanationKey,      // explanation (L10n key)
    bool IncludingZero = true,  // pin 0 as the lower bound; false = fit the samples
    (double Lo, double Hi)? FixedRange = null);  // fixed y-range

/// <summary>A chart's derived state — what the chart shows, not the raw samples.</summary>
public sealed record MetricsChartData(
    MetricsChartSpec Spec,
    string Title,
    string Explanation,
    bool IsPaused,
    IReadOnlyList<double> Drawn,             // the window actually drawn
    (double Lo, double Hi) Range,
    string NowText,                          // current-value caption, localized
    string WorstText,                        // localized worst line
    bool HasData);
