namespace PelvaLia.Core.Producers;

/// <summary>The control families a producer can be granted, in the order the sheet lists them;
/// <see cref="ProducerAbilities.Methods"/> gives each one's command methods.</summary>
public enum ProducerAbility
{
    Switching,
    Graphics,
    Audio,
    Cameras,
    Scorekeeper,
    Commercials,
    Replays,
}

/// <summary>A producer's role preset: Senior starts with every ability, Junior with a subset,
/// Custom with none.</summary>
public enum ProducerRole
{
    Senior,
    Junior,
    Custom,
}
