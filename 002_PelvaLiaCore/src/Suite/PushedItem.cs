namespace PelvaLia.Core.Suite;

/// <summary>One item of what this computer is showing: its kind, text, file path and title.</summary>
public sealed record PushedItem(string Kind, string Text, string? Path, string Title);
