/*
 * Holds tuning values for beat-counted switching and shot lengths, plus two preset sets of four
 * role names: one for talks and one for music.
 */
namespace PelvaLia.Core.AutoSwitcher;

public sealed record ConcertTuning(
    int BeatsPerSwitch,
    float BeatSensitivity,
    bool PhraseDetection,
    int MinShotBeats,
    int MaxShotBeats);

public static class AutoSwitcherGroupRolePreset
{
    /// <summary>
    /// Each read builds a new tuple, because the property is expression-bodied.
    /// </summary>
    public static (string Primary, string Alternate, string Cutaway, string Safe) TalksDefault => (
        "Pastor",
        "Side angle",
        "Wide",
        "Audience");

    public static (string Primary, string Alternate, string Cutaway, string Safe) MusicDefault => (
        "Lead",
        "Band",
        "Wide",
        "Crowd");
}
