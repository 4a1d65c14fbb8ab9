/*
 * Model types for a scoreboard. ScoreField names a displayed field by kind plus an optional side,
 * and ScoreValue is a closed set of record cases for what that field holds. ScoreSideState carries
 * one side's mutable counters. Because these are records, two fields or values built from the same
 * arguments compare equal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>One field on the board, with the side it belongs to where it has one.</summary>
public readonly record struct ScoreField(ScoreFieldKind Kind, ScoreSide? Side = null)
{
    /// <summary>
    /// Fields that belong to neither side carry a null Side.
    /// </summary>
    public static readonly ScoreField Period = new(ScoreFieldKind.Period);
    public static readonly ScoreField Clock = new(ScoreFieldKind.Clock);
    public static readonly ScoreField ClockRunning = new(ScoreFieldKind.ClockRunning);
    public static readonly ScoreField ShotClock = new(ScoreFieldKind.ShotClock);
    public static readonly ScoreField Down = new(ScoreFieldKind.Down);
    public static readonly ScoreField Distance = new(ScoreFieldKind.Distance);
    public static readonly ScoreField BallOn = new(ScoreFieldKind.BallOn);
    public static readonly ScoreField Possession = new(ScoreFieldKind.Possession);

    /// <summary>
    /// Per-side fields are built on demand; Score(s) compares equal to any other Score(s) for the
    /// same side.
    /// </summary>
    public static ScoreField Score(ScoreSide s) => new(ScoreFieldKind.Score, s);
    public static ScoreField Lamp(ScoreSide s) => new(ScoreFieldKind.Lamp, s);
    public static ScoreField YellowCards(ScoreSide s) => new(ScoreFieldKind.YellowCards, s);
    public static ScoreField RedCards(ScoreSide s) => new(ScoreFieldKind.RedCards, s);
    public static ScoreField TimeoutsLeft(ScoreSide s) => new(ScoreFieldKind.TimeoutsLeft, s);
}

/// <summary>What one displayed field holds.</summary>
public abstract record ScoreValue
{
    /// <summary>
    /// The nullable payloads let a field hold no number, whereas Flag always has a value.
    /// </summary>
    public sealed record Int(int? Value) : ScoreValue;
    public sealed record Seconds(double? Value) : ScoreValue;
    public sealed record Flag(bool Value) : ScoreValue;
    public sealed record Text(string Value) : ScoreValue;
    public sealed record Side(ScoreSide? Value) : ScoreValue;
}

/// <summary>
/// Clone is a shallow member copy, but every field is a value type, so the copy never shares state
/// with the original.
/// </summary>
public sealed class ScoreSideState
{
    public int Score;
    public bool LampOn;
    public double? LampOffAt;
    public int YellowCards;
    public int RedCards;
    /// <summary>
    /// Null is kept distinct from zero remaining.
    /// </summary>
    public int? TimeoutsLeft;

    public ScoreSideState Clone() => (ScoreSideState)MemberwiseClone();
}
