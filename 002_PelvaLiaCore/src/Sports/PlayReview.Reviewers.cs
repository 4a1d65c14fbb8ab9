namespace PelvaLia.Core.Sports;

/// <summary>One captured angle of a play review. <c>Lead</c> is how many seconds before the
/// ruled moment this angle begins, so viewers can shift it onto a shared timeline.</summary>
public sealed record PlayReviewAngle(int Index, string CameraName, string ClipPath, double Lead);

/// <summary>One device taking part in a play review.</summary>
public sealed class PlayReviewReviewer(Guid deviceId, string name)
{
    /// <summary>
    /// Fixed at construction, so a reviewer keeps one identity while its name and connection are
    /// reassigned.
    /// </summary>
    public Guid DeviceId { get; } = deviceId;
    /// <summary>
    /// Settable, so a rename updates this reviewer in place rather than needing a new object.
    /// </summary>
    public string Name { get; set; } = name;
    /// <summary>
    /// Null while no connection is known; ReviewDevice, by contrast, always carries one.
    /// </summary>
    public Guid? ConnectionId { get; set; }

    /// <summary>The reviewer has the review open.</summary>
    public bool Opened { get; set; }

    /// <summary>Angles sent to this device.</summary>
    public HashSet<int> AnglesSent { get; set; } = [];

    /// <summary>Angles this device has received.</summary>
    public HashSet<int> AnglesReceived { get; set; } = [];

    /// <summary>An angle is being sent to this device right now.</summary>
    public bool IsSending { get; set; }

    /// <summary>Last state this device reported.</summary>
    public PlayReviewViewState? LastState { get; set; }

    /// <summary>When the device was last heard from.</summary>
    public double? LastHeard { get; set; }
}

/// <summary>A finished review as kept in the log.</summary>
public sealed record PlayReviewLogEntry(
    Guid Id, string CallerName, DateTime StartedAt, double Seconds, PlayReviewRuling Ruling,
    string FinalAngleName, double? FinalTime, string? FramePath, string? ClipPath);
