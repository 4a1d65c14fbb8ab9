namespace PelvaLia.Core.Suite;

/// <summary>
/// One lyric block's cue formatting — the extra cues that ride alongside a
/// LyricBlock rather than being one.
/// </summary>
public sealed record LyricBlockCues(
    string? Alignment = null,
    bool Emphasis = false,
    string? Role = null,
    string? ColorName = null);
