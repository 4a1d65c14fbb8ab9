using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Producers;

/// <summary>The studio's welcome to a producer: the media key, the name and
/// role it was seated with and what it may do (+ spec/producer-session.md)?.</summary>
public sealed record RemoteStudioWelcome(
    string MediaKey,
    string Name,
    bool IsLead,
    IReadOnlySet<ProducerAbility> Abilities,
    bool CanGoLive,
    string Role,
    string Studio,
    bool SendsSetup)
{
    /// <summary>Reads a welcome; without a media key there is none.</summary>
    public static RemoteStudioWelcome? FromJson(JsonObject json)
    {
        var mediaKey = Jn.Str(json, "mediaKey");
        // A missing media key yields null rather than a welcome with an empty key.
        if (mediaKey == null) return null;
        // The list is built once because it is read twice: it is migrated into the ability set and
        // searched for goLive, which sets CanGoLive apart from the migrated set.
        var abilities = Jn.Strs(json, "abilities").ToList();
        return new RemoteStudioWelcome(
            mediaKey,
            Jn.Str(json, "name") ?? "",
            Jn.Bool(json, "isLead"),
            ProducerAbilities.Migrated(abilities),
            abilities.Contains("goLive"),
            Jn.Str(json, "role") ?? "",
            Jn.Str(json, "studio") ?? "PelvaLia",
            Jn.Bool(json, "setup"));
    }
}
