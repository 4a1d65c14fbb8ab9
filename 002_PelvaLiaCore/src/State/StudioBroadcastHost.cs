using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.State;

/// <summary>
/// The app's implementation of <see cref="IBroadcastHost"/>: everything
/// <see cref="BroadcastFlow"/> needs from the studio, routed to the live engines.
/// </summary>
public sealed class StudioBroadcastHost : IBroadcastHost
{
    private readonly Studio _s;
    public StudioBroadcastHost(Studio studio) => _s = studio;

    /// <summary>A paired vertical scene is loaded too (spec 6.2).</summary>
    public bool VerticalSceneLive => _s.ActiveScene?.PairedSceneId is not null;

    /// <summary>The camera on program's bus.</summary>
    public Guid? CurrentProgramCamera => _s.ProgramSourceId;

    /// <summary>Every camera in the pool, with its live frame rate.</summary>
    public IReadOnlyList<BroadcastFlow.CameraHealth> Cameras =>
        _s.CameraPool().Select(id => new BroadcastFlow.CameraHealth(id, _s.SourceFps(id), _s.MinimumFpsFor(id))).ToList();

    /// <inheritdoc />
    public void SetBroadcastMuted(bool muted) => _s.SetBroadcastMuted(muted);

    /// <inheritdoc />
    public void ShowFallbackScreen(bool immediate) =>
        _s.Fallback.ShowFallbackScreen(_s.HasProducedFrame, _s.Clock.Monotonic.TotalSeconds, immediate);

    /// <inheritdoc />
    public void CutToCamera(Guid id) => _s.ProgramAutoSwitcher?.CutTo(id);

    /// <inheritdoc />
    public void StartFadeToBlack(double seconds) =>
        _s.OverlayEngine.Fade.Begin(_s.Clock.Monotonic.TotalSeconds, seconds);

    /// <inheritdoc />
    public void ResetFade() => _s.OverlayEngine.Fade.Clear();

    /// <inheritdoc />
    public Task Wait(TimeSpan span) => Task.Delay(span);
}
