/*
 * Binds the slate and take-logging screen to the studio through two separate sets of fields. The
 * live clapperboard's production, scene, roll and note sit on the slate controller, and Show, Clap
 * and Hide move it between phases. The per-recording titling sits in the live cinematic slate
 * settings, and every setter there goes through Edit so the studio is told of the change. The take
 * list and next take number are rebuilt from the movie's markers on each read, so nothing here is
 * cached.
 */
using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Recording;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Creators;

public sealed class SlateTakesViewModel
{
    private readonly Studio _studio;
    private readonly Func<string, bool> _unlocked;

    public SlateTakesViewModel(Studio studio, Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        // With no predicate passed in, unlock checks fall back to the pack catalog's resolver
        // wrapped around the studio's own module check.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
    }

    /// <summary>
    /// Both properties read through the studio on each access, so the view model never keeps its
    /// own copy of the slate or settings.
    /// </summary>
    private SlateController Slate => _studio.Slate;
    private CinematicSlateSettings Recording => _studio.CinematicSlateSettingsLive;

    public bool Unlocked
        => _unlocked("takeReview") || _unlocked("cinematicMotion");
    public string LockedText => L10n.Get("Part of the Movie Pack.");

    public string Title => L10n.Get("Takes & Slate");
    public string Subtitle => L10n.Get("Slate and log your takes");

    public SlatePhase Phase => Slate.Phase;

    public string Production
    {
        get => Slate.Fields.Production;
        // Fields is replaced rather than mutated: each setter copies the record with one member
        // changed and assigns the copy back.
        set => Slate.Fields = Slate.Fields with { Production = value };
    }

    public string Scene
    {
        get => Slate.Fields.Scene;
        set => Slate.Fields = Slate.Fields with { Scene = value };
    }

    public string Roll
    {
        get => Slate.Fields.Roll;
        set => Slate.Fields = Slate.Fields with { Roll = value };
    }

    public string Note
    {
        get => Slate.Fields.Note;
        set => Slate.Fields = Slate.Fields with { Note = value };
    }

    /// <summary>"Roll 2 - Scene 12" - the line the clapperboard reads.</summary>
    public string Headline => Slate.Fields.Headline;

    /// <summary>
    /// Recomputed from the current markers on every read, so it moves as soon as a take is logged.
    /// </summary>
    public int NextTake => TakeLog.NextTakeNumber(_studio.Movie.Markers());
    public string TakeFieldHelp => L10n.Get(
        "Take %lld. It follows the take log, counting up with each take.", NextTake);

    public string ShowButton => Phase == SlatePhase.Hidden
        ? L10n.Get("Show Slate")
        : L10n.Get("Next Take on Slate");

    /// <summary>
    /// Clapping is allowed only while the slate is Open, while hiding is allowed in any phase other
    /// than Hidden.
    /// </summary>
    public bool CanClap => Phase == SlatePhase.Open;
    public bool CanHide => Phase != SlatePhase.Hidden;

    public void Show() => Slate.Show();
    public void Clap() => Slate.Clap();
    public void Hide() => Slate.Hide();

    public bool IsRolling => _studio.Takes.IsTakeRolling;
    // Sidecar, not TakeLog: logging needs the file to exist, and the file
    // only exists once a recording starts.
    public bool HasRecording => _studio.Movie.HasSidecar();
    public string TakeButton => IsRolling ? L10n.Get("End Take") : L10n.Get("Start Take");

    public string TakeHelp => HasRecording
        ? L10n.Get("Start, end and circle takes in the recording")
        : L10n.Get("Start a recording to log takes");

    /// <summary>
    /// Each access parses the markers again.
    /// </summary>
    public IReadOnlyList<LoggedTake> Takes => TakeLog.Takes(_studio.Movie.Markers());
    public string TakeSummary
    {
        get
        {
            // Read once into a local so both counts come from the same list.
            var takes = Takes;
            // With three logged takes and one circled, the two counts fill the placeholders as 3
            // and 1.
            return L10n.Get("%lld takes · %lld circled", takes.Count,
                takes.Count(t => t.Circled));
        }
    }

    public void ToggleTake() => _studio.Takes.ToggleTake();
    public void CircleTake() => _studio.Takes.CircleCurrentTake();
    public string WriteReport() => _studio.Takes.WriteSupervisorReport();

    public bool SlateOnRecord
    {
        get => Recording.IsOn;
        set => Edit(() => Recording.IsOn = value);
    }

    public bool EachTake
    {
        get => Recording.OnEachTake;
        set => Edit(() => Recording.OnEachTake = value);
    }

    public bool TailSlate
    {
        get => Recording.TailSlate;
        set => Edit(() => Recording.TailSlate = value);
    }

    /// <summary>Per-recording titling, separate from the on-air clapperboard.</summary>
    public string RecordProduction
    {
        get => Recording.Production;
        set => Edit(() => Recording.Production = value);
    }

    public string RecordScene
    {
        get => Recording.Scene;
        set => Edit(() => Recording.Scene = value);
    }

    public string RecordRoll
    {
        get => Recording.Roll;
        set => Edit(() => Recording.Roll = value);
    }

    public string RecordNote
    {
        get => Recording.Note;
        set => Edit(() => Recording.Note = value);
    }

    public int RecordTake
    {
        get => Recording.Take;
        // The take is clamped to at least 1, so entering 0 or -3 stores 1.
        set => Edit(() => Recording.Take = Math.Max(1, value));
    }

    /// <summary>
    /// Runs the change first and only then notifies the studio, so the notification sees the new
    /// value.
    /// </summary>
    private void Edit(Action change)
    {
        change();
        _studio.SettingsChanged();
    }
}
