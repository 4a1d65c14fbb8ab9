using System.Globalization;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Coach;

/// <summary>
/// One coaching session (guided production coach). Where we are, remembered across launches.
///
/// Lessons belonging to packs that are not unlocked are skipped, and on the pack track only the
/// pack matching the chosen goal is walked. The hub can still list every lesson.
/// </summary>
public sealed class CoachSession
{
    private const string KeyEnabled = "PelvaLia.coach.enabled";
    private const string KeyOffered = "PelvaLia.coach.offered";
    private const string KeyStage = "PelvaLia.coach.stage";
    private const string KeySkipped = "PelvaLia.coach.skipped";
    private const string KeyAcknowledged = "PelvaLia.coach.acknowledged";
    private const string KeyAudioProved = "PelvaLia.coach.audioProved";
    private const string KeyResume = "PelvaLia.coach.resume";
    private const string KeyWalkThrough = "PelvaLia.coach.walkThrough";
    private const string KeyCourse = "PelvaLia.coach.course";

    private readonly IPreferences _prefs;
    private readonly Func<CoachFacts> _facts;
    private readonly Func<string, bool> _moduleUnlocked;
    private readonly Func<ProductionKind> _productionKind;
    private readonly Action<ProductionKind> _setProductionKind;

    // The guide's own name, translated like every other coaching surface.
    public static string GuideName => L10n.Get("Coach");

    public CoachSession(IPreferences prefs, Func<CoachFacts> facts,
                        Func<string, bool>? moduleUnlocked = null,
                        Func<ProductionKind>? productionKind = null,
                        Action<ProductionKind>? setProductionKind = null)
    {
        _prefs = prefs;
        _facts = facts;
        // Default to "owns everything" so a caller without module knowledge keeps the old behaviour.
        _moduleUnlocked = moduleUnlocked ?? (_ => true);
        _productionKind = productionKind ?? (() => ProductionKind.Unspecified);
        _setProductionKind = setProductionKind ?? (_ => { });
        Skipped = ReadSet(KeySkipped);
        Acknowledged = ReadSet(KeyAcknowledged);
        Stage = CoachStage.Parse(prefs.GetString(KeyStage));
        ResumeStage = CoachStage.Parse(prefs.GetString(KeyResume));
        // The course is read as a number and written back in Save as an invariant-culture integer
        // string.
        int course = (int)prefs.GetDouble(KeyCourse, (int)CoachCourse.FirstSteps);
        // A stored number that is not a defined course falls back to FirstSteps, so the course is
        // always valid.
        Course = Enum.IsDefined(typeof(CoachCourse), course) ? (CoachCourse)course : CoachCourse.FirstSteps;
    }

    public event Action? Changed;

    public bool Enabled
    {
        get => _prefs.GetBool(KeyEnabled, true);
        set { _prefs.SetBool(KeyEnabled, value); Changed?.Invoke(); }
    }

    public bool Offered
    {
        get => _prefs.GetBool(KeyOffered, false);
        private set => _prefs.SetBool(KeyOffered, value);
    }

    public bool WalkThrough
    {
        get => _prefs.GetBool(KeyWalkThrough, false);
        private set => _prefs.SetBool(KeyWalkThrough, value);
    }

    // Set once the user acknowledges the audio chapter.
    public bool AudioProved
    {
        get => _prefs.GetBool(KeyAudioProved, false);
        private set => _prefs.SetBool(KeyAudioProved, value);
    }

    public HashSet<string> Skipped { get; }
    public HashSet<string> Acknowledged { get; }
    public CoachStage? Stage { get; private set; }
    public CoachStage? ResumeStage { get; private set; }
    public CoachCourse Course { get; private set; }

    /// <summary>
    /// Missing or empty preferences give an empty set. Ids the catalog no longer knows are dropped
    /// on load, so they never reach Save again.
    /// </summary>
    private HashSet<string> ReadSet(string key) =>
        (_prefs.GetString(key) ?? "")
              .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
              .Where(CoachCatalog.Exists).ToHashSet();

    private void Save()
    {
        // Ordinal ordering keeps the saved string stable whatever order the hash set enumerates
        // in.
        _prefs.SetString(KeySkipped, string.Join(",", Skipped.Order(StringComparer.Ordinal)));
        _prefs.SetString(KeyAcknowledged, string.Join(",", Acknowledged.Order(StringComparer.Ordinal)));
        _prefs.SetString(KeyStage, Stage?.Raw);
        _prefs.SetString(KeyResume, ResumeStage?.Raw);
        _prefs.SetString(KeyCourse, ((int)Course).ToString(CultureInfo.InvariantCulture));
        Changed?.Invoke();
    }

    private void SetStage(CoachStage? stage)
    {
        Stage = stage;
        if (stage is not null) ResumeStage = stage;   // shutdown then restores exactly here
        Save();
    }

    /// <summary>
    /// The persisted AudioProved flag always replaces whatever the facts callback reports for it.
    /// </summary>
    public CoachFacts Facts() => _facts() with { AudioProved = AudioProved };

    /// <summary>What the loaded packs provide, so lessons they lack are skipped.</summary>
    public IReadOnlySet<string> Available =>
        CoachCatalog.All.Where(c => CoachCatalog.Owner(c) is { } owner ? _moduleUnlocked(owner) : true).ToHashSet();

    // Goal → pack name, translated so it matches the catalog's translated pack names.
    private static string? SuggestedPack(ProductionKind k) => k switch
    {
        ProductionKind.Church => L10n.Get("Ministry Pack"),
        ProductionKind.LiveStream => L10n.Get("Creators Pack"),
        ProductionKind.Program => L10n.Get("Movie Pack"),
        ProductionKind.Sports => L10n.Get("Sports Pack"),
        _ => null
    };

    /// <summary>A course's lessons, in order, omitting any whose pack is not installed.</summary>
    public IReadOnlyList<string> Chapters(CoachCourse course, bool goalOnly = true)
    {
        // Without a goal that maps to a pack (Unspecified or any other kind), the pack track is
        // left unfiltered.
        var chapters = CoachPlan.Chapters(course, Available, Facts());
        // On the pack track, only the pack that matches the chosen goal.
        if (course == CoachCourse.PackTrack && goalOnly && SuggestedPack(_productionKind()) is { } pack)
            chapters = chapters
                .Where(c => CoachCatalog.PackName(CoachCatalog.Owner(c)) == pack)
                .ToList();
        return chapters;
    }
    public IReadOnlyList<string> CurrentChapters => Chapters(Course);

    /// <summary>Every lesson in the course — education, for the hub. Chapters() is goal-filtered for
    /// the walk-through and the switcher; the hub is for seeing and returning to everything.</summary>
    public IReadOnlyList<string> AllLessons(CoachCourse course) => Chapters(course, goalOnly: false);

    /// <summary>
    /// Courses are tried in enum order after the current one. Those with no chapters are passed
    /// over, and the result is null when none is left.
    /// </summary>
    public CoachCourse? NextCourse =>
        Enum.GetValues<CoachCourse>().Select(c => (CoachCourse?)c)
              .FirstOrDefault(c => c > Course && Chapters(c.Value).Count > 0);

    public bool IsDone(string chapter) => CoachPlan.IsDone(chapter, Facts(), Acknowledged);

    /// <summary>The next thing to work on anywhere in the suite, or null only when every shown lesson
    /// is done. Skipped lessons are still suggested; acknowledgements count.</summary>
    public string? Suggestion()
    {
        var facts = Facts();
        foreach (var course in Enum.GetValues<CoachCourse>())
        {
            // An empty skip set means skipped lessons are still suggested. The earliest course
            // with open work wins.
            var next = CoachPlan.Next(Chapters(course), facts, new HashSet<string>(), Acknowledged);
            if (next is not null) return next;
        }
        return null;
    }

    public bool NeedsAcknowledgement(string chapter)
    {
        bool done = IsDone(chapter);
        // teleprompter and movieTakes always ask for acknowledgement, even once done. The others
        // ask only while not done.
        return chapter switch
        {
            "teleprompter" or "movieTakes" => true,
            "audio" or "rehearse" => !done,
            "ptzMovement" => !done,
            var c when CoachCatalog.IsCatalogTopic(c) => !done,
            _ => false
        };
    }

    /// <summary>"Step 3 of 9" against the current course's spine. Null off it.</summary>
    public string? StepText(string chapter)
    {
        var chapters = CurrentChapters;
        // Index 2 of 9 chapters reads "Step 3 of 9".
        int index = chapters.ToList().IndexOf(chapter);
        return index < 0 ? null : L10n.Get("Step %lld of %lld", index + 1, chapters.Count);
    }

    // Transitions.

    public void OfferAgain() { Enabled = true; SetStage(CoachStage.Offer); }

    /// <summary>Everyone starts with the first course. Without a goal yet, ask for one first.</summary>
    public void Begin()
    {
        Offered = true;
        Course = CoachCourse.FirstSteps;
        if (_productionKind() is ProductionKind.Unspecified) SetStage(CoachStage.Goal);
        else Advance();
    }

    public void NotNow()
    {
        Offered = true;
        // Stage is cleared directly rather than through SetStage, so ResumeStage survives for
        // ContinueLessons.
        Stage = null;
        Enabled = false;                    // "Not now" is off, full stop. Offer Again re-enables.
        Save();
    }

    public void ChooseGoal(ProductionKind? kind)
    {
        if (kind is { } k) _setProductionKind(k);
        Advance();
    }

    public void Advance()
    {
        var chapters = CurrentChapters;
        if (WalkThrough)
        {
            // A free walk-through goes through every chapter in order, then finishes.
            int next = Stage is { Kind: CoachStageKind.Chapter, Chapter: { } c }
                ? chapters.ToList().IndexOf(c) + 1 : 0;
            if (next < chapters.Count) SetStage(CoachStage.ChapterOf(chapters[next]));
            else { WalkThrough = false; SetStage(CoachStage.Finish); }
            return;
        }
        // Guided mode lets CoachPlan pick, passing over skipped and acknowledged chapters. With
        // nothing left it finishes.
        var chapter = CoachPlan.Next(chapters, Facts(), Skipped, Acknowledged);
        SetStage(chapter is not null ? CoachStage.ChapterOf(chapter) : CoachStage.Finish);
    }

    public void StartCourse(CoachCourse next)
    {
        Enabled = true;
        Course = next;
        // Clearing Stage makes a walk-through Advance start at index 0. An empty course then goes
        // straight to Finish.
        Stage = null;
        if (WalkThrough)
        {
            // In a walk-through, start at the new course's first chapter.
            var first = CurrentChapters.FirstOrDefault();
            if (first is not null) { SetStage(CoachStage.ChapterOf(first)); return; }
        }
        Advance();
    }

    public void Skip(string chapter) { Skipped.Add(chapter); Advance(); }

    public void Back(string chapter)
    {
        var chapters = CurrentChapters.ToList();
        int index = chapters.IndexOf(chapter);
        // Does nothing on the first chapter or on a chapter outside the current course.
        if (index > 0) SetStage(CoachStage.ChapterOf(chapters[index - 1]));
    }

    /// <summary>
    /// Compares only against the current course's first chapter.
    /// </summary>
    public bool CanGoBack(string chapter) =>
        CurrentChapters.FirstOrDefault() != chapter;

    /// <summary>Open a chapter from the switcher (re-homing the course, un-skipping it).</summary>
    public void Open(string chapter)
    {
        Enabled = true;
        Offered = true;
        Skipped.Remove(chapter);
        // Re-homing the course makes StepText and Back measure against the chapter's own course.
        Course = CoachCatalog.CourseOf(chapter);
        SetStage(CoachStage.ChapterOf(chapter));
    }

    public void Restart()
    {
        Enabled = true;
        // Acknowledgements are kept on restart. Only skips are cleared, and the walk-through then
        // visits every chapter.
        Skipped.Clear();
        WalkThrough = true;
        Course = CoachCourse.FirstSteps;
        Offered = true;
        SetStage(CoachStage.Goal);
    }

    public void ContinueLessons()
    {
        Enabled = true;
        if (ResumeStage is { } resume)
        {
            // A finished stage outside a walk-through picks up at the next open chapter instead.
            if (resume.Kind == CoachStageKind.Finish && !WalkThrough)
            {
                Offered = true;
                Advance();
                return;
            }
            SetStage(resume);
        }
        else if (Offered) Begin();
        else SetStage(CoachStage.Offer);
    }

    public void Acknowledge(string chapter)
    {
        Acknowledged.Add(chapter);
        // Persisting AudioProved feeds back through Facts(), so audio counts as done from then on.
        if (chapter == "audio") AudioProved = true;
        Advance();
    }

    public void Pause()
    {
        // Pause remembers ResumeStage but does NOT quit a guided course — Resume continues it in sequence.
        Stage = null;
        // Stage goes to null but ResumeStage keeps its value, so Resume continues from here.
        Save();
    }

    public void Finish()
    {
        WalkThrough = false;
        Stage = null;
        // Only the walk-through flag and Stage are cleared. ResumeStage stays, and ContinueLessons
        // turns a Finish into the next open chapter.
        Save();
    }

    public string FinishTitle => Course == CoachCourse.FirstSteps
        ? L10n.Get("You're ready")
        : L10n.Get("%@: done", CoachCatalog.CourseTitle(Course));

    public string FinishSays => Course == CoachCourse.FirstSteps
        ? L10n.Get("Here's where your production stands. You can keep exploring, or start your service.")
        : L10n.Get("Here's what you've covered in this stage.");
}
