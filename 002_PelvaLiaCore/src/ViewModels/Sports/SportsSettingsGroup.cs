/*
 * Enumerates the eleven groups that sports settings are divided into.
 */
namespace PelvaLia.Core.ViewModels.Sports;

public enum SportsSettingsGroup
{
    InstantReplay,
    ReplayLook,
    PlayReview,
    Scoreboard,
    BoardReaders,
    MultiView,
    GameCards,
    CameraAutomation,
    CrowdAndPads,
    Commentary,
    CleanFeed,
}
