namespace PelvaLia.Core.Coach;

/// <summary>
/// The ordered walkthrough and its completion judgment. Doneness is an existence
/// check over a <see cref="CoachFacts"/> snapshot.
/// </summary>
public static class CoachPlan
{
    /// <summary>
    /// Whether <paramref name="chapter"/> teaches content this configuration can use at
    /// all: the PTZ chapter only applies when a PTZ camera is present.
    /// </summary>
    public static bool IsRelevant(string chapter, CoachFacts facts) => chapter switch
    {
        "ptzMovement" => facts.HasPtzCamera,
        _ => true,
    };

    /// <summary>
    /// The existence judgment per chapter. <c>audio</c> and <c>ptzMovement</c> can also
    /// be done via <paramref name="acknowledged"/>; any other key is done when it is
    /// acknowledged or found in <see cref="CoachFacts.Checks"/>.
    /// </summary>
    public static bool IsDone(string chapter, CoachFacts facts, IReadOnlySet<string> acknowledged) {
        // Named chapters are judged only by their facts. Acknowledging them has no effect except
        // for audio and ptzMovement. Checks is read only by the default arm, so a named key found
        // in Checks still does not count. For example, with no live camera, "cameras" stays undone
        // even if it was acknowledged.
        return chapter switch {
            "cameras" => facts.LiveCameraCount > 0,
            "scenes" => facts.HasOwnScene,
            "overlays" => facts.HasOverlay,
            "audio" => facts.AudioProved || acknowledged.Contains(chapter),
            "outputs" => facts.HasOutput,
            "scripture" => facts.HasScriptureOverlay,
            "snapPresenter" => facts.PresenterLinked,
            "autoSwitcher" => facts.HasAutoSwitcher,
            "defaultScreen" => facts.HasDefaultScreen,
            "ptzMovement" => facts.PtzPresetsSaved || acknowledged.Contains(chapter),
            _ => acknowledged.Contains(chapter) || facts.Checks.Contains(chapter),
        };
    }

    /// <summary>The next chapter in course order: the first one neither done nor skipped; null when the course is complete.</summary>
    public static string? Next(IEnumerable<string> chapters, CoachFacts facts,
        IReadOnlySet<string> skipped, IReadOnlySet<string> acknowledged) =>
        chapters.FirstOrDefault(c => !skipped.Contains(c) && !IsDone(c, facts, acknowledged));

    /// <summary>The course's chapters in teaching order, limited to the available ones this configuration can use.</summary>
    public static IReadOnlyList<string> Chapters(CoachCourse course, IReadOnlySet<string> available, CoachFacts facts) =>
        CoachCatalog.Curriculum.Where(c => c.Course == course && available.Contains(c.Id) && IsRelevant(c.Id, facts)).Select(c => c.Id).ToList();

    /// <summary>0..1 completion. No chapters is simply done.</summary>
    public static double Progress(IReadOnlyList<string> chapters, CoachFacts facts, IReadOnlySet<string> acknowledged) =>
        chapters.Count > 0 ? chapters.Count(c => IsDone(c, facts, acknowledged)) / (double)chapters.Count : 1.0;
}
