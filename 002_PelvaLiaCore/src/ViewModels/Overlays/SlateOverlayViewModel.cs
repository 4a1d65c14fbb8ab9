using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Creators;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The slate overlay's cards: the clapperboard's details, showing, clapping and hiding it on program, and when a
/// slate is recorded on its own. It holds no values of its own; everything is the studio's slate and its
/// per-recording slate settings. <see cref="Changed"/> fires after every change made through it.
/// </summary>
public sealed class SlateOverlayViewModel
{
    private readonly SlateTakesViewModel _slate;

    public SlateOverlayViewModel(Studio studio, Func<string, bool>? moduleUnlocked = null) =>
        _slate = new SlateTakesViewModel(studio, moduleUnlocked);

    public event Action? Changed;

    /// <summary>Either Movie Pack module unlocks the slate.</summary>
    public bool IsUnlocked => _slate.Unlocked;

    // Details

    public static string ProductionPrompt => L10n.Get("Production title");
    public static string ScenePrompt => L10n.Get("Scene, e.g. 12A");
    public static string RollPrompt => L10n.Get("Roll, e.g. A001");
    public static string NotePrompt => L10n.Get("Note");

    public string Production { get => _slate.Production; set => Then(() => _slate.Production = value); }
    public string Scene { get => _slate.Scene; set => Then(() => _slate.Scene = value); }
    public string Roll { get => _slate.Roll; set => Then(() => _slate.Roll = value); }
    public string Note { get => _slate.Note; set => Then(() => _slate.Note = value); }

    /// <summary>The take comes from the recording's take log, counting up with each take.</summary>
    public string TakeText => L10n.Get("Take %lld", _slate.NextTake);

    // Clapper

    /// <summary>The line the clapperboard reads.</summary>
    public string Headline => _slate.Headline;

    public string ShowLabel => _slate.ShowButton;
    public string ShowHelp => L10n.Get("Puts the clapperboard on program, open, with the details above");
    public string ClapHelp => L10n.Get("Closes the clapper and marks the sync point in the recording");

    public bool CanClap => _slate.CanClap;
    public bool CanHide => _slate.CanHide;

    public void Show() => Then(_slate.Show);
    public void Clap() => Then(_slate.Clap);
    public void Hide() => Then(_slate.Hide);

    public string ClapperCaption => _slate.Phase switch
    {
        SlatePhase.Open => L10n.Get("On program, open. Clap to mark the sync point."),
        SlatePhase.Hidden => L10n.Get("Off program."),
        _ => L10n.Get("On program, clapped."),
    };

    // Recording

    public bool SlateEachRecording { get => _slate.SlateOnRecord; set => Then(() => _slate.SlateOnRecord = value); }
    public bool SlateEachTake { get => _slate.EachTake; set => Then(() => _slate.EachTake = value); }
    public bool TailSlate { get => _slate.TailSlate; set => Then(() => _slate.TailSlate = value); }

    public string RecordingCaption => L10n.Get(
        "A slate recorded on its own opens each recording (or each take), with an upside-down one at the end when chosen.");

    /// <summary>The change runs first (the take view model saves settings edits), then <see cref="Changed"/> fires.</summary>
    private void Then(Action change)
    {
        change();
        Changed?.Invoke();
    }
}
