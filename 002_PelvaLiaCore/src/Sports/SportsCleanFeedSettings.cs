namespace PelvaLia.Core.Sports;

using System.Text.Json;
using System.Text.Json.Serialization;

/// The sports native clean scoreboard feed — C2 `SportsCleanFeedSettings.swift`,
/// lifted Mac-side as SAFE SCAFFOLDING for the sports-proven swap-without-
/// reconnect receiver. Both switches default to OFF.
public sealed class SportsCleanFeedSettings : ITolerant
{
    /// <summary>
    /// Both switches default to false when missing from the JSON.
    /// </summary>
    public bool NdiEnabled { get; set; }
    public bool RecordEnabled { get; set; }

    /// <summary>
    /// Used whenever the stored JSON omits a name.
    /// </summary>
    public string NdiName { get; set; } = "PelvaLia Clean";

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public static SportsCleanFeedSettings FromJson(JsonElement? e) => TolerantJson.Read<SportsCleanFeedSettings>(e);
    public JsonElement ToJson() => TolerantJson.ToJson(this);
}
