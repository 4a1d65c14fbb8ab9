namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>What a camera's walkie button needs from the walkie-talkie service.</summary>
public interface IWalkieCommands
{
    /// <summary>Whether the studio is talking to this camera now.</summary>
    bool IsTransmitting(Guid camera);

    /// <summary>Whether this camera is talking to the studio now.</summary>
    bool IsReceiving(Guid camera);

    /// <summary>Messages from this camera not read yet.</summary>
    int UnreadCount(Guid camera);

    /// <summary>This camera's conversation.</summary>
    IReadOnlyList<WalkieMessage> Messages(Guid camera);

    /// <summary>Takes the air and talks to this camera.</summary>
    void StartTalking(Guid camera);

    /// <summary>Releases the air.</summary>
    void StopTalking();

    /// <summary>Clears one camera's conversation, or every conversation when null.</summary>
    void ClearMessages(Guid? camera);
}
