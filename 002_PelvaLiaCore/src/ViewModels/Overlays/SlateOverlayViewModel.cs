using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Recording;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The slate overlay's cards: the clapperboard's details, showing, clapping and hiding it on program, and when a
/// slate is recorded on its own. It holds no values of its own; everything is the studio's slate and its
/// per-recording slate settings. <see cref="Changed"/> fires after every change made through it.
/// </summary>
public sealed class SlateOverlayViewModel
{
    private readonly Studio _studio;
    private readonly Func<string, bool> _unlocked;

    public SlateOverlayViewModel(Studio studio, Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
    }

    public event Action? Changed;

    private SlateController Slate => _studio.Slate;
    private CinematicSlateSettings Recording => _studio.CinematicSlateSettingsLive;

    /// <summary>Either Movie Pack module unlocks the slate.</summary>
    public bool IsUnlocked => _unlocked("takeReview") || _unlocked("cinematicMotion");

    // Details

    public static string ProductionPrompt => L10n.Get("Production title");
    public static string ScenePrompt => L10n.Get("Scene, e.g. 12A");
    public static string RollPrompt => L10n.Get("Roll, e.g. A001");
    public static string NotePrompt => L10n.Get("Note");

    public string Production { get => Slate.Fields.Production; set => Fields(Slate.Fields with { Production = value }); }
    public string Scene { get => Slate.Fields.Scene; set => Fields(Slate.Fields with { Scene = value }); }
    public string Roll { get => Slate.Fields.Roll; set => Fields(Slate.Fields with { Roll = value }); }
    public string Note { get => Slate.Fields.Note; set => Fields(Slate.Fields with { Note = value }); }

    /// <summary>The take comes from the recording's take log, counting up with each take.</summary>
    public string TakeText => L10n.Get("Take %lld", TakeLog.NextTakeNumber(_studio.Movie.Markers()));

    // Clapper

    /// <summary>The line the clapperboard reads.</summary>
    public string Headline => Slate.Fields.Headline;

    public string ShowLabel => Slate.Phase == SlatePhase.Hidden ? L10n.Get("Show Slate") : L10n.Get("Next Take on Slate");
    public string ShowHelp => L10n.Get("Puts the clapperboard on program, open, with the details above");
    public string ClapHelp => L10n.Get("Closes the clapper and marks the sync point in the recording");

    public bool CanClap => Slate.Phase == SlatePhase.Open;
    public bool CanHide => Slate.Phase != SlatePhase.Hidden;

    public void Show() { Slate.Show(); Changed?.Invoke(); }
    public void Clap() { Slate.Clap(); Changed?.Invoke(); }
    public void Hide() { Slate.Hide(); Changed?.Invoke(); }

    public string ClapperCaption => Slate.Phase switch
    {
        SlatePhase.Open => L10n.Get("On program, open. Clap to mark the sync point."),
        SlatePhase.Hidden => L10n.Get("Off program."),
        _ => L10n.Get("On program, clapped."),
    };

    // Recording

    public bool SlateEachRecording { get => Recording.IsOn; set => Edit(() => Recording.IsOn = value); }
    public bool SlateEachTake { get => Recording.OnEachTake; set => Edit(() => Recording.OnEachTake = value); }
    public bool TailSlate { get => Recording.TailSlate; set => Edit(() => Recording.TailSlate = value); }

    public string RecordingCaption => L10n.Get(
        "A slate recorded on its own opens each recording (or each take), with an upside-down one at the end when chosen.");

    private void Fields(SlateFields fields)
    {
        Slate.Fields = fields;
        Changed?.Invoke();
    }

    /// <summary>The change runs first, so the settings notice already sees the new value.</summary>
    private void Edit(Action change)
    {
        change();
        _studio.SettingsChanged();
        Changed?.Invoke();
    }
}
