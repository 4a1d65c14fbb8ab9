/*
 * Builds the JSON ack for one cue message: the upper-cased message id plus one object per command
 * result.
 */
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Suite;

public sealed record CueAck(Guid MessageId, IReadOnlyList<CueResult> Results)
{
    public const string MessageType = "cueAck";

    public JsonObject ToJson() => new()
    {
        ["type"]      = MessageType,
        ["messageId"] = MessageId.ToString().ToUpperInvariant(),
        ["results"]   = new JsonArray(Results.Select(r => (JsonNode)new JsonObject
        {
            // Writes the result's own source index, not its position in Results.
            ["commandIndex"] = r.CommandIndex,
            ["status"]       = CueResult.StatusWire(r.Status),
            ["detail"]       = r.Detail,
        }).ToArray()),
    };
}
