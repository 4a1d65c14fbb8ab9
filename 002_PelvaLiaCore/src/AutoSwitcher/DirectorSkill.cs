namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// One parsed skill: the frontmatter <c>name</c> and <c>description</c>, the markdown body
/// (everything after the closing <c>---</c>), and the file it was read from.
/// </summary>
public sealed record DirectorSkill(string Name, string Summary, string Body, string Path);
