namespace PelvaLia.Core.Sports;

/// <summary>
/// One finished held frame, for the caller to square with its
/// open replay (F7) BEFORE anything reaches the program — the
/// only home for the playhead's time, which the engine's
/// gate-owning shape (CommandBus F7-HOLD) otherwise loses.
/// </summary>
/// <param name="Image">The finished bitmap — the engine never looks
/// inside; typed <c>object</c> so Core needs no UI framework
/// reference.</param>
public sealed record HeldStill(
    object Image,
    double Time,
    string Message = null);
