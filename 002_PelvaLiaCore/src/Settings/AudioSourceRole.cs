namespace PelvaLia.Core.Settings;

/// <summary>
/// What an audio source carries at a sports event, set per capture route. An announcer above the
/// ducking threshold lowers every crowd source.
/// </summary>
public enum AudioSourceRole
{
    Crowd,
    Announcer,
    Referee,
    PA,
    Field,
}
