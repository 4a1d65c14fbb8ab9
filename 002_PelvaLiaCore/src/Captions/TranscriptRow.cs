/*
 * A transcript row: when a caption started, and its text.
 */
namespace PelvaLia.Core.Captions;

public readonly record struct TranscriptRow(double Start, string Text);
