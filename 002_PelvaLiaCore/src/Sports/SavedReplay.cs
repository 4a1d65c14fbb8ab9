namespace PelvaLia.Core.Sports;

/// <summary>
/// One replay the engine wrote — the camera it came from (the
/// indicator's source of truth), the file, and the span it covers.
/// The clips panel and the v2.1 editor both read these.
/// </summary>
/// <param name="Path">Absolute path to the written clip.</param>
/// <param name="CameraName">The camera's NAME — the indicator and
/// clips list read it, for watchers too.</param>
/// <param name="DurationSeconds">The requested span's seconds — the
/// duration of the clip AS REQUESTED.</param>
/// <param name="SourceId">The BUFFERED camera this came from, null
/// for a PREVIEW-sourced (watcher) clip.</param>
public sealed record SavedReplay(
    Guid Id,
    string Path,
    string CameraName,
    DateTime CreatedAt,
    double DurationSeconds,
    Guid? SourceId = null);
