namespace PelvaLia.Core.Sports;

/// <summary>
/// The seams between the sports replay director and the rest of the
/// app — everything process-level, clock-driven, or UI-thread.
/// CommandBus implements it: its existing clock, its existing source
/// registry, its existing main-thread dispatch (S2c-7; CommandBus
/// DisplayName idiom).
/// </summary>
public interface IReplayHost
{
    double Now { get; }

    /// <summary>Wait on the REPLAY CLOCK (seconds) without blocking
    /// the UI thread. Cancelled by <paramref name="ct"/>.</summary>
    System.Threading.Tasks.Task DelayAsync(
        double seconds,
        System.Threading.CancellationToken ct = default);

    /// <summary>The backing engine every player decodes from.</summary>
    IReplayBuffer Buffer { get; }

    /// <summary>
    /// The single reusable player (F5 one-player decision): it
    /// shares the CPU with the live program, so there is one per
    /// app, held, never per-replay.
    /// </summary>
    IReplayPlayer Player { get; }

    /// <summary>
    /// Callers that change these settings must then call SettingsChanged, or the snapshot is not
    /// persisted and the toolbar's bindings keep the old values.
    /// </summary>
    SportsReplaySettings ReplaySettings { get; }
    /// <summary>
    /// Changed-callback: the host persists its settings snapshot
    /// (CommandBus S2c-3 migration path), and the toolbar's
    /// button-visibility bindings re-read the settings (S2c-4).
    /// </summary>
    void SettingsChanged();

    SportKind Sport { get; }
    bool ReplayUnlocked { get; }

    /// <summary>False when the host declared no ramp tier — the
    /// director then grid-marks the rate (real rate always,
    /// suppressions still apply; F5 tier decisions).</summary>
    bool SpeedRampWanted { get; }

    /// <summary>The buffered cameras RIGHT NOW, worldwide.md v2 #1
    /// and #3. The visible indicator number is resolved at paint
    /// time, not part of this.</summary>
    IReadOnlyList<ReplayCamera> BufferedCameras();

    /// <summary>How many cameras are currently LINKED IN — the
    /// live count, which may be FEWER than
    /// <see cref="BufferedCameras"/> reports: the buffered list is
    /// what is CAPTURING, which is a different thing from what is
    /// connected right now.</summary>
    int ConnectedCameraCount { get; }

    /// <summary>The display name buffered for <paramref name="id"/>
    /// — for messages only (worldwide.md v2 #5). Blank when
    /// unknown.</summary>
    string CameraName(Guid id);

    /// <summary>The LIVE program camera RIGHT NOW (worldwide.md v2
    /// #7 — the watchers answer to it). Null only before any
    /// program frame has been emitted (or with no composite at
    /// all).</summary>
    Guid? LiveCameraId { get; }

    /// <summary>What the show IS on right now (ii, tier 4) — the
    /// program command override currently owning the source, or
    /// null when there is none.</summary>
    Guid? CommandOverrideSourceId { get; }

    /// <summary>The runtime CAMERA OVERRIDE the switcher's tiles
    /// answer to (<c>CommandBus.ToggleCameraOverride</c>) — the
    /// force item's Take click.</summary>
    void ToggleCameraOverride(Guid id);

    /// <summary>The media root, for the indicator's image file
    /// list (worldwide.md v2 #7's picture mode).</summary>
    string ReplaysFolder();

    /// <summary>Cuts the program to the replay's start shot.
    /// Returns whether the cut took.</summary>
    bool CutToStartShot();

    void NoteMarker(SportsMarker marker);

    /// <summary>
    /// This receives both buffered and watcher clips; SourceId is null for a preview-sourced clip,
    /// so the host cannot use it to find the camera.
    /// </summary>
    void NoteClip(SavedReplay clip);

    /// <summary>Writes <paramref name="span"/> of one buffered
    /// camera to <paramref name="path"/>. Cancelled by
    /// <paramref name="ct"/>.</summary>
    Task<double?> WriteClipAsync(
        Guid cameraId, ReplaySpan span, string path,
        System.Threading.CancellationToken ct);

    /// <summary>Whether a file exists at <paramref name="path"/> —
    /// the host owns the filesystem boundary.</summary>
    bool FileExists(string path);

    /// <summary>
    /// Captures the current wall time with the SAME fractional
    /// second the engine's history lay uses, so rule 4's per-second
    /// mode has a correct seam (<c>CommandBus64.LocalNow</c>).
    /// </summary>
    DateTime LocalNow { get; }

    /// <summary>
    /// Builds a HELD FRAME off the engine's gate-owning still
    /// path and returns the finished bitmap WITH its true source
    /// time — the director needs the time to square the playhead
    /// with the held image (F7-HOLD), and the image only to arm it
    /// for compose. The engine owns the gate dance either side of
    /// the await.
    /// </summary>
    Task<HeldStill> BuildHeldStillAsync(
        HeldFrameKind kind, Guid cameraId, double time);

    /// <summary>
    /// Arms a held frame for ONE source, under a caller-chosen id
    /// (<c>CommandBus64.HoldStillAs</c> shape). A held IMAGE wins
    /// over a source's freeze posture in composition, so any
    /// play setup must finish
    /// arming BEFORE it uncovers the source. No effect until the
    /// source's next frame arrives.
    /// </summary>
    void StartHeldImage(Guid id, object image);

    /// <summary>
    /// Swaps the bitmap behind a held image
    /// (<c>CommandBus64.UpdateHeldImage</c>): membership survives,
    /// so scrubbing swaps its frame in place. No-op unless held
    /// under this id.
    /// </summary>
    void UpdateHeldImage(Guid id, object image);

    /// <summary>
    /// Releases a hold armed with StartHeldImage, under the same caller-chosen id; UpdateHeldImage
    /// has no effect on that id afterwards.
    /// </summary>
    void ClearHeld(Guid id);

    /// <summary>
    /// An OPERATOR-facing note — CommandBus publishes a status
    /// message on its bus.
    /// </summary>
    void ShowMessage(string text);

    /// <summary>Removes a file from disk — the rule-4 storage
    /// sweep's prune rule. Returns null on success or the failure
    /// message. Files only; directories are refused.</summary>
    public string RemoveFile(string path)
    {
        // File.Delete returns without error when the file is already gone, so a missing file
        // counts as success here. Only IO and access failures are turned into a message; any other
        // exception, such as one for a blank path, reaches the caller. A directory path fails with
        // UnauthorizedAccessException, which is how directories are refused. Implementers may
        // override this default body.
        try { System.IO.File.Delete(path); return null; }
        catch (System.Exception e) when (e is System.IO.IOException
            or System.UnauthorizedAccessException)
        {
            // The failure text goes back to the sweep unchanged, and null always means success, so
            // callers test for null rather than for an empty string.
            return e.Message;
        }
    }
}
