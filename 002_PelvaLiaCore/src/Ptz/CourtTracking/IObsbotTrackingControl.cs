namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>The camera's own AI tracking on an Obsbot, switched off while court tracking steers
/// the camera and back on when it stops.</summary>
public interface IObsbotTrackingControl
{
    /// <summary>Returns whether the camera took the command.</summary>
    bool SetAiTracking(bool on);
}
