namespace PelvaLia.Core.Sports;

using PelvaLia.Core.Localization;

/// <summary>
/// The one thing to do about a <see cref="ReplayProblem"/>. The verb on its
/// button comes from <see cref="ReplayFix.Title"/>.
/// </summary>
public enum ReplayFixKind
{
    /// <summary>Replay off: turn it on.</summary>
    TurnReplayOn,

    /// <summary>A held frame is on program: release it.</summary>
    ReleaseHeldFrame,

    /// <summary>The replays folder is missing, read-only or full: point at another.</summary>
    ChooseReplayFolder,

    /// <summary>Open Settings › Sports.</summary>
    OpenReplaySettings,

    /// <summary>Reveal a folder in Finder.</summary>
    ShowInFinder,

    /// <summary>Another camera has the video the chosen one does not.</summary>
    UseCamera,

    /// <summary>Use Replay End instead.</summary>
    ReplayEndInstead
}

/// <summary>
/// One way to fix a <see cref="ReplayProblem"/>, phrasable.
///
/// <see cref="Title"/> is the button's text. A problem's own fix is
/// <see cref="ReplayProblem.Fix"/>.
/// </summary>
public sealed record ReplayFix(
    ReplayFixKind Kind,
    string? Path     = null,
    ReplayCameraChoice? Camera = null)
{
    /// <summary>
    /// The UseCamera arm dereferences Camera with the null-forgiving operator, so a UseCamera fix
    /// must carry a camera. ReplayProblem.Fix builds one only when Alternative is not null. The
    /// discard arm covers ReplayEndInstead and any kind added later without an arm of its own.
    /// </summary>
    public string Title => Kind switch
    {
        ReplayFixKind.TurnReplayOn      => L10n.Get("Turn Replay On"),
        ReplayFixKind.ReleaseHeldFrame  => L10n.Get("Release Held Frame"),
        ReplayFixKind.ChooseReplayFolder => L10n.Get("Choose Replay Folder…"),
        ReplayFixKind.OpenReplaySettings => L10n.Get("Open Settings › Sports"),
        ReplayFixKind.ShowInFinder      => L10n.Get("Show in Finder"),
        ReplayFixKind.UseCamera         => L10n.Get("Replay from %@", Camera!.Name),
        _                               => L10n.Get("Replay End Instead")
    };
}
