namespace PelvaLia.Core.Cameras;

/// <summary>
/// A video source provider that can list its devices again on request, for when the operator
/// asks or the studio has just changed what should run.
/// </summary>
public interface ISourceRefresh
{
    /// <summary>Lists the local cameras again.</summary>
    void RefreshLocalCameras();

    /// <summary>Lists the displays again.</summary>
    void RefreshDisplays();
}
