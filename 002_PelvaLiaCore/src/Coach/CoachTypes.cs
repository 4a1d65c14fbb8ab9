/*
 * Coach enums; courses start at 1, so default value 0 names no course.
 */
namespace PelvaLia.Core.Coach;

public enum CoachCourse
{
    FirstSteps = 1,
    FirstLive = 2,
    Confident = 3,
    PackTrack = 4,
    TeamPro = 5,
}

public enum CoachStageKind
{
    Offer,
    Goal,
    Chapter,
    Finish,
}
