// The outcome of a recording tool: the produced file's path, or an error.

using PelvaLia.Core.Recording;

namespace PelvaLia.Core.ViewModels.Recording
{
    /// <summary>
    /// Either member may be null, and the record does not enforce exactly one.
    /// </summary>
    public sealed record ToolResult(string? Path, string? Error);
}
