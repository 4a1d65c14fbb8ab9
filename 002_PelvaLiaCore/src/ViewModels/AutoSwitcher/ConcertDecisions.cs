namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>
/// Display-only rows; as records they compare by value, field for field.
/// </summary>
public sealed record DecisionRow(string Time, string FromTo, string Reason, bool IsFallback);

public sealed record ThoughtRow(string Icon, string Text);

public sealed record MetricTile(string Title, string Value);

/// <summary>One row of the zone read — what each window was scored at.</summary>
public sealed record ZoneReadRow(string Window, int Face, int Person, int Motion, int Empty);
