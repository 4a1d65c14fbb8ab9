namespace PelvaLia.Core.ViewModels.Captions;

/// <summary>Where the live captions engine stands. Stopped is the zero value.</summary>
public enum CaptionsRunState
{
    Stopped,
    Starting,
    Running,
    Error,
    PermissionDenied,
}
