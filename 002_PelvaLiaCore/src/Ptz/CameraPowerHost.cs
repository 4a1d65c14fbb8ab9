using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.Ptz;

/// <summary>The camera-power service's view of the studio that runs it.</summary>
public interface ICameraPowerHost
{
    /// <summary>A mirror studio neither wakes nor sleeps cameras.</summary>
    bool IsMirror { get; }
    bool IsBroadcasting { get; }
    bool IsRecording { get; }
    /// <summary>When the scheduled broadcast goes live, if one is set.</summary>
    DateTimeOffset? ScheduledStart { get; }
    /// <summary>The OBSBOTs the studio can see now, with an address to reach them by.</summary>
    IEnumerable<RememberedObsbot> VisibleObsbots();
    /// <summary>The PTZ engine's live OSC client for a camera, if it has one.</summary>
    ObsbotOscClient? LiveClient(Guid id);
}
