using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Guests;

/// <summary>In the green room, or on air.</summary>
public enum GuestStage
{
    Greenroom,
    OnAir,
}

/// <summary>One participant as the room reports them: identity, display name, the metadata they
/// set (a self-report) and which tracks they publish.</summary>
public sealed record GuestParticipantInfo(string Identity, string Name, string Metadata, bool HasVideo, bool HasAudio);

/// <summary>The real-time room the guests join. The host's platform supplies it; events may be
/// raised on any thread.</summary>
public interface IGuestRoom : IDisposable
{
    event Action<GuestParticipantInfo>? ParticipantJoined;
    event Action<string>? ParticipantLeft;
    event Action<GuestParticipantInfo>? TracksChanged;
    /// <summary>Identity, new metadata.</summary>
    event Action<string, string>? MetadataChanged;
    /// <summary>Identity, new display name.</summary>
    event Action<string, string>? NameChanged;
    /// <summary>The identities speaking now.</summary>
    event Action<IReadOnlyList<string>>? Speaking;
    event Action<string, IVideoFrame>? FrameArrived;
    /// <summary>Identity, planar samples, frames per channel, sample rate.</summary>
    event Action<string, float[][], int, int>? AudioArrived;
    /// <summary>The room closed; the message, or null for a clean close.</summary>
    event Action<string>? Disconnected;

    Task ConnectAsync(string url, string token, bool publishReturnFeed, CancellationToken ct);
    Task DisconnectAsync();
    /// <summary>Tells one guest's device whether it is on air.</summary>
    Task SendTallyAsync(string identity, bool onAir);
}

/// <summary>Makes one NDI output per on-air guest; null when NDI can't make one.</summary>
public interface IGuestNdiFeeds
{
    IGuestNdiFeed? Create(string name, int fps, int height);
}

/// <summary>One guest's NDI output.</summary>
public interface IGuestNdiFeed : IDisposable
{
    /// <summary>The name it was created with.</summary>
    string Name { get; }
    /// <summary>The name receivers see it under (machine name included).</summary>
    string? FullSourceName { get; }
    void Send(IVideoFrame frame);
}

/// <summary>Where guests' voices are mixed, one source per guest.</summary>
public interface IGuestVoices
{
    void Write(Guid sourceId, float[][] planar, int frames, int sampleRate);
    /// <summary>Stops and frees the guest's voice.</summary>
    void Release(Guid sourceId);
}
