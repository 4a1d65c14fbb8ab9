using System.Text.Json.Nodes;

namespace PelvaLia.Core.Producers;

/// <summary>
/// What the remote producer service needs from the studio: its name, a state snapshot, the
/// command runner (which enforces each producer's allowed methods), camera previews, and the
/// studio setup mirroring producers keep a copy of.
/// </summary>
public interface IProducerStudio
{
    string StudioName { get; }
    /// <summary>The live state every producer is sent (before stripping by ability).</summary>
    JsonObject Snapshot();
    /// <summary>Runs one control method for a producer; the reply envelope.</summary>
    Task<JsonObject> ExecuteAsync(string method, JsonObject parameters, string producerName,
        IReadOnlySet<string> allowedMethods);
    /// <summary>Camera ids in control order.</summary>
    IReadOnlyList<Guid> CameraIds();
    /// <summary>A JPEG of one camera no larger than <paramref name="maxBytes"/>; null when none.</summary>
    Task<byte[]?> CameraPreviewJpegAsync(Guid sourceId, int maxBytes);
    JsonArray Movements();
    IReadOnlyList<string> ScriptureVersions { get; }
    double MaxMoveSeconds { get; }
    /// <summary>Changes whenever the setup payload would.</summary>
    string SetupSignature();
    byte[] SetupPayload();
}
