namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Tunables for the director.
/// </summary>
public sealed record AIDirectorSettings
{
    /// <summary>Per-request timeout for the classifier call.</summary>
    public double RequestTimeoutSeconds { get; init; } = 90;

    /// <summary>
    /// Timeout for the one-shot scene names.
    /// </summary>
    public double SceneNameTimeoutSeconds { get; init; } = 20;

    /// <summary>
    /// Bound on the tool loop per turn.
    /// </summary>
    public int MaxToolRounds { get; init; } = 8;

    /// <summary>
    /// <c>max_tokens</c> on the classifier call.
    /// </summary>
    public int MaxTokens { get; init; } = 4096;

    /// <summary>
    /// <c>max_tokens</c> on a scene-name call.
    /// </summary>
    public int SceneNameMaxTokens { get; init; } = 64;

    /// <summary>
    /// Completed <see cref="DirectorTurn"/>s kept in the transcript buffer.
    /// </summary>
    public int MaxTranscriptTurns { get; init; } = 200;

    /// <summary>
    /// Confidence floor for the no-network log-syntax parser.
    /// </summary>
    public float LocalParseMinimumConfidence { get; init; } = 0.65f;
}
