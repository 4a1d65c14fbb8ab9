/*
 * Names the seven modes a companion device can run in.
 */
namespace PelvaLia.Core.Companion.Modes;

public enum CompanionMode
{
    Camera,
    MasterMode,
    Teleprompter,
    Tally,
    Review,
    Scorekeeper,
    Replay,
}
