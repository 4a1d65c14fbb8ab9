using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Recording;

namespace PelvaLia.Core.Creators
{
/// <summary>
/// The cinematic pack's signature motions — the slate's phase machine and the
/// sync point a clap records.
/// </summary>
public static class Slate
{
    /// <summary>
    /// What a slate transition resolves to — the next phase plus whether it is a
    /// sync point. Separating this from the live call is what makes the phase
    /// machine testable; the live <c>Show</c>/<c>Clap</c>/<c>Hide</c> read
    /// and write controller state.
    /// </summary>
    public readonly record struct Transition(SlatePhase Phase, bool MarksSyncPoint);

    /// <summary>Show slate — ignores the current phase and always opens.</summary>
    public static Transition Show(SlatePhase from) =>
        new(SlatePhase.Open, MarksSyncPoint: false);

    /// <summary>
    /// Clap slate — only a slate that is showing can be clapped.
    /// </summary>
    public static Transition Clap(SlatePhase from) =>
        from == SlatePhase.Open
            ? new(SlatePhase.Clapped, MarksSyncPoint: true)
            : new(from, MarksSyncPoint: false);

    /// <summary>Hide slate.</summary>
    public static Transition Hide(SlatePhase from) =>
        new(SlatePhase.Hidden, MarksSyncPoint: false);

    /// <summary>The marker label a slate clap records — the slate's headline.</summary>
    public static string SyncPointLabel(SlateFields fields) => fields.Headline;
}

/// <summary>
/// The slate's fields, as the producer set them — a production, a scene, a take
/// number, a roll and a note.
/// </summary>
public sealed record SlateFields
{
    public string Production { get; init; } = "";
    public string Scene { get; init; } = "";
    /// <summary>
    /// Defaults to 1, so the headline of a slate that has never been shown reads TK 1.
    /// </summary>
    public int Take { get; init; } = 1;
    public string Roll { get; init; } = "";
    public string Note { get; init; } = "";

    /// <summary>
    /// The one line the slate shows — <c>SC 12   TK 2   ROLL A3</c>. Parts that
    /// are not set are left off rather than shown empty, so the slate never
    /// carries a dangling separator.
    /// </summary>
    public string Headline
    {
        get
        {
            var parts = new List<string>();
            if (Scene.Length > 0) parts.Add($"SC {Scene}");
            // TK is always present, even when scene and roll are empty. Invariant culture keeps
            // the digits the same in every locale. Scene "12", take 2 and no roll give "SC 12   TK
            // 2".
            parts.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"TK {Take}"));
            if (Roll.Length > 0) parts.Add($"ROLL {Roll}");
            return string.Join("   ", parts);
        }
    }

    /// <summary>True when the slate carries a production, scene or roll — an empty slate draws a warning when shown.</summary>
    public bool IsMeaningful =>
        Production.Length > 0 || Scene.Length > 0 || Roll.Length > 0;
}

/// <summary>
/// The slate's show / clap / hide — driven through the host and gated on the
/// Movie Pack.
/// </summary>
public sealed class SlateController(
    MovieHost host,
    Func<string, bool> isUnlocked,
    Func<CreatorsTiming>? timing = null)
{
    /// <summary>
    /// Read again for every message, so a changed timing source applies to the next warning or
    /// notice.
    /// </summary>
    readonly Func<CreatorsTiming> _timing = timing ?? (() => new CreatorsTiming(2d, 3d));

    /// <summary>The live slate's fields.</summary>
    public SlateFields Fields { get; set; } = new();

    /// <summary>Current phase of the slate.</summary>
    public SlatePhase Phase { get; private set; }

    bool Gate()
    {
        if (isUnlocked("cinematicMotion")) return true;
        host.Transient(L10n.Get("Part of the Movie Pack."), _timing().WarningSeconds);
        return false;
    }

    /// <summary>Show slate — numbers the take and brings the slate layer onto the programme.</summary>
    public void Show()
    {
        if (!Gate()) return;
        // Each show renumbers the take from the marker log and overwrites any take number the
        // producer typed.
        Fields = Fields with { Take = TakeLog.NextTakeNumber(host.Markers()) };
        host.EnsureSlateLayerOnProgram();
        Phase = Slate.Show(Phase).Phase;
        // The warning comes after the slate is already open. An empty slate is still shown, not
        // refused.
        if (!Fields.IsMeaningful)
            host.Transient(L10n.Get("Slate is showing, but has no scene or production set."), _timing().WarningSeconds);
    }

    /// <summary>Clap slate — the sync flash, and the moment the recording marks it.</summary>
    public void Clap()
    {
        if (!Gate()) return;
        var transition = Slate.Clap(Phase);
        // A hidden slate, or one already clapped, keeps its phase and records no marker. A second
        // clap needs another Show first.
        if (!transition.MarksSyncPoint)
        {
            host.Transient(L10n.Get("Show the slate before clapping it."), _timing().NoticeSeconds);
            return;
        }
        Phase = transition.Phase;
        // The label and the details are both read from Fields at the moment of the clap. The take
        // is written with invariant digits so the log parses the same in every locale.
        host.Mark(MarkerKind.SyncPoint, Slate.SyncPointLabel(Fields), new Dictionary<string, string>
        {
            ["scene"] = Fields.Scene,
            ["take"] = Fields.Take.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["roll"] = Fields.Roll,
        });
        host.Transient(L10n.Get("Clap — %@", Fields.Headline), _timing().NoticeSeconds);
    }

    /// <summary>Hide slate.</summary>
    public void Hide() => Phase = Slate.Hide(Phase).Phase;

    /// <summary>The snapshot any surface draws from.</summary>
    public SlateOverlayState OverlayState =>
        new(Fields.Production, Fields.Headline, Fields.Note, Phase);
}
}
