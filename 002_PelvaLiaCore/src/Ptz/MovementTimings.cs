namespace PelvaLia.Core.Ptz;

/// <summary>
/// Any timing other than Armed or OnCue never fires on going live, whatever the cue.
/// </summary>
public static class MovementTimings
{
    // Whether firing a movement starts it. Armed timings always start,
    // OnCue ones only when the shot counts as a cue.
    public static bool GoingLiveFires(MovementTiming timing, bool countsAsCue) => timing switch
        {
        MovementTiming.Armed => true,
        MovementTiming.OnCue => countsAsCue,
        _ => false
        };
}
