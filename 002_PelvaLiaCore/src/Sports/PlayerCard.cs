namespace PelvaLia.Core.Sports;

/// <summary>
/// What gets drawn for a player: name, shirt number, team colours and headshot.
/// </summary>
/// <remarks>
/// Paths are resolved before it gets here: the drawing layer has no idea where media lives,
/// and it should not.
/// </remarks>
public sealed record PlayerCard(
    string Number,
    string Name,
    string Detail,
    string TeamName,
    string ColorHex,
    string? HeadshotPath,
    string? LogoPath,
    int? Points);

/// <summary>
/// Score is always present, unlike a player card's nullable Points.
/// </summary>
public sealed record TeamCard(string Name, string ShortName, string ColorHex, string? LogoPath, int Score);
