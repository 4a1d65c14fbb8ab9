/*
 * Declares the asynchronous after-recording operations. Each takes the recording's folder and name
 * plus a cancellation token, and returns a ToolResult, a thumbnail shortlist or a SilenceReport.
 */
namespace PelvaLia.Core.ViewModels.Recording;

/// <summary>The after-the-show tools on a finished recording; the media part supplies them.</summary>
public interface IRecordingTools
{
    Task<ToolResult> BuildRecapAsync(string folder, string name, double targetSeconds, CancellationToken ct);
    Task<ToolResult> BuildVerticalCutAsync(string folder, string name, CancellationToken ct);
    Task<IReadOnlyList<ThumbnailChoice>> ThumbnailShortlistAsync(string folder, string name, CancellationToken ct);
    Task<ToolResult> SaveThumbnailAsync(string folder, string name, ThumbnailChoice choice, CancellationToken ct);
    Task<SilenceReport> SilenceReviewAsync(string folder, string name, CancellationToken ct);
}
