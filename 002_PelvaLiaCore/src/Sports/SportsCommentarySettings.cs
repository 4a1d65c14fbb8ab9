using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>The platform-neutral part of the commentator's settings: where the two outputs go, how loud
/// each is, and what the booth does to the programme while you talk.</summary>
public sealed class SportsCommentarySettings : ITolerant
{
    public static readonly (double Min, double Max) DuckRange = (-40, 0);

    /// <summary>What this booth feeds back to its camera.</summary>
    public bool SendReturnFeed { get; set; }

    /// <summary>The audio devices. Null until the operator picks them: without a booth output the
    /// booth stays off.</summary>
    public string? BoothOutputName { get; set; }
    public string? TalkbackInputName { get; set; }

    /// <summary>The gains, 0–1, applied before the programme is handed over.</summary>
    public double BoothProgramLevel { get; set; } = 1;
    public double TalkbackLevel { get; set; } = 1;

    /// <summary>What the booth does to the programme while the commentator talks: negative, in decibels.</summary>
    public double TalkbackDuckDB { get; set; } = -15;
    public bool GuestVoicesInProgram { get; set; } = true;

    /// <summary>Whether the commentator's voice goes out on the return feed. Default on.</summary>
    public bool TalkbackToRemote { get; set; } = true;

    public int BoothMaxPendingBuffers { get; set; } = 8;

    /// <summary>
    /// System.Text.Json keeps unknown properties here, so reading and then writing the settings
    /// does not drop fields it does not model.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public static SportsCommentarySettings FromJson(JsonElement? value) =>
        TolerantJson.Read<SportsCommentarySettings>(value);

    public JsonElement ToJson() => TolerantJson.ToJson(this);

    /// <summary>The booth programme's level for the state the talk switch is in: the operator's level,
    /// clamped into 0-1, in full while the switch is off and ducked by the (never positive) decibels
    /// while it is on.</summary>
    public static float BoothProgramGain(double level, bool talking, double duckDB)
    {
        // Out-of-range levels are pinned first, so 1.4 plays as 1 and -0.2 as silence.
        double clampedLevel = Math.Max(0, Math.Min(1, level));
        if (!talking)
        {
            return (float)clampedLevel;
        }

        // Decibels become a factor of 10^(dB/20): -15 dB gives about 0.178, so level 1 plays at
        // about 0.18. A positive duck is treated as 0 and never boosts.
        return (float)(clampedLevel * Math.Pow(10, Math.Min(0, duckDB) / 20));
    }
}
