namespace PelvaLia.Core.Help;

// Help content model. Keeping this in Core (rather than the UI project) means
// the help topic definitions are usable without any UI.

/// <summary>A single keyboard-shortcut row.</summary>
public sealed record HelpShortcut(string Key, string Action);

/// <summary>A titled hyperlink.</summary>
public sealed record HelpLink(string Title, string Url);

/// <summary>One help section: a heading plus paragraphs, tips, shortcuts and links.</summary>
public sealed record HelpSection(
    string Heading,
    IReadOnlyList<string> Paragraphs,
    IReadOnlyList<string> Tips,
    IReadOnlyList<HelpShortcut> Shortcuts,
    IReadOnlyList<HelpLink> Links);

/// <summary>
/// A focused, searchable guidance topic with a title, an icon, search keywords
/// and its sections.
/// </summary>
public sealed record HelpTopic(
    string Title,
    string Icon,
    IReadOnlyList<string> Keywords,
    IReadOnlyList<HelpSection> Sections);
