using PelvaLia.Core.Cameras.Network;

namespace PelvaLia.Core.State;

/// <summary>A video source provider that can light the tally of the NDI sources it receives.</summary>
public interface INdiTallySink
{
    /// <summary>Names on program and on preview; a name in both is on program.</summary>
    void SetTally(IReadOnlySet<string> program, IReadOnlySet<string> preview);
}

/// <summary>A video source provider that runs the saved network (RTSP) cameras.</summary>
public interface INetworkCameraHost
{
    /// <summary>A camera's connection state changed (source id, status); raised on feed threads.</summary>
    event Action<Guid, NetworkCameraStatus>? NetworkCameraStatusChanged;

    /// <summary>Reconciles the running cameras with the configured ones; the timings are read on
    /// each use.</summary>
    void SetNetworkCameras(IReadOnlyList<NetworkCameraEntry> cameras, Func<double> reconnectSeconds,
        Func<double> timeoutSeconds);
}
