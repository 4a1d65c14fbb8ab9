using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>Sports board reader settings — the scoreboards and what they mean.</summary>
public sealed class SportsBoardReaderSettings : ITolerant
{
    /// <summary>
    /// Stored as written; nothing here checks it.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Order matters: the first venue is used when ActiveVenueID is null or names no venue in this
    /// list.
    /// </summary>
    public List<BoardVenue> Venues { get; set; } = [];

    /// <summary>The venue the page reads; empty when none is chosen.</summary>
    public Guid? ActiveVenueID { get; set; }

    /// <summary>How often the board is read — seconds.</summary>
    public double ReadSeconds { get; set; } = 0.5;

    /// <summary>How many agreeing readings a value needs before it is believed.</summary>
    public int StableReads { get; set; } = 2;

    /// <summary>How confidently a reading must name what it read, 0–1.</summary>
    public double ConfidenceFloor { get; set; } = 0.5;

    /// <summary>How often a calibrated board is checked against its still.</summary>
    public double DriftCheckSeconds { get; set; } = 2;

    /// <summary>How many readings the same move is seen in before it is acted on.</summary>
    public int DriftChecks { get; set; } = 3;

    /// <summary>How far apart two measured moves may be and still count as
    /// the same move, in frame fractions.</summary>
    public double DriftTolerance { get; set; } = 0.01;

    /// <summary>The most each kind of point can reach, keyed by sport; zero or
    /// less means no limit.</summary>
    /// <remarks>Stored as a flat pair list on the layout — see
    /// <c>FlatPairDictionaryConverter</c>.</remarks>
    [JsonConverter(typeof(FlatPairDictionaryConverter<SportKind, int>))]
    public Dictionary<SportKind, int> MaxScores { get; set; } = [];

    /// <summary>The allowed read interval — seconds.</summary>
    public static readonly (double Min, double Max) ReadRange = (0.2, 5);

    /// <summary>The allowed drift-check interval — seconds.</summary>
    public static readonly (double Min, double Max) DriftCheckRange = (0.5, 30);

    /// <summary>The allowed drift tolerance — in frame fractions.</summary>
    public static readonly (double Min, double Max) DriftToleranceRange = (0.005, 0.05);

    /// <summary>
    /// Zero, the bottom of the range, means no limit, as MaxScore reads it.
    /// </summary>
    public static readonly (int Min, int Max) MaxScoreRange = (0, 999);

    /// <summary>
    /// Fencing is the only sport with a default limit (15); every other sport has none until one is
    /// stored.
    /// </summary>
    public static int DefaultMaxScore(SportKind sport) =>
        sport == SportKind.Fencing ? 15 : 0;

    /// <summary>
    /// A stored entry wins even when it is zero or less, which turns the default off; Fencing
    /// stored as 0 has no limit.
    /// </summary>
    public int MaxScoreSetting(SportKind sport) =>
        MaxScores.TryGetValue(sport, out var max) ? max : DefaultMaxScore(sport);

    /// <summary>The maximum for a sport, if it has one.</summary>
    public int? MaxScore(SportKind sport) =>
        MaxScoreSetting(sport) is var max && max > 0 ? max : null;

    /// <summary>The active venue, or the first one.</summary>
    [JsonIgnore]
    public BoardVenue? ActiveVenue =>
        Venues.FirstOrDefault(v => v.Id == ActiveVenueID) ?? Venues.FirstOrDefault();

    /// <summary>
    /// Reads through TolerantJson, so keys this class does not know land in Extra.
    /// </summary>
    public static SportsBoardReaderSettings? FromJson(JsonElement? e) => TolerantJson.Read<SportsBoardReaderSettings>(e);
    /// <summary>
    /// Extra is written back, so unknown keys survive a load and save.
    /// </summary>
    public JsonElement ToJson() => TolerantJson.ToJson(this);

    /// <summary>Other keys, kept as written.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
