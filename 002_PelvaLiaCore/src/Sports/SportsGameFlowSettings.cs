using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.Sports;

/// <summary>One typed view over the sports keys of the studio's settings record.</summary>
public sealed class SportsGameFlowSettings : ITolerant
{
    /// <summary>The words the break slide shows.</summary>
    public string BreakTitle { get; set; } = Localization.L10n.Get("We'll Be Right Back");

    /// <summary>How long the break slide holds.</summary>
    public double BreakSlideSeconds { get; set; } = 6;

    /// <summary>Whether the live picture is laid into the corner while the break's slide runs.</summary>
    public bool ShowLivePictureInBreak { get; set; } = true;

    /// <summary>
    /// Null means no corner is set; TimeoutCardPlacement.Automatic gives the placement for that
    /// case from the scorebug's corner.
    /// </summary>
    public ScorebugCorner? TimeoutCardCorner { get; set; }

    /// <summary>Where the live picture is laid.</summary>
    public ScorebugCorner LivePictureCorner { get; set; } = ScorebugCorner.BottomRight;

    /// <summary>How wide the live picture is laid, as a fraction of the broadcast frame.</summary>
    public double LivePictureFraction { get; set; } = 0.28;

    /// <summary>How long the return from the break lasts.</summary>
    public double ReturnSeconds { get; set; } = 1.2;

    /// <summary>How long a timeout card holds.</summary>
    public double TimeoutCardSeconds { get; set; } = 8;

    /// <summary>Whether the timeout card is stamped Presented By from the sports sponsor slot.</summary>
    public bool PresentedByOnCards { get; set; } = true;

    /// <summary>Seconds the card's fade takes.</summary>
    public double CardFadeSeconds { get; set; } = 0.4;

    public bool CommercialsEnabled { get; set; } = true;

    /// <summary>How many commercials play per break.</summary>
    public int CommercialsPerBreak { get; set; } = 2;

    /// <summary>The commercial seconds per break.</summary>
    public double CommercialSecondsPerBreak { get; set; } = 60;
    public CommercialPodLimit CommercialLimit { get; set; }
    public double CommercialCornerVolume { get; set; } = 0.2;

    public bool ShowScorebugDuringCommercials { get; set; } = false;

    /// <summary>The sponsor bug's placement, apart from which logo it shows.</summary>
    public ScorebugCorner SponsorBugCorner { get; set; } = ScorebugCorner.TopRight;
    public bool SponsorBugEnabled { get; set; }
    public double SponsorBugFraction { get; set; } = 0.10;
    public double SponsorBugSeconds { get; set; } = 20;

    public double SeparationSeconds { get; set; } = 60;
    public bool AutoReturnAtBreakEnd { get; set; }

    public bool PreviewBeforeTake { get; set; }

    /// <summary>The whole break in seconds.</summary>
    public double BreakLengthSeconds { get; set; } = 120;
    /// <summary>
    /// With the defaults the halftime steps add up to 15 + 600 + 30 = 645 seconds: card, then
    /// sponsor, then return.
    /// </summary>
    public bool HalftimeAsSteps { get; set; } = true;
    /// <summary>Halftime's step budgets: the card, then the sponsor.</summary>
    public double HalftimeCardSeconds { get; set; } = 15;
    public double HalftimeSponsorSeconds { get; set; } = 600;
    /// <summary>The return before play resumes.</summary>
    public double HalftimeReturnSeconds { get; set; } = 30;

    /// <summary>
    /// These bounds pair with the settings above by name. All are seconds except PictureRange and
    /// BugSizeRange, which are frame fractions, and CommercialCountRange, which is a count. Every
    /// default sits inside its range, so keep that true when changing either side.
    /// </summary>
    public static readonly (double Min, double Max) SlideRange = (2, 30);
    public static readonly (double Min, double Max) ReturnRange = (0, 5);
    public static readonly (double Min, double Max) CardRange = (0, 60);
    public static readonly (double Min, double Max) FadeRange = (0, 2);
    public static readonly (double Min, double Max) BugRange = (5, 120);
    public static readonly (double Min, double Max) SeparationRange = (0, 600);
    public static readonly (double Min, double Max) PictureRange = (0.15, 0.5);
    public static readonly (double Min, double Max) BugSizeRange = (0.05, 0.25);
    public static readonly (int Min, int Max) CommercialCountRange = (1, 12);
    public static readonly (double Min, double Max) CommercialSecondsRange = (15, 300);

    public static readonly (double Min, double Max) BreakLengthRange = (30, 900);
    public static readonly (double Min, double Max) HalftimeCardRange = (0, 120);
    public static readonly (double Min, double Max) HalftimeSponsorRange = (0, 1800);
    public static readonly (double Min, double Max) HalftimeReturnRange = (0, 120);

    /// <summary>Keys the app does not read, carried verbatim so nothing written gets dropped.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>Reads the sports keys out of a settings record's optional element.</summary>
    public static SportsGameFlowSettings FromJson(JsonElement? e) => TolerantJson.Read<SportsGameFlowSettings>(e);

    /// <summary>
    /// This is the inverse of FromJson. Extra is what carries keys this type does not declare
    /// across a read-then-write round trip.
    /// </summary>
    public JsonElement ToJson() => TolerantJson.ToJson(this);
}

/// <summary>Where a timeout card goes when none is set: clear of the scorebug's corner, otherwise bottom left.</summary>
public static class TimeoutCardPlacement
{
    /// <summary>
    /// A null scorebug corner falls to the default arm, as does any corner not listed, so the card
    /// goes bottom left.
    /// </summary>
    public static ScorebugCorner Automatic(ScorebugCorner? scorebug) => scorebug switch
    {
        ScorebugCorner.BottomLeft => ScorebugCorner.BottomRight,
        ScorebugCorner.BottomCenter => ScorebugCorner.TopLeft,
        _ => ScorebugCorner.BottomLeft,
    };
}

/// <summary>
/// What the sports panel's line under Start shot shows — worked out in the core so the wording, the warning and
/// which camera answers are one fact.
/// </summary>
public sealed record StartShotLineState(string Caption, bool Warn, Guid? Target, string? CutMessage)
{
    /// <summary>The panel's caption.</summary>
    public string Line => Localization.L10n.Get("Start shot: %@", Caption);
}

/// <summary>Builds the panel's Start shot line from the record, the sources and the switcher's state.</summary>
public static class StartShotLine
{
    /// <summary>
    /// Returns null when the current sport has no start shot entries, so no line is shown at all.
    /// </summary>
    public static StartShotLineState? Read(Studio studio)
    {
        // The entries are kept per sport, so switching sport changes the list read here.
        var entries = studio.SportsCameraSettings.StartShot(studio.SportsScoreboardSettings.Sport);
        if (entries.Count == 0) return null;
        // Group entries resolve to a camera in the group, never to graphic content.
        var cameras = studio.Cameras.Where(c => c.Group.IsAssigned() && !c.IsGraphicContent).ToList();
        // A group letter resolves to the first usable camera with that letter, in the studio's
        // camera order.
        var r = StartShotResolver.Resolve(entries, studio.IsSourceUsable,
            letter => cameras.FirstOrDefault(c => c.Group.Letter() == letter && studio.IsSourceUsable(c.Id))?.Id,
            () => studio.ProgramAutoSwitcher?.CurrentSourceId);
        // Ids no longer among the studio's cameras get a null name. A Camera entry then reads "a
        // camera that is not connected", and a group name reads as empty.
        return Describe(entries, r, id => studio.Cameras.Any(c => c.Id == id) ? studio.Settings.CameraDisplayName(id) : null);
    }

    /// <summary>Pure: the line from the stored list, one resolution and a name lookup.</summary>
    public static StartShotLineState Describe(
        IReadOnlyList<StartShotEntry> entries, StartShotResolution resolved, Func<Guid, string?> cameraName)
    {
        // Camera entries name the camera itself, while group and Any Ready entries name the rule.
        string Entry(StartShotEntry l) => l.Kind switch
        {
            StartShotKind.Camera => (l.CameraId is { } id ? cameraName(id) : null) ?? Localization.L10n.Get("a camera that is not connected"),
            StartShotKind.Group => Localization.L10n.Get("Group %@", l.GroupLetter ?? ""),
            _ => Localization.L10n.Get("Any Ready Camera"),
        };
        // Precondition: entries is non-empty. Read returns early on an empty list, but other
        // callers of Describe must hold to this too.
        var first = Entry(entries[0]);
        // Both the target and the index of the entry that produced it are needed; either missing
        // means nothing in the list resolved.
        if (resolved.Target is not { } target || resolved.EntryIndex is not { } i)
        {
            // "no start shot ready": every entry in the list is down.
            return new StartShotLineState(Localization.L10n.Get("no start shot ready"), Warn: true, null,
                Localization.L10n.Get("Start shot unavailable: no camera in the list is ready, so program stays where it is."));
        }
        var entry = entries[i];
        var name = cameraName(target) ?? "";
        // The camera name is appended only for rules, e.g. "Group B: " followed by the resolved
        // camera's name.
        var line = entry.Kind == StartShotKind.Camera ? Entry(entry) : Entry(entry) + ": " + name;
        // A fallback still cuts to the target but warns, naming the first entry as the one that
        // was down.
        if (!resolved.IsFallback) return new StartShotLineState(line, false, target, null);
        return new StartShotLineState(
            Localization.L10n.Get("%@ — first choice down (%@)", line, first),
            Warn: true, target,
            Localization.L10n.Get("Start shot: %@ is down, so %@.", first, name));
    }
}
