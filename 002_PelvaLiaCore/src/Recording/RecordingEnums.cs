namespace PelvaLia.Core.Recording;

/// <summary>Where the recording service is in its life.</summary>
public enum RecordingState
{
    Idle,
    Preparing,
    Recording,
    Paused,
    Stopping,
    Uploading,
    Error,
}

/// <summary>One camera's ISO file, as its row shows it.</summary>
public enum IsoFeedState
{
    Idle,
    Waiting,
    Recording,
    Stalled,
    NoFrames,
    Failed,
    /// <summary>The phone records this camera itself; nothing is written here.</summary>
    OnPhone,
}

/// <summary>Why a marker was dropped on the recording timeline; its raw form is MarkerKinds.Raw.</summary>
public enum MarkerKind
{
    Cue,
    Chapter,
    Clip,
    SyncPoint,
    TakeStart,
    TakeEnd,
    TakeCircled,
}

/// <summary>The platforms a social caption is sized for.</summary>
public enum SocialPlatform
{
    X,
    Instagram,
    Facebook,
}

/// <summary>What one file in a sync manifest holds.</summary>
public enum SyncFileKind
{
    Program,
    Vertical,
    Clean,
    Mix,
    Camera,
    Audio,
}
