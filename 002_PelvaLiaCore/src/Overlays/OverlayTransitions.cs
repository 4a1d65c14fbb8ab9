using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// The entry and exit transitions running on overlay placements, by placement id. A placement
/// with no transition running is fully shown or fully hidden.
/// </summary>
public sealed class OverlayTransitions
{
    private readonly record struct Running(OverlayTransitionKind Kind, double Duration, bool Showing, double Start);

    private readonly Dictionary<Guid, Running> _running = new();
    private readonly object _gate = new();

    /// <summary>Starts a placement's entry (<paramref name="showing"/>) or exit transition at <paramref name="now"/> seconds.</summary>
    public void Begin(Guid placementId, OverlayTransitionKind transition, double duration, bool showing, double now)
    {
        lock (_gate) _running[placementId] = new Running(transition, duration, showing, now);
    }

    /// <summary>The modifiers of a placement at <paramref name="now"/>; a finished transition is dropped.</summary>
    public OverlayModifiers Evaluate(Guid placementId, bool visible, RectD frame, double now)
    {
        lock (_gate)
        {
            if (!_running.TryGetValue(placementId, out var r))
                return OverlayModifiers.Identity with { Opacity = visible ? 1 : 0 };
            var elapsed = now - r.Start;
            if (r.Duration <= 0 || elapsed >= r.Duration) _running.Remove(placementId);
            return OverlayTransitionMath.Compute(r.Kind, r.Showing, elapsed, r.Duration, frame);
        }
    }

    /// <summary>True while a placement's transition has time left to run.</summary>
    public bool IsActive(Guid placementId)
    {
        lock (_gate) return _running.ContainsKey(placementId);
    }
}
