namespace PelvaLia.Core.Compositing.Effects;

using System.Collections.Concurrent;

/// <summary>
/// The compositor's window onto everything the effects subsystem holds. It is an
/// interface rather than a reference to the engine, so the compositor can be
/// driven from a test without a switcher behind it.
/// </summary>
public interface ISourceEffectsHost
{
    /// <summary>
    /// Called with the frame size and sequence, so a plan is made per source per frame.
    /// </summary>
    SourceEffectPlan PlanFor(Guid sourceId, int width, int height, double now,
        long frameSequence);

    double MatteSampleSeconds { get; }

    /// <summary>
    /// Takes no source id, so every source sees the same impact frame at one instant.
    /// </summary>
    ImpactFrame ImpactFor(double now);

    /// <summary>
    /// The shake offset for one source this frame, or null if none has been
    /// triggered or the last one is still ringing down. Quantised to whole pixels
    /// by CameraShakeMath.
    /// </summary>
    CameraShakeMath.Frame? ShakeFor(Guid sourceId, double now);
}
