using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Scripture;

namespace PelvaLia.Core.State;

public sealed partial class StudioCommands
{
    /// <summary>A scripture metrics report for a reply: its JSON form, or its text report.</summary>
    private static JsonNode? RenderMetricsReport(ScriptureMetricsReport report, bool asJson) =>
        asJson
            ? JsonSerializer.SerializeToNode(report)
            : JsonValue.Create(ScriptureMetricsAnalysis.TextReport(report));
}
