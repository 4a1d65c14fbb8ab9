namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// A single chat message, one turn in the walkie-talkie transcript.
/// <paramref name="CameraId"/> is the camera it concerns, or null when it concerns
/// none. <paramref name="SpeechConfidence"/> is the recogniser's confidence,
/// 0.0-1.0; null when none was attached to the result.
/// </summary>
public sealed record WalkieTalkieMessage(
    Guid Id,
    string Text,
    bool IsOutgoing,
    DateTimeOffset Timestamp,
    string SenderName,
    Guid? CameraId,
    float? SpeechConfidence)
{
    /// <summary>
    /// Each call mints a new Id, and Timestamp defaults to the current UTC time when at is null.
    /// Confidence is stored as given, with no range check.
    /// </summary>
    public static WalkieTalkieMessage Create(string text, bool isOutgoing, string senderName,
        Guid? cameraId = null,
        float? confidence = null, DateTimeOffset? at = null) =>
        new(Guid.NewGuid(), text, isOutgoing, at ?? DateTimeOffset.UtcNow, senderName, cameraId, confidence);
}
